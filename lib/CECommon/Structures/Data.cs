using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Structures
{
    public enum DatabaseTypes { Dictionary, Local, Relational }
    public enum RelationalDbTypes { SqlServer, Oracle }
    public enum OracleConnectionTypes { }
    public enum ValidationExportQualities { }

    /// <summary>Base of dictionaries and databases. The element name is the type's full name.</summary>
    [Serializable]
    public abstract class BaseDataset : IDatabase, ISettingsObject, IGuidIdentified
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ProjectId { get; set; }
        public string Name { get; set; }
        /// <summary>File path (relative to the project) or connection string.</summary>
        public string ConnectionString { get; set; }
        public bool IsIgnoreCase { get; set; }
        public bool IsIgnoreSpaces { get; set; }
        public string IgnoreChars { get; set; }

        public abstract DatabaseTypes DatabaseType { get; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            var root = xml.CreateElement(GetType().FullName);
            root.AppendSetting("Id", Id);
            root.AppendSetting("Name", Name);
            root.AppendSetting("ConnectionString", ConnectionString);
            root.AppendSetting("IsIgnoreCase", IsIgnoreCase);
            root.AppendSetting("IsIgnoreSpaces", IsIgnoreSpaces);
            root.AppendSetting("IgnoreChars", IgnoreChars);
            return root;
        }

        public virtual ISettingsObject LoadFromXml(XmlNode node, bool optional)
        {
            Id = node.LoadGuid("Id", optional);
            Name = node.LoadString("Name", optional);
            ConnectionString = node.LoadString("ConnectionString", optional);
            IsIgnoreCase = node.LoadBoolean("IsIgnoreCase", optional);
            IsIgnoreSpaces = node.LoadBoolean("IsIgnoreSpaces", optional);
            IgnoreChars = node.LoadString("IgnoreChars", optional);
            return this;
        }

        public virtual List<ValidateResult> Validate(CancellationToken ct)
        {
            var result = new List<ValidateResult>();
            if (string.IsNullOrWhiteSpace(Name))
                result.Add(new ValidateResult("Name not set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Database));
            return result;
        }

        public virtual void LoadDataList() { }

        public virtual void UnloadDatabase() { }

        public virtual void Migrate(ConfigMigration migration) { }

        public BaseDataset Clone() => this.Clone<BaseDataset>();
    }

    /// <summary>One database record found in a document.</summary>
    [Serializable]
    public class LocalDbData
    {
        public double Confidence { get; set; }
        /// <summary>One entry per locator field.</summary>
        public List<LocalDbField> Fields { get; set; } = new List<LocalDbField>();
        public int Index { get; set; }
        public string RecordId { get; set; }
    }

    [Serializable]
    public class LocalDbField
    {
        public LocalDbField() { }

        public LocalDbField(string key) { Key = key; }

        public string Key { get; set; }
        public string SearchValue { get; set; }
        public bool IsFound { get; set; }
        public List<IAlternative> Alternatives { get; set; } = new List<IAlternative>();
    }

    [Serializable]
    public class DictionaryData
    {
        public DictionaryData() { }

        public DictionaryData(string key) : this(key, null) { }

        public DictionaryData(string key, string replaceValue)
        {
            Key = key;
            KeySearch = key;
            ReplaceValue = replaceValue;
        }

        public string Key { get; set; }
        public string KeySearch { get; set; }
        public string ReplaceValue { get; set; }
    }
}
