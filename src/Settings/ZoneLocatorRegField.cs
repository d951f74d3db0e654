using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CEActRecognition.Settings;
using System.Text.RegularExpressions;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// Zone locator field OCR field. Derived from the zone locator item class.
    /// Zone locator field locator expresses the field, which is being searched within main zone in the matching. 
    /// Field includes settings for Zonal OCR providing which visually looks close enough to given zone image, so that OCR zone could be matched
    /// </summary>
    /// <since>4.3.5</since>
    [Serializable]
    public class ZoneLocatorRegField : ZoneLocatorItem, IZoneLocatorRegField
    {
        /// <summary>
        /// Zone locator field constructor
        /// </summary>
        /// <since>4.3.5</since>
        public ZoneLocatorRegField() 
        {
            // ".*" matches any OCR output, including empty text.
            this.Pattern = ".*";
            this.Type = ZoneLocatorFieldTypes.Registration;
        }
        /// <summary>
        /// Horizontal position of field starting from locator base
        /// </summary>
        /// <since>4.6.8</since>
        public double PositionX { get; set; }
        /// <summary>
        /// Vertical position of field starting from locator base
        /// </summary>
        /// <since>4.6.8</since>
        public double PositionY { get; set; }
        /// <summary>
        /// Regular expression for OCR output. 
        /// Regular expression allows to match field inside bigger text, if only substring is required.
        /// </summary>
        /// <since>4.3.5</since>
        public String Pattern { get; set; }
        /// <summary>
        /// Zone OCR settings reference
        /// </summary>
        /// <since>4.3.5</since>
        private Guid ocrZoneSettingsId;
        /// <summary>
        /// Zone OCR zone settings identifier	
        /// </summary>
        /// <remarks>
        /// The id is used for referencing to profiles. Zone locator field does not include profile directly, 
        /// but expects it to be set from the extractions profile
        /// </remarks>
        /// <since>4.3.5</since>
        public Guid OcrZoneSettingsId
        {
            get
            {
                //zone locator is deprecated and used in some cases
                if (ocrZoneSettingsId == Guid.Empty)
                {
                    // Only when no identifier is stored is the profile looked up with the empty
                    // Guid; the result is cached, or the field stays empty. Throws if no handler
                    // subscribes to GetOcrZoneSettings.
                    ocrZoneSettingsId = GetOcrZoneSettings(ocrZoneSettingsId)?.Id ?? Guid.Empty;
                }
                return ocrZoneSettingsId;
            }
            set
            {
                ocrZoneSettingsId = value;
            }
        }
        /// <summary>
        /// Zone OCR settings object reference
        /// </summary>
        /// <remarks>
        /// Obtained from static profile storage, by referencing observer event
        /// </remarks>
        /// <since>4.8.0</since>
        public SettingsProfile OcrZoneSettings
        {
            get
            {
                // Reads the backing field directly, so this lookup never runs the empty-identifier
                // resolution in the getter above.
                return GetOcrZoneSettings(ocrZoneSettingsId);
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

            xn = xml.CreateElement("Pattern");
            xn.InnerText = Pattern;
            xnField.AppendChild(xn);

            // The base has already written an Id element, so the field carries two; loading reads
            // the first.
            xn = xml.CreateElement("Id");
            xn.InnerText = Id.ToString();
            xnField.AppendChild(xn);

            xn = xml.CreateElement("OcrZoneSettingsId");
            xn.InnerText = OcrZoneSettingsId.ToString();
            xnField.AppendChild(xn);

            xn = xml.CreateElement("PositionX");
            // Written with a decimal point whatever the current culture, so any system reads it back.
            xn.InnerText = PositionX.ToString(CultureInfo.InvariantCulture);
            xnField.AppendChild(xn);

            xn = xml.CreateElement("PositionY");
            xn.InnerText = PositionY.ToString(CultureInfo.InvariantCulture);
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
            Pattern = SettingsLoader.LoadString(xnMain, "Pattern", optional);
            OcrZoneSettingsId = SettingsLoader.LoadGuid(xnMain, "OcrZoneSettingsId", optional);
            // Re-reads the Id the base load already set.
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            PositionX = SettingsLoader.LoadDouble(xnMain, "PositionX", optional);
            PositionY = SettingsLoader.LoadDouble(xnMain, "PositionY", optional);
            return this;
        }
        /// <summary>
        /// Validate zone OCR locator field
        /// </summary>
        /// <since>4.6.0</since>
        public override List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> res = new List<ValidateResult>();
            // A missing or default profile is only an information-level result.
            if (OcrZoneSettings == null || OcrZoneSettings.IsDefault)
            {
                res.Add(new ValidateResult("Locator registration field '" + Name + "' has no Zonal OCR profile set", ValidateResult.Weights.Information));
            }
            try
            {
                // Matching against an empty string is enough to compile the pattern; a syntax
                // error throws ArgumentException, and a null Pattern throws ArgumentNullException,
                // which is also caught here.
                Regex.Match("", Pattern);
            }
            catch (ArgumentException x)
            {
                // An invalid pattern uses the default weight, unlike the information-level profile
                // message above.
                res.Add(new ValidateResult("Locator registration field '" + Name + "': Invalid pattern: " + x.Message));
            }
            return res;
        }
        /// <summary>
        /// Event to request a zone OCR setting object from global collection
        /// </summary>
        /// <since>5.1.0</since>
        public static event Func<Guid, BaseRecognitionSettings> GetOcrZoneSettings;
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
            StoredProfile = OcrZoneSettings;
            // Stores nothing if no profile resolves; the property also performs a second lookup.
            OcrZoneSettings?.StoreItems();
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
                    OcrZoneSettingsId = StoredProfile.Id;
                    break;
                case RulePasteLogic.NewNumberedName:
                    AddProfileGlobal(StoredProfile, true);
                    OcrZoneSettingsId = StoredProfile.Id;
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
