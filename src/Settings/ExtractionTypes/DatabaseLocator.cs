/*
 * Finds records of a local database in document text, scores each record by the weights of its
 * found fields, and puts the surviving records in Results, sorted and capped; Execute itself
 * returns null. Execute resolves the database per document, either the configured one or one named
 * by a document or batch field value, then searches either existing PDF text or OCR results, or
 * plain text lines when no documents are given. It then applies group rules and the minimum
 * confidence in stages, and locates each found value in the documents through a nested
 * FormatLocator so that fields of a group can be checked for being close together on the page. The
 * database is looked up by id on every read of Database, through the static events when handlers
 * are attached or DatabasesCollection otherwise. The class also handles XML persistence, a
 * Validate that reorders and prunes Fields to the database columns, and copy/paste of the
 * referenced database.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRecognition;
using CEActRecognition.Settings;
using CEActRouting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.AccessControl;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// A locator that finds database records in document text
    /// </summary>
    [Serializable]
    public class DatabaseLocator : FormatLocator, IDatabaseLocator
    {
        /// <summary>
        /// The default Guid marks "no database"; Database returns null while this field holds it.
        /// </summary>
        private Guid databaseId = new Guid();

        public override LocatorTypes LocatorType
        {
            get { return LocatorTypes.Database; }
        }

        /// <summary>
        /// Static, so one handler serves every locator. When attached, Database resolves the id
        /// through it instead of DatabasesCollection, and a result that is not a LocalDatabase
        /// reads as null.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;
        /// <summary>
        /// Used only for the dynamic database: receives the field value as a name. Without a
        /// handler, the name is matched case-insensitively against
        /// DatabasesCollection.LocalDatabases.
        /// </summary>
        public static event Func<string, BaseDataset> GetDatabaseSettingsByName;


        /// <summary>
        /// Constructs the transformation
        /// </summary>
        public DatabaseLocator()
        {
            // Starts with no fields and a cap of 100 results.
            this.Fields = new List<IDatabaseLocatorField>();
            this.MaxResults = 100;
            this.Groups = new List<IDatabaseLocatorGroup>();
            // Creates five default groups with indexes 1 to 5, named Group1 to Group5. LoadFromXml
            // replaces them only when the XML contains Group nodes.
            for (int i = 1; i <= 5; i++)
            {
                Groups.Add(new DatabaseLocatorGroup() { Index = i, Name = "Group" + i });
            }
        }
        /// <summary>
        /// Assigning the default Guid is ignored, so this property can change the selected database
        /// but never clear it; setting Database to null clears it.
        /// </summary>
        public Guid DatabaseId
        {
            get { return databaseId; }
            set
            {
                if (!value.Equals(new Guid()))
                    databaseId = value;
            }
        }

        /// <summary>When the dynamic database settings are used, this is the current database name</summary>
        public LocalDatabase DatabaseActive { get; set; }

        /// <summary>
        /// Gets or sets the database
        /// </summary>
        public LocalDatabase Database
        {
            // Each read performs a fresh lookup, so Execute and Validate resolve the database
            // again on every access. A dataset that is not a LocalDatabase gives null.
            get
            {
                if (databaseId.Equals(new Guid()))
                    return null;
                if (GetDatabaseSettings != null)
                    return GetDatabaseSettings(databaseId) as LocalDatabase;
                return DatabasesCollection.GetItem(databaseId) as LocalDatabase;
            }
            // Only the id is stored; the object itself is looked up again on each get.
            set
            {
                if (value == null)
                    databaseId = new Guid();
                else
                    databaseId = value.Id;
            }
        }

        /// <summary>
        /// Rebuilds Fields in the order of the database's SelectedColumns. A field whose name
        /// matches a column (case-insensitive) keeps its settings, and a new field gets weight 100
        /// divided by the column count, e.g. 4 columns give 25 each. Fields without a matching
        /// column are dropped, and kept fields keep their old weights. Later steps address database
        /// field settings by position, so this column order matters.
        /// </summary>
        public void GenerateFields()
        {
            var database = Database;
            if (database != null)
            {
                var fields = new List<IDatabaseLocatorField>();
                foreach (var item in database.SelectedColumns)
                {
                    var existing = Fields.FirstOrDefault(p => p.Name.Equals(item, StringComparison.InvariantCultureIgnoreCase));
                    if (existing != null)
                        fields.Add(existing);
                    else
                        fields.Add(new DatabaseLocatorField(true) { Weight = 100f / database.SelectedColumns.Count, Name = item });
                }
                // With no database set, the else branch empties the list instead.
                Fields = fields;
            }
            else
                Fields.Clear();
        }
        /// <summary>
        /// Gets or sets the fields to search for
        /// </summary>
        public List<IDatabaseLocatorField> Fields { get; set; }
        /// <summary>
        /// Gets or sets the field groups
        /// </summary>
        public List<IDatabaseLocatorGroup> Groups { get; set; }

        /// <summary>
        /// When set, names the extraction field whose value gives, per document, the name of the
        /// database to search instead of the configured one.
        /// </summary>
        public String DynamicDatabaseFieldName { get; set; }

        /// <summary>Max amount of returned results 0 is unlimited. Default = 100</summary>
        public int MaxResults { get; set; }

        /// <summary>
        /// Execute resets this list, passes this locator to the OcrReader search calls, and then
        /// filters, sorts and caps whatever the list holds. Each record's Fields are read by the
        /// same position as this locator's Fields.
        /// </summary>
        public List<LocalDbData> Results { get; set; }

        /// <summary>
        /// Runs the locator's regex patterns over the file through the reader and returns the
        /// alternatives from the first tuple item; alreadyFound is not read.
        /// </summary>
        private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
        {
            return reader.SearchRegex(sFileName, this.Patterns, this.Region, this.IgnoreEmptyAlternatives, false).Item1;
        }

        /// <summary>
        /// Executes the format retrieval
        /// </summary>
        public override List<IAlternative> Execute(List<String> targetText, List<WorkflowDocument> documents, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage("Executing database locator: " + Name, processId, ProgressTypes.Info));

            #region Retrieve Results
            // A new list on every run, so records from an earlier run are not carried over.
            Results = new List<LocalDbData>();

            // Check connection-setting exist                
            if (Database == null)
                throw new Exception("Database not set");

            List<IAlternative> alt = new List<IAlternative>();

            // Page restrictions are saved here so they can be put back at the end, in the finally
            // block, also when the run is cancelled or throws.
            var searchablePages = this.Region.SearchablePages;
            // The OCR settings region is saved only when OcrSettings is a BaseRecognitionSettings
            // with a region; otherwise this is null and the null-conditional restore in finally
            // does nothing.
            var ocrSearchablePages = (this.OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages;
            if (ignorePageRestrictions)
            {
                // Both regions get the range "1-N" for this run only; the saved values are written
                // back in finally.
                this.Region.SearchablePages = "1-N";
                (this.OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages = "1-N";
            }

            try
            {
            // When documents are given, targetText is ignored in this first stage, though it is
            // still passed on to the nested searches below.
            if (documents != null)
            {
                // With the default ".*" every name matches. Documents with a blank
                // OriginalFileName skip the filter and are searched.
                var fileCriteriaReg = new Regex(fileCriteria, RegexOptions.IgnoreCase);
                foreach (var document in documents)
                {
                    if (stopOnFirst && alt.Any())
                        break;
                    if (!String.IsNullOrWhiteSpace(document.OriginalFileName) && !fileCriteriaReg.IsMatch(document.OriginalFileName))
                        continue;
                    // Cancellation is checked once per document, after the file-name filter.
                    ct.ThrowIfCancellationRequested();

                    // Documents stored with the extension ".none" are not searched. The comparison
                    // is case-sensitive.
                    if (document == null || Path.GetExtension(document.StoredFullName).Equals(".none"))
                        continue;

                    // Reset for each document so that a dynamic database chosen for the previous
                    // document does not carry over.
                    DatabaseActive = Database;

                    // get dynamic dbs before document extraction starts to avoid reloading db
                    if (!String.IsNullOrWhiteSpace(DynamicDatabaseFieldName) && Global.ExecutingAssembly != ExecutingAssembly.Recognition)
                    {
                        // The document's own results are tried first, matching the field name
                        // case-insensitively. This whole block is skipped when running in the
                        // Recognition assembly, and the configured database is used there.
                        var field = document.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase));
                        if (field == null)
                        {
                            // If the field is not a document field, the batch (docProcess) results
                            // are tried next, when there is a docProcess.
                            field = docProcess?.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase));
                            // A field found in neither the document nor the batch results stops
                            // the whole run with an exception.
                            if (field == null)
                                throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database locator '{Name}' does not exist as a document or batch field");
                        }

                        LocalDatabase dynDatabase = null;
                        if (GetDatabaseSettingsByName != null)
                            dynDatabase = GetDatabaseSettingsByName(field.Value) as LocalDatabase;
                        else
                            dynDatabase = DatabasesCollection.LocalDatabases.FirstOrDefault(p => p.Name.Equals(field.Value, StringComparison.InvariantCultureIgnoreCase)) as LocalDatabase;

                        // The field value must resolve to a LocalDatabase; otherwise the run
                        // stops.
                        if (dynDatabase == null)
                            throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database locator '{Name}' value '{field.Value}' is not a valid local database");

                        DatabaseActive = dynDatabase;
                        bool ok = false;
                        // The dynamic database must list the same columns as Fields, in the same
                        // count, order and names (case-insensitive), because later steps read
                        // FieldSettings[i] for Fields[i]. Example: Fields [Name, City] against
                        // columns [City, Name] have equal counts but differ at position 0, so ok
                        // stays false and an exception is thrown.
                        if (DatabaseActive.SelectedColumns.Count == Fields.Count)
                        {
                            ok = true;
                            for (int i = 0; i < Fields.Count; i++)
                            {
                                if (!Fields[i].Name.Equals(DatabaseActive.SelectedColumns[i], StringComparison.InvariantCultureIgnoreCase))
                                {
                                    ok = false;
                                    break;
                                }
                            }
                        }
                        if (!ok)
                            throw new Exception($"Invalid fieldmapping between database locator '{Name}' and its dynamically defined database '{DatabaseActive.Name}'. Fieldmappings must match in order, amount and fieldnames ");
                    }
                    // Called for every document on whichever database is active, before that
                    // document is searched.
                    DatabaseActive.LoadDataListLocator();


                    // Set when the existing-text path has searched the document, so the OCR path
                    // below is skipped.
                    bool recognized = false;

                    // For "scan.pdf" this gives "PDF".
                    var ext = Path.GetExtension(document.StoredFullName).ToUpper().Replace(".", "");
                    try
                    {
                        // The existing-text path is tried only for PDFs, when the OCR type is not
                        // OcrAll, and when the first media item has no OCR result for this
                        // locator's profile yet.
                        if (ext.Equals("PDF") && LocatorOcrType != LocatorOcrTypes.OcrAll && !document.Media[0].OcrResults.Any(p => p.ProfileId.Equals(this.OcrSettingsId)))
                        {
                            // Looks for a result stored under the default Guid profile id, the
                            // slot the extracted PDF words are added to below.
                            var ocr = document.Media[0].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(new Guid()));
                            // Words are pulled from the PDF only outside the OcrServer assembly,
                            // only when no such result exists, and only when PdfReader reports the
                            // PDF as image and text.
                            if (Global.ExecutingAssembly != ExecutingAssembly.OcrServer && ocr == null && new PdfReader().IsPdfImageAndText(document.StoredFullName))
                            {
                                ocr = new PdfReader().ExtractWords(document.StoredFullName, !document.Media[0].IsGenerated);
                                // Stored on the first media item, so the lookup above finds it on
                                // a later run instead of extracting again.
                                if (ocr != null)
                                    document.Media[0].OcrResults.Add(ocr);
                            }
                            if (ocr != null)
                            {
                                new OcrReader().SearchRecordsOcrResult(ocr, this, this.Region);
                                recognized = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // With OcrExisting there is no OCR fallback, so the error propagates. Any
                        // other type reports it and continues with OCR, because recognized is
                        // still false.
                        if (LocatorOcrType == LocatorOcrTypes.OcrExisting)
                            throw;
                        progress.Report(new ProgressMessage("Error extracting existing text from '" + document.StoredFullName + "'. Performing Ocr instead."));
                    }
                    // With OcrExisting, only the PDF branch above can search, so non-PDF documents
                    // are not searched at all.
                    if (LocatorOcrType != LocatorOcrTypes.OcrExisting && !recognized)
                    {
                        // When the first media item lacks a result for this profile, each media
                        // item either reuses its own result or is recognized now.
                        if (!document.Media[0].OcrResults.Any(p => p.ProfileId.Equals(this.OcrSettingsId)))
                        {
                            foreach (var item in document.Media)
                            {
                                var ocr = item.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(this.OcrSettingsId));
                                if (ocr != null)
                                    new OcrReader().SearchRecordsOcrResult(ocr, this, this.Region);
                                else
                                {
                                    // The new results are appended to the media item,
                                    // deduplicated, and then the one for this locator's profile is
                                    // searched.
                                    List<CECommon.Structures.OcrResult> ocrs = new CEActRecognition.Recognizer(progress, processId, ct).PerformOcr(document.StoredFullName, OcrSettings as CEActRecognition.Settings.OcrSettings, null, docProcess, document, true);
                                    item.OcrResults.AddRange(ocrs);
                                    item.OcrResults = item.OcrResults.Distinct().ToList(); // filter out duplicates from same profile
                                    new OcrReader().SearchRecordsOcrResult(ocrs.FirstOrDefault(p => p.ProfileId.Equals(this.OcrSettingsId)), this, this.Region);
                                }
                            }
                        }
                        else
                        {
                            // The first media item already has a result for this profile, so every
                            // media item's result for it is searched without running OCR.
                            foreach (var item in document.Media)
                            {
                                var ocr = item.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(this.OcrSettingsId));

                                new OcrReader().SearchRecordsOcrResult(ocr, this, this.Region);
                            }
                        }
                        recognized = true;
                    }
                }
            }
            else if (targetText != null)
            {
                // Text lines (mail body, subject, file names) are searched in the configured database.
                DatabaseActive = Database;
                DatabaseActive.LoadDataListLocator();
                // Text lines are searched against the configured database; no group or alternative
                // processing follows for this path.
                new OcrReader().SearchRecordsText(targetText, this);
            }
            // Clamps each record's confidence into 0 to 100, e.g. 112.5 becomes 100 and -3 becomes
            // 0.
            foreach (var item in Results)
            {
                if (item.Confidence < 0)
                    item.Confidence = 0;
                if (item.Confidence > 100)
                    item.Confidence = 100;
            }

            #endregion Retrieve Results


            #region Group filtering

            // for each group, check that at least X fields are found
            // NB if last key is found we may construct larger sets of fields for insertion into last row, currently this whole record is disregarded until last key is found
            var groupIndexes = Fields.Select(p => p.GroupIndex).Distinct();
            // First group pass, document path only, for groups used by at least one field and
            // requiring more than one found field. Example: a group of three fields weighing 20
            // each with MinFieldsFound 2, where a record found only one of them: that field is
            // marked not found and the record loses 20.
            if (documents != null)
            {
                foreach (var gr in Groups.Where(p => groupIndexes.Contains(p.Index) && p.MinFieldsFound > 1))
                {
                    var groupFields = Fields.Where(p => p.GroupIndex == gr.Index);
                    // Positions into Fields, which are also the positions into each record's
                    // Fields.
                    var indexes = groupFields.Select(p => Fields.IndexOf(p)).ToArray();
                    foreach (var record in Results)
                    {
                        int foundCount = 0;
                        for (int i = 0; i < indexes.Count(); i++)
                            foundCount += record.Fields[indexes[i]].IsFound ? 1 : 0;

                        if (foundCount < gr.MinFieldsFound)
                        {
                            for (int i = 0; i < indexes.Count(); i++)
                            {
                                if (record.Fields[indexes[i]].IsFound)
                                    record.Confidence -= Fields[indexes[i]].Weight;
                                record.Fields[indexes[i]].IsFound = false;
                            }
                        }
                    }
                }
            }

            // Records whose confidence fell below MinConfidence through the group penalties are
            // removed.
            Results = Results.Where(p => p.Confidence >= this.MinConfidence).ToList();

            #endregion Group filtering


            #region Handle alternatives and groups

            // A progress object with no handler, so messages from the nested per-field searches do
            // not reach the caller's progress.
            var progressAlt = new Progress<ProgressMessage>();
            if (documents != null)
            {

                // Create alternatives
                if (this.MaxResults > 0 && this.Results.Count > this.MaxResults && !(this.Fields.Any(p => p.IsWholeWord || p.IsSingleLine) || this.Fields.Select(p => p.GroupIndex).Where(p => p > 0).Distinct().Any(p => this.Groups.Any(q => q.Index == p))))
                {

                    // An early cut before the costly per-field searches. It happens only when no
                    // field is whole-word or single-line and no field belongs to an existing group
                    // with index above 0, since those fields can still lose confidence below. In
                    // every other case the cut happens only at the end.
                    if (this.AlternativeSortType == AlternativeSortTypes.HighestFirst)
                        Results = Results.OrderByDescending(p => p.Confidence).ThenBy(p => p.Index).ToList(); // order by confidence, then by page/line
                    else
                        Results = Results.OrderBy(p => p.Index).ToList(); // order by page/line
                    if (this.AlternativeSortType == AlternativeSortTypes.LowestFirst)
                        this.Results.Reverse();
                    if (this.MaxResults > 0)
                    {
                        this.Results = this.Results.Take(this.MaxResults).ToList(); // if number of search results is returned, limit it to MaxResults
                    }
                }
                // A plain FormatLocator with this locator's OCR type, profile and region,
                // reconfigured for each value to find where that value appears in the documents.
                var extractionLocator = new FormatLocator()
                {
                    LocatorOcrType = this.LocatorOcrType,
                    OcrSettingsId = this.OcrSettingsId,
                    Region = this.Region
                };
                // pre-populate fields in first record with their individual alternatives
                // we can then combine these later according to the library locator group settings
                var alternativesCollection = new Dictionary<string, List<IAlternative>>();
                // The cache is keyed by field position and search value, e.g. "2_Main Street".
                // Each value is searched once per position and cloned for later records, since the
                // pattern settings depend on the position.
                foreach (var res in Results)
                {
                    for (int i = 0; i < res.Fields.Count; i++)
                    {
                        if (res.Fields[i].IsFound)
                        {
                            List<IAlternative> alts;
                            if (alternativesCollection.TryGetValue(i.ToString() + "_" + res.Fields[i].SearchValue, out alts))
                                res.Fields[i].Alternatives = alts.Clone();
                            else
                            {
                                // The value is searched as fixed text, using the active database's
                                // settings for that column and the whole-word flag of the matching
                                // locator field.
                                extractionLocator.Patterns[0].SearchPattern = res.Fields[i].SearchValue;
                                extractionLocator.Patterns[0].IsFixedText = true;
                                extractionLocator.Patterns[0].IgnoreCase = DatabaseActive.FieldSettings[i].IsIgnoreCase;
                                extractionLocator.Patterns[0].IgnoreChars = DatabaseActive.FieldSettings[i].IgnoreChars;
                                extractionLocator.Patterns[0].IgnoreSpaces = DatabaseActive.FieldSettings[i].IsIgnoreSpaces;
                                extractionLocator.Patterns[0].Substitutions = DatabaseActive.FieldSettings[i].Substitutions;
                                extractionLocator.Patterns[0].WholeWord = Fields[i].IsWholeWord;
                                extractionLocator.Patterns[0].IsFuzzySearch = DatabaseActive.FieldSettings[i].IsFuzzySearch;

                                // Runs the same documents, page settings, file filter and
                                // cancellation token through the nested locator.
                                res.Fields[i].Alternatives = extractionLocator.Execute(targetText, documents, processId, progressAlt, ct, ignorePageRestrictions, fileCriteria, docProcess, stopOnFirst);
                                res.Fields[i].Alternatives.ForEach(p => p.Value = res.Fields[i].Key); // change found value to key
                                alternativesCollection.Add(i.ToString() + "_" + res.Fields[i].SearchValue, res.Fields[i].Alternatives);
                            }
                            // A whole-word or single-line field whose value was not found anywhere
                            // as an alternative loses its found state and its weight.
                            if ((this.Fields[i].IsWholeWord || this.Fields[i].IsSingleLine) && (!res.Fields[i].Alternatives.Any()))
                            {
                                res.Fields[i].IsFound = false;
                                res.Confidence -= this.Fields[i].Weight;
                            }
                        }
                    }
                }
                // Cleared here because FieldSettings are no longer needed after the nested
                // searches.
                DatabaseActive = null;
                Results = Results.Where(p => p.Confidence >= this.MinConfidence).ToList();

                #region Group filtering for combos

                // Second group pass over every group used by a field, including those with
                // MinFieldsFound of 0 or 1. Groups failing the count are penalized as before.
                // Otherwise the alternatives of their found fields must admit one combination that
                // fits inside the group's distance box.
                var comboGroupIndexes = Fields.Select(p => p.GroupIndex).Distinct();
                foreach (var gr in Groups.Where(p => comboGroupIndexes.Contains(p.Index)))
                {
                    var groupFields = Fields.Where(p => p.GroupIndex == gr.Index);
                    var indexes = groupFields.Select(p => Fields.IndexOf(p)).ToArray();
                    foreach (var record in Results)
                    {
                        int foundCount = 0;
                        for (int i = 0; i < indexes.Count(); i++)
                            foundCount += record.Fields[indexes[i]].IsFound ? 1 : 0;

                        if (foundCount < gr.MinFieldsFound)
                        {
                            for (int i = 0; i < indexes.Count(); i++)
                            {
                                if (record.Fields[indexes[i]].IsFound)
                                    record.Confidence -= Fields[indexes[i]].Weight;
                                record.Fields[indexes[i]].IsFound = false;
                            }
                        }
                        else
                        {
                            var altsAll = new List<List<IAlternative>>();
                            for (int i = 0; i < indexes.Count(); i++)
                            {
                                if (record.Fields[indexes[i]].IsFound)
                                    altsAll.Add(record.Fields[indexes[i]].Alternatives);
                            }
                            if (altsAll.Any())
                            {
                                // Builds every combination taking one alternative per found field.
                                // When any found field has an empty alternatives list there are no
                                // combinations, so ok stays false.
                                var combos = GetCombos(altsAll, 0);
                                bool ok = false;
                                foreach (var combo in combos)
                                {
                                    // Starts the bounding box inverted, so the first alternative
                                    // sets all four edges.
                                    double left = 100;
                                    double top = 100;
                                    double right = 0;
                                    double bottom = 0;
                                    foreach (var alternative in combo)
                                    {
                                        left = Math.Min(alternative.Line.Left, left);
                                        top = Math.Min(alternative.Line.Top, top);
                                        right = Math.Max(alternative.Line.Right, right);
                                        bottom = Math.Max(alternative.Line.Bottom, bottom);
                                    }
                                    // DistanceX and DistanceY are divided by 100 before comparing
                                    // with line coordinates. Example: DistanceX 20 allows a width
                                    // of 0.2; lines spanning 0.1 to 0.3 and 0.25 to 0.4 give a
                                    // width of 0.3, so that combination fails.
                                    if (right - left <= gr.DistanceX / 100f && bottom - top <= gr.DistanceY / 100f)
                                    {
                                        ok = true;
                                        break;
                                    }
                                }
                                if (!ok)
                                {
                                    // -1 means no field is kept, which is the case whenever
                                    // MinFieldsFound is not 1. Then every found field of the group
                                    // is cleared.
                                    int keptIndex = -1;
                                    if (gr.MinFieldsFound == 1)  // if only one field, statistics, paging offsets etc dictate that they can't be trimmed away
                                    {
                                        for (int i = 0; i < indexes.Count(); i++)
                                        {
                                            if (record.Fields[indexes[i]].IsFound)
                                            {
                                                // The comparison looks up keptIndex through
                                                // indexes, so it stays a position within this group,
                                                // not an index into Fields. The field with the
                                                // highest weight is the one kept.
                                                if (keptIndex == -1 || Fields[indexes[i]].Weight > Fields[indexes[keptIndex]].Weight)
                                                    keptIndex = i;
                                            }
                                        }
                                    }
                                    // Example with MinFieldsFound 1: found fields weighing 30 and
                                    // 50 with no fitting combination keep the 50 field, and the
                                    // record loses 30. Among equal weights the first is kept,
                                    // since the comparison is strictly greater.
                                    for (int i = 0; i < indexes.Count(); i++)
                                    {
                                        if (record.Fields[indexes[i]].IsFound && i != keptIndex)
                                        {
                                            record.Fields[indexes[i]].Alternatives.Clear();
                                            record.Fields[indexes[i]].Alternatives = null;
                                            record.Fields[indexes[i]].IsFound = false;
                                            record.Confidence -= Fields[indexes[i]].Weight;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Drops records pushed below MinConfidence by the combo check.
                Results = Results.Where(p => p.Confidence >= this.MinConfidence).ToList();

                #endregion Group filtering for combos
            }

            // Sorting by confidence puts the highest first, with ties broken by position. Any
            // other sort type orders by position only. LowestFirst sorts by position and
            // then reverses that order.
            if (this.AlternativeSortType == AlternativeSortTypes.HighestFirst) // order by confidence, then by page/line
                Results = Results.OrderByDescending(p => p.Confidence).ThenBy(p => p.Index).ToList();
            else
                Results = Results.OrderBy(p => p.Index).ToList(); // order by page/line
            if (this.AlternativeSortType == AlternativeSortTypes.LowestFirst)
                this.Results.Reverse();
            if (this.MaxResults > 0)
            {
                // A final cap for both paths, applied after the sorting above.
                this.Results = this.Results.Take(this.MaxResults).ToList(); // if number of search results is returned, limit it to MaxResults
            }
            }
            finally
            {
                // Runs on success, cancellation or exception, so the locator's configured page
                // ranges survive an ignorePageRestrictions run.
                this.Region.SearchablePages = searchablePages;
                (this.OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages = ocrSearchablePages;
            }
            // Callers read the records from Results; no alternatives list is returned.
            return null;

            #endregion Handle alternatives and groups
        }

        /// <summary>
        /// Recursive cartesian product of the lists from level lvl onward, keeping list order.
        /// Example: [a1, a2] and [b1] give [a1, b1] and [a2, b1]; the count is the product of the
        /// list lengths. lvl must be a valid index, which the caller ensures by checking
        /// altsAll.Any().
        /// </summary>
        private List<List<IAlternative>> GetCombos(List<List<IAlternative>> altsAll, int lvl)
        {
            var ret = new List<List<IAlternative>>();
            foreach (var current in altsAll.ElementAt(lvl))
            {
                if (lvl < altsAll.Count - 1)
                {
                    // Recomputed inside the loop so each current alternative gets its own fresh
                    // lists, since Insert changes them in place.
                    var combos = GetCombos(altsAll, lvl + 1);
                    combos.ForEach(p => p.Insert(0, current));
                    ret.AddRange(combos);
                }
                else
                {
                    ret.Add(new List<IAlternative> { current });
                }

            }
            return ret;
        }

        /// <summary>
        /// Puts alternatives into a table field's Results. AlternativeIndex is 1-based, and
        /// replaceLast swaps out the last entry instead of appending.
        /// </summary>
        private void GenerateFieldAlternatives(ITableLocatorField field, List<IAlternative> alternatives, bool replaceLast)
        {
            if (field.MaxAlternatives == 1)
            {
                // Index AlternativeIndex - 1 exists only when Count is at least AlternativeIndex,
                // e.g. index 2 needs two alternatives. Otherwise an empty Alternative is added,
                // unless replaceLast is set.
                if (alternatives.Count >= field.AlternativeIndex)
                {
                    if (replaceLast)
                        field.Results.Remove(field.Results.Last());
                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else if (!replaceLast)
                {
                    field.Results.Add(new Alternative());
                }
            }
            // MaxAlternatives 0 merges all alternatives and above 1 merges up to that many.
            // Negative values match neither branch and add nothing.
            if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
            {
                if (alternatives.Any())
                {
                    // Merges into the alternative at AlternativeIndex - 1 in place. Example:
                    // AlternativeIndex 1, MaxAlternatives 3 and values A, B, C, D give
                    // "A"+MergeChars+"B"+MergeChars+"C", with the words of B and C appended to A's
                    // line.
                    for (int i = field.AlternativeIndex; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                    {
                        alternatives[field.AlternativeIndex - 1].Value = alternatives[field.AlternativeIndex - 1].Value + field.MergeChars + alternatives[i].Value;
                        alternatives[field.AlternativeIndex - 1].Line.Words.AddRange(alternatives[i].Line.Words);
                    }
                    if (replaceLast)
                        field.Results.Remove(field.Results.Last());
                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else if (!replaceLast)
                    field.Results.Add(new Alternative());
            }
        }

        /// <summary>Returns true if the recognition step uses Abbyy FlexiCapture as an engine, used for PDF type support detection</summary>
        public override bool IsRecognitionAbbyy
        {
            // True when the engine settings of the recognition settings are the Abbyy engine type.
            get { return (this.OcrSettings as BaseRecognitionSettings).RecogEngineSettings is OcrEngineAbbyySettings; }
        }

        /// <summary>
        /// Adds this locator's elements after the base ones; LoadFromXml reads back the same
        /// element names.
        /// </summary>
        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            var xe = base.SaveToXml(xml);

            var xen = xml.CreateElement("DatabaseId");
            xen.InnerText = DatabaseId.ToString();
            xe.AppendChild(xen);

            xen = xml.CreateElement("DynamicDatabaseFieldName");
            xen.InnerText = this.DynamicDatabaseFieldName;
            xe.AppendChild(xen);

            xen = xml.CreateElement("MaxResults");
            xen.InnerText = this.MaxResults.ToString();
            xe.AppendChild(xen);

            XmlNode fields = xml.CreateElement("Fields");
            xe.AppendChild(fields);
            foreach (var item in Fields)
            {
                fields.AppendChild(item.SaveToXml(xml));
            }

            XmlNode groups = xml.CreateElement("Groups");
            xe.AppendChild(groups);
            foreach (var item in Groups)
            {
                // Each group is written through its DatabaseLocatorGroup implementation.
                groups.AppendChild((item as DatabaseLocatorGroup).SaveToXml(xml));
            }
            return xe;
        }

        /// <summary>
        /// Reads the base settings, then DatabaseId through the property, so a loaded default Guid
        /// leaves the current id unchanged.
        /// </summary>
        public override ISettingsObject LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", optional);
            DynamicDatabaseFieldName = SettingsLoader.LoadString(xnMain, "DynamicDatabaseFieldName", optional);
            MaxResults = SettingsLoader.LoadInteger(xnMain, "MaxResults", optional);

            var xnList = xnMain.SelectNodes("Fields/Field");
            // Fields are always rebuilt from the XML, so a node without Field elements leaves no
            // fields.
            Fields.Clear();
            foreach (XmlNode item in xnList)
            {
                DatabaseLocatorField field = new DatabaseLocatorField();
                Fields.Add(field.LoadFromXml(item, optional));
            }

            xnList = xnMain.SelectNodes("Groups/Group");
            // Groups are replaced only when the XML has at least one Group node; otherwise the
            // constructor's five defaults remain.
            if (xnList.Count > 0)
            {
                Groups.Clear();
                foreach (XmlNode item in xnList)
                {
                    DatabaseLocatorGroup group = new DatabaseLocatorGroup();
                    Groups.Add(group.LoadFromXml(item, optional));
                }
            }

            return this;
        }

        /// <summary>
        /// Reports problems and also rewrites Fields: after the checks it keeps only fields
        /// matching a database column, in column order, with quotes stripped from field names
        /// before comparing, e.g. "\"City\"" matches City.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var result = base.Validate();
            if (Database == null)
                result.Add(new ValidateResult("Database locator has no database set"));
            else
            {
                try
                {
                    // Reading the preview reports a database that cannot be read.
                    Database.LoadDatabasePreview();
                    foreach (var field in Fields)
                    {
                        if (!Database.SelectedColumns.Any(q => q.Equals(field.Name.Replace("\"", ""), StringComparison.InvariantCultureIgnoreCase)))
                            result.Add(new ValidateResult("Field '" + field.Name + "' has no corresponding field in the database"));
                    }

                    // A count mismatch is reported even when every field name matched.
                    if (Database.SelectedColumns.Count != this.Fields.Count)
                        result.Add(new ValidateResult("Field mismatch between database and locator"));
                }
                catch (Exception ex)
                {
                    result.Add(new ValidateResult("Error loading database preview: " + ex.Message));
                }
                try
                {
                    // Runs after the messages are built, so unmatched fields are reported first
                    // and then removed. Failures here are ignored and Fields stays as it was.
                    var fields = new List<IDatabaseLocatorField>();
                    foreach (var item in Database.SelectedColumns)
                    {
                        var existing = Fields.FirstOrDefault(p => p.Name.Replace("\"", "").Equals(item, StringComparison.InvariantCultureIgnoreCase));
                        if (existing != null)
                            fields.Add(existing);
                    }
                    Fields = fields;
                }
                catch (Exception) { }
            }
            // Whole-word fields and grouped fields (GroupIndex above 0) must be single-line, since
            // Execute checks them line by line.
            foreach (var item in Fields)
            {
                if (item.IsWholeWord && !item.IsSingleLine)
                    result.Add(new ValidateResult("Field '" + item.Name + "' is marked as whole words and must always be part of a single line"));
                if (item.GroupIndex > 0 && !item.IsSingleLine)
                    result.Add(new ValidateResult("Field '" + item.Name + "' is part of a group and must always be part of a single line"));
            }
            return result;
        }

        #region Copy/paste support methods

        /// <summary>
        /// Snapshot of the resolved database taken by StoreItems for a paste; UnStoreItems clears
        /// it.
        /// </summary>
        public LocalDatabase StoredDatabase { get; set; }

        public override void StoreItems()
        {
            base.StoreItems();
            StoredDatabase = Database;
            foreach (var item in Fields)
            {
                item.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            StoredDatabase = null;
            foreach (var item in Fields)
            {
                item.UnStoreItems();
            }
        }

        /// <summary>
        /// NewName and NewNumberedName register the stored database globally, passing false or
        /// true, and point this locator at its id. Overwrite replaces the global entry. In every
        /// case the stored profile is then updated with the same logic.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.NewName:
                    // Without a stored profile the locator keeps its profile id.
                    if (StoredProfile != null) this.OcrSettingsId = StoredProfile.Id;
                    // The flag passed to AddItemGlobal tells whether references are copied.
                    // Overwrite keeps the current DatabaseId.
                    DatabasesCollection.AddItemGlobal(StoredDatabase, false);
                    this.DatabaseId = StoredDatabase.Id;
                    break;
                case RulePasteLogic.NewNumberedName:
                    if (StoredProfile != null) this.OcrSettingsId = StoredProfile.Id;
                    DatabasesCollection.AddItemGlobal(StoredDatabase, true);
                    this.DatabaseId = StoredDatabase.Id;
                    break;
                case RulePasteLogic.Overwrite:
                    DatabasesCollection.ReplaceItemGlobal(StoredDatabase);
                    break;
            }

            StoredProfile?.UpdateFromStored(logic);
        }

        /// <summary>
        /// True when the base settings or this locator's own database reference the id.
        /// </summary>
        public override bool HasDatabaseId(Guid id)
        {
            if (base.HasDatabaseId(id))
                return true;
            return (this.DatabaseId.Equals(id));
        }

        /// <summary>
        /// The base settings are updated first, then the own id. A default newId is ignored by the
        /// setter, so the old id stays.
        /// </summary>
        public override void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            base.ReplaceDatabaseId(oldId, newId);
            if (this.DatabaseId.Equals(oldId))
                this.DatabaseId = newId;
        }

        #endregion Copy/paste support methods
    }
}
