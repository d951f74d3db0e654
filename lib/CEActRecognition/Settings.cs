using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;

namespace CEActRecognition.Settings
{
    public enum RecognitionTypes { ocrZone, icr }

    /// <summary>Base of OCR and barcode profiles.</summary>
    [Serializable]
    public class BaseRecognitionSettings : SettingsProfile
    {
        public Region Region { get; set; } = new Region();
        public object RecogEngineSettings { get; set; }

        /// <summary>Loads referenced profiles into the object before it is serialised for the child process.</summary>
        public virtual void LoadProfilesToObject() { }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var element = base.SaveToXml(xml);
            element.AppendChild(Region.SaveToXml(xml));
            return element;
        }

        public override ISettingsObject LoadFromXml(XmlNode node, bool optional)
        {
            base.LoadFromXml(node, optional);
            Region.LoadFromXml(node, optional);
            return this;
        }
    }

    [Serializable]
    public class OcrSettings : BaseRecognitionSettings
    {
        public static event Action<BaseDataset, bool> AddDatabaseGlobal;
        public static event Action<BaseDataset> ReplaceDatabaseGlobal;

        public OcrEngineSettingsBase OcrEngineSettings { get; set; }
        public SettingsProfile ImageCleanupSettings { get; set; }
        public SettingsProfile ImageCleanupAdvancedSettings { get; set; }
        /// <summary>Tesseract's code of the language to recognise, such as "eng" or "deu+eng".</summary>
        public string Language { get; set; } = "eng";

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var element = base.SaveToXml(xml);
            element.AppendChild(xml.CreateElement("Language")).InnerText = Language;
            return element;
        }

        public override ISettingsObject LoadFromXml(XmlNode node, bool optional)
        {
            base.LoadFromXml(node, optional);
            Language = node.LoadString("Language", true);
            if (Language.Length == 0) Language = "eng";
            return this;
        }
    }

    [Serializable]
    public class BarcodeSettings : BaseRecognitionSettings { }

    /// <summary>Profile of a barcode zone of a zone locator.</summary>
    [Serializable]
    public class BarcodeZoneSettings : BarcodeSettings { }

    /// <summary>Profile of an OMR zone (check box) of a zone locator.</summary>
    [Serializable]
    public class OmrSettings : BaseRecognitionSettings { }

    /// <summary>Profile of a hand-printed (ICR) text zone of a zone locator, read in its language.</summary>
    [Serializable]
    public class IcrSettings : OcrSettings { }

    [Serializable]
    public class OcrEngineSettingsBase
    {
        public virtual XmlElement SaveToXml(XmlDocument xml) => xml.CreateElement(GetType().Name);
    }

    [Serializable]
    public class OcrEngineAbbyySettings : OcrEngineSettingsBase
    {
        public static event Func<Guid, BaseDataset> GetDictionarySettings;
    }

    [Serializable]
    public class BarcodeEngineAbbyySettings
    {
        public static event Func<Guid, ILocator> GetBarcodeLocator;
        public static event Action<ILocator, bool> AddLocatorGlobal;
        public static event Action<ILocator> ReplaceLocatorGlobal;
    }

    public class RecognitionSettings
    {
        public static event Func<Guid, ILocator> GetZoneLocator;
        public static event Func<Guid, ILocator> GetClassLocator;
        public static event Action<ILocator, bool> AddLocatorGlobal;
        public static event Action<ILocator> ReplaceLocatorGlobal;
    }

    /// <summary>Profile of a printed text zone or registration field of a zone locator, read in its language.</summary>
    [Serializable]
    public class OcrZoneSettings : OcrSettings
    {
        public static new event Action<BaseDataset, bool> AddDatabaseGlobal;
        public static new event Action<BaseDataset> ReplaceDatabaseGlobal;
        public static event Func<Guid, BaseDataset> GetDictionarySettings;
    }
}
