using System.Data;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Local record list searched by the database locator. Loading its records is not joined yet
    /// (see README, "Not joined yet").
    /// </summary>
    [Serializable]
    public class LocalDatabase : BaseDatabase
    {
        public override DatabaseTypes DatabaseType => DatabaseTypes.Local;

        /// <summary>One entry per locator field.</summary>
        public List<ILocalDatabaseField> FieldSettings { get; set; } = new List<ILocalDatabaseField>();

        /// <summary>Rows: [0] index, [1] record id, then one value per field, "display~search" or plain.</summary>
        public List<string[]> DataListLocator { get; set; } = new List<string[]>();

        /// <summary>Per field: whether it is searched.</summary>
        public List<bool> SearchValuesList { get; set; } = new List<bool>();

        public void LoadDataListLocator() => throw new NotImplementedException("Loading local databases is not joined yet");

        public override DataTable LoadDatabasePreview(CancellationToken? ct = null) => throw new NotImplementedException("Loading local databases is not joined yet");
    }
}
