using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public abstract class BaseDatabase : CECommon.Structures.BaseDataset, IDatabaseLocal
    {
        /// <summary>
        /// Marked non-serialized so the loaded rows are never written out with the settings; after
        /// deserialization this is null until reloaded.
        /// </summary>
        [NonSerialized] // this cannot be serialized
        private List<CECommon.Structures.LocalDbData> dataList = null;

        /// <summary>
        /// Fuzzy-match search option
        /// </summary>
        public bool IsFuzzySearch { get; set; }
        /// <summary>
        /// Returns -1 when RecordIdColumn is not among SelectedColumns, including when it is null
        /// or empty.
        /// </summary>
        public int RecordIdColumnIndex
        {
            get
            {
                // The comparison ignores case, so "ID" and "id" name the same column, matching the
                // check in Validate.
                return SelectedColumns.FindIndex(p => p.Equals(RecordIdColumn, StringComparison.InvariantCultureIgnoreCase));
            }
        }
        public string RecordIdColumn { get; set; }
        /// <summary>
        /// selected columns for search and extract
        /// </summary>
        public List<string> SelectedColumns { get; set; }

        /// <summary>
        /// List of data for Local databases
        /// </summary>
        public List<CECommon.Structures.LocalDbData> DataList { get => dataList; set => dataList = value; }
        /// <summary>
        /// List of data column captions, from the preview
        /// </summary>
        public List<string> DataListCaptions { get; set; }
        /// <summary>
        /// A preview list for defining the columns for searches and matching
        /// </summary>
        public List<CECommon.Structures.LocalDbData> DataListPreview { get; set; }
        /// <summary>
        /// list of captions for the preview data
        /// </summary>
        public List<string> DataListPreviewCaptions { get; set; }

        /// <summary>
        /// After getting the search value, this will prepare the search for matching
        /// </summary>
        /// <param name="data"></param>
        private void GenerateSearchValue(LocalDbField data)
        {
            // Trimming comes first, so later steps never see leading or trailing spaces; this
            // throws if SearchValue is null.
            data.SearchValue = data.SearchValue.Trim();

            // check the case first
            if (IsIgnoreCase)
                data.SearchValue = data.SearchValue.ToLower();
            // replace spaces
            if (IsIgnoreSpaces)
                data.SearchValue = data.SearchValue.Replace(" ", "");
            // ignore chars
            if (IgnoreChars != null)
            {
                // With IsIgnoreCase the value is already lower case, so each ignored char is
                // lowered too or an upper-case entry would never match.
                foreach (char c in IgnoreChars)
                    data.SearchValue = data.SearchValue.Replace(IsIgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
            }

            // check for fuzzy search
            if (IsFuzzySearch)
                data.SearchValue = StringHelper.SubstituteChars(data.SearchValue, IsFuzzySearch);
        }

        /// <summary>
        /// generate the full columns selected from the preview
        /// </summary>
        public void GenerateSelectedColumns()
        {
            // Rebuilds SelectedColumns in preview caption order, with one entry per caption. For a
            // caption that is already selected, the stored spelling is kept; any other caption is
            // added as it stands.
            if (DataListPreviewCaptions != null)
            {
                List<string> columns = new List<string>();
                foreach (string caption in DataListPreviewCaptions)
                {
                    // A case-insensitive lookup, so a selected "name" stays "name" even when the
                    // caption reads "Name".
                    string selected = SelectedColumns.FirstOrDefault(p => p.Equals(caption, StringComparison.InvariantCultureIgnoreCase));
                    if (selected != null)
                        columns.Add(selected);
                    else
                        columns.Add(caption);
                }

                SelectedColumns = columns;
            }
            else
            {
                // Without preview captions the selection is emptied; this throws if
                // SelectedColumns is null.
                SelectedColumns.Clear();
            }
        }
        /// <summary>
        /// Save the database settings in Xml format
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // create root element
            XmlElement xeRoot = base.SaveToXml(xml);
            XmlElement xeTemp;

            xeTemp = xml.CreateElement("IsFuzzySearch");
            xeTemp.InnerText = IsFuzzySearch.ToString();
            xeRoot.AppendChild(xeTemp);

            xeTemp = xml.CreateElement("RecordIdColumn");
            xeTemp.InnerText = RecordIdColumn;
            xeRoot.AppendChild(xeTemp);

            return xeRoot;
        }
        /// <summary>
        /// Load the xml data to settings
        /// </summary>
        /// <param name="xnMain"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // The order follows SaveToXml. The optional flag is passed through so older settings
            // without these elements can still load.
            IsFuzzySearch = CECommon.SettingsLoader.LoadBoolean(xnMain, "IsFuzzySearch", optional);
            RecordIdColumn = CECommon.SettingsLoader.LoadString(xnMain, "RecordIdColumn", optional);

            return this;
        }
        /// <summary>
        /// validate the settings
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public override List<ValidateResult> Validate(CancellationToken ct)
        {
            List<ValidateResult> result = base.Validate(ct);

            // An empty or whitespace RecordIdColumn is allowed and means no unique column. Only a
            // named column missing from the selection is reported.
            if (!string.IsNullOrWhiteSpace(RecordIdColumn) && !SelectedColumns.Any(p => p.Equals(RecordIdColumn, StringComparison.InvariantCultureIgnoreCase)))
                result.Add(new ValidateResult($"Unique column {RecordIdColumn} does not exist in the selected columns"));

            return result;
        }


        public abstract DataTable LoadDatabasePreview(CancellationToken? ct = null);
    }
}
