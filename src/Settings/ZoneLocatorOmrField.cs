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
    /// Zone locator field OMR/OCR field. Derived from the zone locator item class.
    /// Zone locator field locator expresses the field, which is being searched within main zone in the matching. 
    /// Field includes settings for Zonal OCR providing which visually looks close enough to given zone image, so that OCR zone could be matched
    /// </summary>
    /// <since>4.3.5</since>
    [Serializable]
    public class ZoneLocatorOmrField : ZoneLocatorItem, IZoneLocatorOmrField
    {
        /// <summary>
        /// Zone locator field constructor
        /// </summary>
        /// <since>4.3.5</since>
        public ZoneLocatorOmrField()
        {
            // A smaller default region than the base, sized for a single mark.
            this.Region = new RegionF() { Height = 1.4, Width = 1.6, LocX = 1, LocY = 1 };
            this.ReturnValueFalse = "0";
            this.ReturnValueTrue = "1";
            this.Type = ZoneLocatorFieldTypes.Omr;
        }

        /// <summary>
        /// Filling requirement. What percent of area needs to be filled before OMR check returns TrueValue
        /// </summary>
        /// <remarks>
        /// Values between 0-100
        /// </remarks>
        /// <since>4.3.5</since>
        public int FillTreshold { get; set; }
        /// <summary>
        /// Zone OMR settings reference
        /// </summary>
        /// <since>4.3.5</since>
        private Guid omrSettingsId;
        /// <summary>
        /// Zone OMR zone settings identifier	
        /// </summary>
        /// <remarks>
        /// The id is used for referencing to profiles. Zone locator field does not include profile directly, 
        /// but expects it to be set from the extractions profile
        /// </remarks>
        /// <since>4.3.5</since>
        public Guid OmrSettingsId
        {
            get
            {
                //omrzone setting is deprecated and used in some cases so check if it's removed and ignore them
                if (omrSettingsId == Guid.Empty)
                {
                    // Only when no identifier is stored is the profile looked up with the empty
                    // Guid; the result is cached, or the field stays empty. Throws if no handler
                    // subscribes to GetOmrSettings.
                    omrSettingsId = GetOmrSettings(omrSettingsId)?.Id ?? Guid.Empty;
                }
                return omrSettingsId;
            }
            set
            {
                omrSettingsId = value;
            }
        }
        /// <summary>
        /// Zone OMR settings object reference
        /// </summary>
        /// <remarks>
        /// Obtained from static profile storage, by referencing observer event
        /// </remarks>
        /// <since>4.8.0</since>
        public SettingsProfile OmrSettings
        {
            get
            {
                // Reads the backing field directly, so this lookup never runs the empty-identifier
                // resolution in the getter above.
                return GetOmrSettings(omrSettingsId);
            }
        }
        /// <summary>
        /// Return value in case the locator requirements are met. 
        /// </summary>
        /// <remarks>By default return value is 1 as a string</remarks>
        /// <since>4.3.5</since>
        public String ReturnValueTrue { get; set; }
        /// <summary>
        /// Return value in case the locator requirements are not met.
        /// </summary>
        /// <remarks>By default return value is 0 as a string</remarks>
        /// <since>4.3.5</since>
        public String ReturnValueFalse { get; set; }
        /// <summary>
        /// Save locator field contents to xml
        /// </summary>
        /// <since>4.3.5</since>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn;
            XmlElement xnField = base.SaveToXml(xml);

            xn = xml.CreateElement("OmrSettingsId");
            // Going through the property means saving can resolve and store an identifier for an
            // empty reference.
            xn.InnerText = OmrSettingsId.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("ReturnValueTrue");
            xn.InnerText = ReturnValueTrue;
            xnField.AppendChild(xn);
            xn = xml.CreateElement("ReturnValueFalse");
            xn.InnerText = ReturnValueFalse;
            xnField.AppendChild(xn);
            xn = xml.CreateElement("FillTreshold");
            xn.InnerText = FillTreshold.ToString();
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
            OmrSettingsId = SettingsLoader.LoadGuid(xnMain, "OmrSettingsId", optional);
            ReturnValueTrue = SettingsLoader.LoadString(xnMain, "ReturnValueTrue", optional);
            ReturnValueFalse = SettingsLoader.LoadString(xnMain, "ReturnValueFalse", optional);
            FillTreshold = SettingsLoader.LoadInteger(xnMain, "FillTreshold", optional);
            return this;
        }
        /// <summary>
        /// Validate zone OMR locator field
        /// </summary>
        /// <since>4.6.0</since>
        public override List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> res = new List<ValidateResult>();
            // A missing or default profile is only an information-level result.
            if (OmrSettings == null || OmrSettings.IsDefault)
            {
                res.Add(new ValidateResult("Locator field '" + Name + "' has no OMR profile set", ValidateResult.Weights.Information));
            }
            
            return res;
        }
        /// <summary>
        /// Event to request a zone OMR setting object from global collection
        /// </summary>
        /// <since>5.1.0</since>
        public static event Func<Guid, BaseRecognitionSettings> GetOmrSettings;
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
            StoredProfile = OmrSettings;
            // Stores nothing if no profile resolves; the property also performs a second lookup.
            OmrSettings?.StoreItems();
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
                    AddProfileGlobal(StoredProfile, false);
                    OmrSettingsId = StoredProfile.Id;
                    break;
                case RulePasteLogic.NewNumberedName:
                    AddProfileGlobal(StoredProfile, true);
                    OmrSettingsId = StoredProfile.Id;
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
