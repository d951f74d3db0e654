using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using System;
using System.Collections.Generic;
using System.Xml;
using CEActRecognition.Settings;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// Zone locator barcode field. Derived from the zone locator item class.
    /// Zone locator item expresses the field, which is being searched within main zone in the matching. 
    /// Barcode field expresses barcode, referenecing to another barcode zone in the recognition settings
    /// </summary>
    [Serializable]
    public class ZoneLocatorBarcodeField : ZoneLocatorItem
    {
        /// <summary>
        /// Zone locator field constructor
        /// </summary>
        public ZoneLocatorBarcodeField()
        {
            // The base constructor has already created these lists; they are replaced with new
            // empty ones here.
            this.Type = ZoneLocatorFieldTypes.Barcode;
            this.Results = new List<List<IAlternative>>();
            this.OffsetsX = new List<int>();
            this.OffsetsY = new List<int>();
        }
        /// <summary>
        /// Default value to be returned. It cannot be an empty string, so default value will be returned instead.
        /// </summary>
        /// <since>4.3.5</since>
        public String DefaultValue { get; set; }
        /// <summary>
        /// Barcode zone settings reference
        /// </summary>
        /// <since>4.3.5</since>
        private Guid barcodeZoneSettingsId;

        /// <summary>
        /// Barcode zone settings identifier	
        /// </summary>
        /// <remarks>
        /// The id is used for referencing to profiles. Zone locator field does not include profile directly, 
        /// but expects it to be set from the extractions profile
        /// </remarks>
        /// <since>4.3.5</since>
        public Guid BarcodeZoneSettingsId
        {
            get
            {
                //barcode zone setting is deprecated and used in some cases so check if it's removed and ignore them
                if (barcodeZoneSettingsId == Guid.Empty)
                {
                    // Only when no identifier is stored is the profile looked up with the empty
                    // Guid; the resolved identifier is cached, or the field stays empty if nothing
                    // is returned. Throws if no handler subscribes to GetBarcodeZoneSettings.
                    barcodeZoneSettingsId = GetBarcodeZoneSettings(barcodeZoneSettingsId)?.Id ?? Guid.Empty;
                }
                return barcodeZoneSettingsId;
            }
            set
            {
                barcodeZoneSettingsId = value;
            }
        }
        /// <summary>
        /// Barcode zone settings object reference
        /// </summary>
        /// <remarks>
        /// Obtained from static profile storage, by referencing observer event
        /// </remarks>
        /// <since>4.3.5</since>
        public SettingsProfile BarcodeZoneSettings
        {
            get
            {
                // Reads the backing field directly, so this lookup never runs the empty-identifier
                // resolution in the getter above.
                return GetBarcodeZoneSettings(barcodeZoneSettingsId);

            }
        }
        /// <summary>
        /// Save locator field contents to xml
        /// </summary>
        /// <since>4.3.5</since>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn;

            XmlElement xnField = base.SaveToXml(xml);

            xn = xml.CreateElement("DefaultValue");
            xn.InnerText = DefaultValue;
            xnField.AppendChild(xn);
            xn = xml.CreateElement("BarcodeZoneSettingsId");
            // Going through the property means saving can resolve and store an identifier for an
            // empty reference.
            xn.InnerText = BarcodeZoneSettingsId.ToString();
            xnField.AppendChild(xn);
            
            return xnField;
        }
        /// <summary>
        /// Load locator field contents from xml
        /// </summary>
        /// <since>4.3.5</since>
        public override IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
            BarcodeZoneSettingsId = SettingsLoader.LoadGuid(xnMain, "BarcodeZoneSettingsId", optional);
            return this;
        }
        /// <summary>
        /// Validate zone barcode locator field
        /// </summary>
        /// <since>4.6.0</since>
        public override List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> res = new List<ValidateResult>();
            // A missing or default profile is only an information-level result, not an error.
            if (BarcodeZoneSettings == null || BarcodeZoneSettings.IsDefault)
            {
                res.Add(new ValidateResult("Locator barcode field '" + Name + "' has no barcode profile set", ValidateResult.Weights.Information));
            }

            return res;
        }
        /// <summary>
        /// Event to request a barcode zone setting object from global collection
        /// </summary>
        /// <since>5.1.0</since>
        public static event Func<Guid, BaseRecognitionSettings> GetBarcodeZoneSettings;
        /// <summary>
        /// Event to call a void method to add profile to global collection
        /// </summary>
        /// <since>5.1.5</since>
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        /// <summary>
        /// Event to call a void method to replace profile in global collection
        /// </summary>
        /// <since>5.1.5</since>
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
        /// <summary>
        /// Stores items in collections before copy-pasting
        /// </summary>
        /// <since>5.1.5</since>
        public override void StoreItems()
        {
            //store profile
            StoredProfile = BarcodeZoneSettings;
            // Stores nothing if no profile resolves; the property also performs a second lookup.
            BarcodeZoneSettings?.StoreItems();
        }
        /// <summary>
        /// Updated from items stored to collections. 
        /// Updates profile item to proper global collection based on the logic used in copy-paste
        /// </summary>
        /// <param name="logic">Logic used in copy-paste</param>
        /// <since>5.1.5</since>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // NewName and NewNumberedName add the profile and re-point this field at it;
            // Overwrite replaces the global profile and keeps the identifier. Without a stored
            // profile the field keeps its identifier.
            if (StoredProfile == null) { return; }
            switch (logic)
            {
                case RulePasteLogic.NewName:
                    // Throws if no handler is subscribed to AddProfileGlobal.
                    AddProfileGlobal(StoredProfile, false);
                    BarcodeZoneSettingsId = StoredProfile.Id;
                    break;
                case RulePasteLogic.NewNumberedName:
                    AddProfileGlobal(StoredProfile, true);
                    BarcodeZoneSettingsId = StoredProfile.Id;
                    break;
                case RulePasteLogic.Overwrite:
                    ReplaceProfileGlobal(StoredProfile);
                    break;
            }
            // Runs after the profile is placed globally; requires StoreItems to have been called
            // first.
            StoredProfile.UpdateFromStored(logic);
        }
    }
}
