using System.Data;
using System.Text;
using System.Xml;
using CEActExtraction.Settings.Databases;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Local record list searched by the database locator: a project-relative text file
    /// (ConnectionString) whose first line names the columns and whose other lines are records,
    /// values separated by ';'.
    /// </summary>
    [Serializable]
    public class LocalDatabase : BaseDatabase
    {
        private const char Separator = ';';

        public override DatabaseTypes DatabaseType => DatabaseTypes.Local;

        public LocalDatabase()
        {
            SelectedColumns = new List<string>();
        }

        /// <summary>One entry per selected column, in the same order.</summary>
        public List<ILocalDatabaseField> FieldSettings { get; set; } = new List<ILocalDatabaseField>();

        /// <summary>Rows: [0] index, [1] record id, then one value per field, "display~search" or plain.</summary>
        public List<string[]> DataListLocator { get; set; } = new List<string[]>();

        /// <summary>Per field: whether its values are stored as "display~search".</summary>
        public List<bool> SearchValuesList { get; set; } = new List<bool>();

        private DateTime LastLoadedDateTime { get; set; }
        private string LastLoadedConnectionString { get; set; }

        /// <summary>
        /// Loads the selected columns of every record, each value with its search form normalised
        /// as its field says. Like Dictionary, the file is read again only when it changed.
        /// </summary>
        public void LoadDataListLocator()
        {
            string path = CEActRouting.Settings.ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
            FileInfo file = new FileInfo(path);
            if (DataListLocator.Any() && file.LastWriteTime.AddMinutes(1) < DateTime.Now
                && file.LastWriteTime < LastLoadedDateTime && ConnectionString.Equals(LastLoadedConnectionString))
                return;

            // The connection string is recorded only once the file is read, so a load that throws is
            // tried again on the next call.
            LastLoadedDateTime = DateTime.Now;
            LastLoadedConnectionString = null;

            string[] lines = ReadLines(path);
            int[] columns = ColumnIndexes(lines[0]);
            FieldSettings = SelectedColumns.Select(c => FieldSettings.FirstOrDefault(p => c.Equals(p.Name, StringComparison.InvariantCultureIgnoreCase))
                ?? new LocalDatabaseField { Name = c, IsIgnoreCase = IsIgnoreCase, IsIgnoreSpaces = IsIgnoreSpaces, IgnoreChars = IgnoreChars ?? "", IsFuzzySearch = IsFuzzySearch }).ToList();
            SearchValuesList = SelectedColumns.Select(c => true).ToList();

            var rows = new List<string[]>();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(Separator);
                var row = new List<string> { i.ToString(), RecordIdColumnIndex < 0 ? "" : Value(values, columns[RecordIdColumnIndex]) };
                for (int f = 0; f < columns.Length; f++)
                {
                    string value = Value(values, columns[f]);
                    row.Add(value + "~" + GenerateSearchValue(value, FieldSettings[f]));
                }
                rows.Add(row.ToArray());
            }
            DataListLocator = rows;
            LastLoadedConnectionString = ConnectionString;
        }

        /// <summary>The column names and the first records of the file (20 for ActRoute, else 1).</summary>
        public override DataTable LoadDatabasePreview(CancellationToken? ct = null)
        {
            string[] lines = ReadLines(CEActRouting.Settings.ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId));
            DataListPreviewCaptions = lines[0].Split(Separator).Select(p => p.Trim()).ToList();
            var table = new DataTable(Name);
            DataListPreviewCaptions.ForEach(p => table.Columns.Add(p));
            foreach (string line in lines.Skip(1).Take(Global.ExecutingAssembly == ExecutingAssembly.ActRoute ? 20 : 1))
                table.Rows.Add(line.Split(Separator).Take(table.Columns.Count).ToArray());
            return table;
        }

        /// <summary>The search form of a value, made the way BaseTextReader makes the document text.</summary>
        private static string GenerateSearchValue(string value, ILocalDatabaseField field)
        {
            if (field.IsIgnoreSpaces)
                value = value.Replace(" ", "").Replace("\t", "");
            if (field.IsIgnoreCase)
                value = value.ToLower();
            foreach (var substitution in field.Substitutions)
                value = field.IsIgnoreCase ? value.Replace(substitution.Key.ToLower(), substitution.Value.ToLower()) : value.Replace(substitution.Key, substitution.Value);
            foreach (char c in field.IgnoreChars ?? "")
                value = value.Replace(field.IsIgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
            return StringHelper.SubstituteChars(value, field.IsFuzzySearch);
        }

        /// <summary>The file's lines without empty ones; a byte order mark sets the encoding, else ISO-8859-1.</summary>
        private static string[] ReadLines(string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.GetEncoding("iso-8859-1")).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            if (!lines.Any())
                throw new Exception($"Local database file '{path}' has no header line");
            return lines;
        }

        private int[] ColumnIndexes(string header)
        {
            var captions = header.Split(Separator).Select(p => p.Trim()).ToList();
            return SelectedColumns.Select(c =>
            {
                int index = captions.FindIndex(p => p.Equals(c, StringComparison.InvariantCultureIgnoreCase));
                return index >= 0 ? index : throw new Exception($"Selected column '{c}' does not exist in the database");
            }).ToArray();
        }

        private static string Value(string[] values, int index) => index < values.Length ? values[index].Trim() : "";

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeRoot = base.SaveToXml(xml);

            XmlElement xeTemp = xml.CreateElement("SelectedColumns");
            xeTemp.InnerText = string.Join(";", SelectedColumns);
            xeRoot.AppendChild(xeTemp);

            xeTemp = xml.CreateElement("FieldSettings");
            foreach (var field in FieldSettings)
                xeTemp.AppendChild(field.SaveToXml(xml));
            xeRoot.AppendChild(xeTemp);

            return xeRoot;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            SelectedColumns = SettingsLoader.LoadString(xnMain, "SelectedColumns", optional).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            FieldSettings = new List<ILocalDatabaseField>();
            foreach (XmlNode item in xnMain.SelectNodes("FieldSettings/LocalDatabaseField"))
                FieldSettings.Add(new LocalDatabaseField().LoadFromXml(item, optional));

            return this;
        }
    }
}
