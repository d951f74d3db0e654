/*
 * Reads a text file, found through ConnectionString relative to the project, into DictionaryData
 * entries whose keys are normalized for matching by the inherited case, space and ignore-char
 * flags plus optional fuzzy substitution. LoadDataList caches the list across calls using the two
 * private last-loaded fields, and UnloadDatabase drops it so the next call reads the file again.
 * SaveToXml and LoadFromXml persist the three local options, Validate checks that the file exists,
 * and Migrate rewrites the stored path.
 */
using CEActRouting;
using CEActRouting.Settings;

using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;


using Newtonsoft.Json;

using System.Text;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public class Dictionary : BaseDataset, IDatabaseDictionary
    {
        /// <summary>
        /// Stored in XML as its integer value, so reordering these members would change the meaning
        /// of saved settings.
        /// </summary>
        public enum DictionaryTypes
        {
            Fixed,
            Regex
        }

        /// <summary>
        /// Kept out of JSON output; LoadDataList fills it from the file.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<DictionaryData> DictionaryDataList { get; set; }

        /// <summary>
        /// Read only by the cache check in LoadDataList.
        /// </summary>
        private DateTime LastLoadedDateTime { get; set; }
        private string LastLoadedConnectionString { get; set; }

        public bool IsReplaceValues { get; set; }

        /// <summary>
        /// Fuzzy-match search option
        /// </summary>
        public bool IsFuzzySearch { get; set; }
        public DictionaryTypes DictionaryType { get; set; }

        public override DatabaseTypes DatabaseType => DatabaseTypes.Dictionary;

        public override void LoadDataList()
        {
            string path = CEActRouting.Settings.ProjectsCollection.ParseRelativePath(ConnectionString, this.ProjectId);
            FileInfo file = new FileInfo(path);
            // The reload is skipped only when all four hold: a list exists, the file was last
            // written over a minute ago, that write is older than the last load, and the
            // connection string is unchanged. Example: written 10:00, loaded 10:05, called 10:10,
            // so it skips; written 10:09:30 and called 10:10, so it reloads.
            if (DictionaryDataList != null)
                if (file.LastWriteTime.AddMinutes(1) < DateTime.Now)
                    if (file.LastWriteTime < LastLoadedDateTime && ConnectionString.Equals(LastLoadedConnectionString))
                        return;

            // The load time is recorded before reading, the connection string only once the file
            // is read, so a load that throws is tried again on the next call.
            LastLoadedDateTime = DateTime.Now;
            LastLoadedConnectionString = null;

            // Replaced before reading, so a failed read leaves an empty list rather than the
            // previous data.
            DictionaryDataList = new List<DictionaryData>();

            string[] alldata = null;
            int retryCount = 5;

            int i = 0;
            while (true)
            {
                try
                {
                    Encoding encoding = null;
                    // Opens with Latin-1 as the fallback, but with byte-order-mark detection on.
                    using (StreamReader reader = new StreamReader(path, Encoding.GetEncoding("iso-8859-1"), true))
                    {
                        // CurrentEncoding reflects a detected byte-order mark only after the first
                        // read, which Peek forces.
                        reader.Peek(); // needed
                        encoding = reader.CurrentEncoding;
                    }

                    alldata = File.ReadAllLines(path, encoding);
                }
                catch (Exception ex)
                {
                    // Only this error code is retried. i reaches 1 to 4 on failures one to four,
                    // each followed by a one-second pause; the fifth failure rethrows, so the file
                    // gets at most five attempts. Any other exception rethrows at once.
                    if (ex.HResult == -2147024864)
                    {
                        i++;
                        if (i < retryCount)
                            Thread.Sleep(1000);
                        else
                            throw;

                        continue;
                    }
                    else
                        throw;
                }

                break;
            }

            // Blank and whitespace-only lines are skipped in both modes, so they never become
            // entries.
            if (IsReplaceValues)
            {
                const string splitter = ";";
                foreach (string s in alldata.Where(p => !string.IsNullOrWhiteSpace(p)))
                {
                    // Each line is "key;value". Empty parts are dropped, so "a;;b" gives key "a"
                    // and value "b"; a line with no second part gives its key as its value.
                    string[] strSplitted = s.Split(new string[] { splitter }, StringSplitOptions.RemoveEmptyEntries);
                    DictionaryData data = new DictionaryData(strSplitted[0], strSplitted.Length > 1 ? strSplitted[1] : strSplitted[0]);
                    DictionaryDataList.Add(data);
                    GenerateSearchValue(data);
                }
            }
            else
            {
                foreach (string s in alldata.Where(p => !string.IsNullOrWhiteSpace(p)))
                {
                    // Without replace mode, the whole line is used as the entry.
                    DictionaryData data = new DictionaryData(s);
                    DictionaryDataList.Add(data);
                    GenerateSearchValue(data);
                }
            }
            LastLoadedConnectionString = ConnectionString;
        }

        public override void UnloadDatabase()
        {
            if (DictionaryDataList != null)
            {
                DictionaryDataList.Clear();
                DictionaryDataList = null;
            }
        }

        /// <summary>
        /// Steps run in order: trim, lower-case, remove spaces, remove ignored chars, then fuzzy
        /// substitution. Example: " A-b C" with all three flags and IgnoreChars "-" becomes "A-b
        /// C", then "a-b c", "a-bc" and "abc".
        /// </summary>
        private void GenerateSearchValue(DictionaryData data)
        {
            data.KeySearch = data.KeySearch.Trim();

            // check the case first
            if (IsIgnoreCase)
                data.KeySearch = data.KeySearch.ToLower();
            // replace spaces
            if (IsIgnoreSpaces)
                data.KeySearch = data.KeySearch.Replace(" ", "");
            // ignore chars
            if (IgnoreChars != null)
            {
                // As in the database version, ignored chars are lowered with IsIgnoreCase, so an
                // upper-case entry is still removed from the already lowered key.
                foreach (char c in IgnoreChars)
                    data.KeySearch = data.KeySearch.Replace(IsIgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
            }

            // check for fuzzy search
            if (IsFuzzySearch)
                data.KeySearch = StringHelper.SubstituteChars(data.KeySearch, IsFuzzySearch);
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // create root element
            XmlElement xeRoot = base.SaveToXml(xml);
            XmlElement xeTemp;

            xeTemp = xml.CreateElement("IsReplaceValues");
            xeTemp.InnerText = IsReplaceValues.ToString();
            xeRoot.AppendChild(xeTemp);

            xeTemp = xml.CreateElement("IsFuzzySearch");
            xeTemp.InnerText = IsFuzzySearch.ToString();
            xeRoot.AppendChild(xeTemp);

            xeTemp = xml.CreateElement("DictionaryType");
            // Written as a number to match the LoadInteger cast in LoadFromXml.
            xeTemp.InnerText = ((int)DictionaryType).ToString();
            xeRoot.AppendChild(xeTemp);

            return xeRoot;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            IsReplaceValues = SettingsLoader.LoadBoolean(xnMain, "IsReplaceValues", optional);
            IsFuzzySearch = SettingsLoader.LoadBoolean(xnMain, "IsFuzzySearch", optional);
            DictionaryType = (DictionaryTypes)SettingsLoader.LoadInteger(xnMain, "DictionaryType", optional);

            return this;
        }

        public override List<CECommon.Interfaces.ValidateResult> Validate(CancellationToken ct)
        {
            var result = base.Validate(ct);

            // The path is resolved the same way as in LoadDataList, so validation checks the file
            // that would be read.
            string path =  ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                result.Add(new CECommon.Interfaces.ValidateResult("Dictionary file path not set or cannot be accessed"));

            return result;
        }

        public override void Migrate(ConfigMigration migration)
        {
            if (ConnectionString != null)
            {
                ConnectionString = migration.Migrate(ConnectionString, MigrationProperties.Path);
                // After the whole path is migrated, its directory part is migrated again as an
                // application path, and the file name is kept unchanged.
                ConnectionString = Path.Combine(migration.Migrate(Path.GetDirectoryName(ConnectionString), MigrationProperties.AppPath), Path.GetFileName(ConnectionString));
            }
        }
    }
}
