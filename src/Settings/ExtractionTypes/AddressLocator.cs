/*
 * Finds person names with a named-entity pipeline loaded from ModelFolder and returns each one as
 * an alternative. Execute takes entities labelled PERSON from the joined target text and from the
 * OCR words of each matching document page, and runs OCR first where a medium has no result for
 * OcrSettingsId. With IsEnhanceModelResult set, results are filtered, marked down to confidence 40
 * by the prefix, initials and dictionary checks, widened by helper FormatLocator searches, merged
 * into zones and pruned by the exclusions dictionary. The two dictionaries are held as Guids,
 * resolved on each read, written to XML and carried through copy and paste by StoredDatabases.
 */
using CEActRecognition;
using CEActRecognition.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// A FormatLocator that reports itself as an Address locator. It reuses the base OCR settings,
    /// Region and Patterns, and builds plain FormatLocator instances inside Execute and its helpers
    /// to run regex searches over the same documents.
    /// </summary>
    [Serializable]
    public class AddressLocator : FormatLocator
    {
        public AddressLocator()
        {

        }

        /// <summary>
        /// Guid.Empty means no dictionary is set. The public Id setters ignore the default value,
        /// so only assigning null to the Dictionary property clears an id.
        /// </summary>
        private Guid exclusionsDictionaryId;
        private Guid lowConfDictionaryId;

        public string ModelFolder { get; set; }
        public bool IsEnhanceModelResult { get; set; }

        /// <summary>
        /// A default Guid is ignored rather than stored. A load or a replace that passes the
        /// default therefore keeps the previous id.
        /// </summary>
        public Guid ExclusionsDictionaryId
        {
            get { return exclusionsDictionaryId; }
            set
            {
                if (value != default(Guid))
                {
                    exclusionsDictionaryId = value;
                }
            }
        }
        /// <summary>
        /// The dictionary is looked up on every read, so a maintainer should not expect a cached
        /// instance. The lookup returns null when the item found is not a Dictionary.
        /// </summary>
        public Dictionary ExclusionsDictionary
        {
            get
            {
                if (exclusionsDictionaryId == default(Guid))
                {
                    return null;
                }
                else
                {
                    // A subscriber to the static GetDatabaseSettings event, if any, takes priority
                    // over DatabasesCollection. With several subscribers, the delegate call
                    // returns the last handler's result.
                    if (GetDatabaseSettings != null)
                    {
                        return GetDatabaseSettings(exclusionsDictionaryId) as Dictionary;
                    }
                    else
                    {
                        return DatabasesCollection.GetItem(exclusionsDictionaryId) as Dictionary;
                    }
                }
            }
            // Only the Id of the assigned dictionary is kept. Null resets the id to the default,
            // which the Id setter alone cannot do.
            set
            {
                if (value == null)
                {
                    exclusionsDictionaryId = default(Guid);
                }
                else
                {
                    exclusionsDictionaryId = value.Id;
                }
            }
        }

        public Guid LowConfDictionaryId
        {
            get { return lowConfDictionaryId; }
            set
            {
                if (value != default(Guid))
                {
                    lowConfDictionaryId = value;
                }
            }
        }
        /// <summary>
        /// Resolved the same way as ExclusionsDictionary: null when no id is set, otherwise the
        /// event handler or DatabasesCollection supplies it.
        /// </summary>
        public Dictionary LowConfDictionary
        {
            get
            {
                if (lowConfDictionaryId == default(Guid))
                {
                    return null;
                }
                else
                {
                    if (GetDatabaseSettings != null)
                    {
                        return GetDatabaseSettings(lowConfDictionaryId) as Dictionary;
                    }
                    else
                    {
                        return DatabasesCollection.GetItem(lowConfDictionaryId) as Dictionary;
                    }
                }
            }
            set
            {
                if (value == null)
                {
                    lowConfDictionaryId = default(Guid);
                }
                else
                {
                    lowConfDictionaryId = value.Id;
                }
            }
        }

        public override CECommon.Interfaces.LocatorTypes LocatorType { get { return CECommon.Interfaces.LocatorTypes.Address; } }

        /// <summary>
        /// The event is static, so one handler serves every AddressLocator instance in the process.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;

        /// <summary>
        /// Returns the alternatives found and also stores them in StoredAlternatives. The Region
        /// page restrictions are changed only for the duration of the search and are restored in
        /// the finally block, even when OCR, the model or cancellation throws.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, 
            CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            // progress is dereferenced without a null check, so callers must pass a reporter.
            progress.Report(new ProgressMessage("Executing Persons locator: " + Name, processId, ProgressTypes.Info));

            List<IAlternative> result = new List<IAlternative>();
            var prevPages = Region.SearchablePages;
            // The OCR profile's page range falls back to "1-N" when OcrSettings is not a
            // BaseRecognitionSettings or has no Region.
            var prevPagesOcr = ((OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages ?? "1-N");
            // When ignorePageRestrictions is set, both the locator region and the OCR region are
            // widened to "1-N" so that every page is searched. The saved values are put back in
            // the finally block.
            if (ignorePageRestrictions)
            {
                Region.SearchablePages = "1-N";
                (OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages = "1-N";
            }
            try
            {
            // All target strings are joined with single spaces and run as one document. The
            // alternatives from this branch carry only a Value, with no page, line or position.
            if (targetText != null)
            {
                try
                {
                    // The pipeline can only be created after the one-time model initialization has
                    // run.
                    InitializeSpacy();

                    var pipeline = Spacy.For(ModelFolder);

                    var doc = new SpacyDoc()
                    {
                        Value = string.Join(" ", targetText)
                    };
                    pipeline.ProcessSingle(doc);

                    // The label is compared case-insensitively, so entities labelled "person" or
                    // "Person" are also taken.
                    foreach (var item in doc.Entities.Where(p => p.Label.Equals("PERSON", StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(new CECommon.Structures.Alternative() { Value = item.Text });
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            if (docs != null)
            {
                // The file filter is compiled once and matched case-insensitively against the
                // original file name. The default ".*" accepts every name.
                var re = new Regex(fileCriteria, RegexOptions.IgnoreCase);
                foreach (WorkflowDocument doc in docs)
                {
                    // A document with a blank original name is processed whatever fileCriteria
                    // says.
                    if (string.IsNullOrWhiteSpace(doc.OriginalFileName) || re.IsMatch(doc.OriginalFileName))
                    {
                        // Cancellation is checked once per document that passes the filter, before
                        // any OCR is run.
                        ct.ThrowIfCancellationRequested();
                        {
                            // A stored file with the extension ".none" has nothing to search, so
                            // it is skipped. The extension comparison is case-sensitive.
                            if (doc is null || Path.GetExtension(doc.StoredFullName).Equals(".none"))
                            {
                                continue;
                            }
                            bool handled = false;
                            // With LocatorOcrType set to OcrExisting this whole block is skipped,
                            // so no entities are taken from the documents.
                            if (LocatorOcrType != LocatorOcrTypes.OcrExisting && !handled)
                            {
                                // OCR is considered only when the first medium lacks a result for
                                // OcrSettingsId. In that case each medium that is missing one is
                                // recognized.
                                if (!doc.Media[0].OcrResults.Any(p => p.ProfileId.Equals(OcrSettingsId)))
                                {
                                    foreach (var medium in doc.Media)
                                    {
                                        if (medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId)) == null)
                                        {
                                            Recognizer recognizer = new Recognizer(progress, processId, ct);
                                            // OCR runs on the document's stored file, and its
                                            // results are added to the medium that lacked them.
                                            var ocrResults = recognizer.PerformOcr(doc.StoredFullName, OcrSettings as OcrSettings, null, docProcess, doc, true);
                                            medium.OcrResults.AddRange(ocrResults);
                                            // Distinct drops duplicate results by the result
                                            // type's equality, so a repeated add does not pile up
                                            // copies.
                                            medium.OcrResults = medium.OcrResults.Distinct().ToList();
                                        }
                                    }
                                }

                                InitializeSpacy();

                                try
                                {
                                    var pipeline = Spacy.For(ModelFolder);
                                    foreach (var medium in doc.Media)
                                    {
                                        var ocrResult = medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId));
                                        var spacyDocs = new List<SpacyDoc>();
                                        // Each OCR page becomes its own model document, with its
                                        // words joined by single spaces.
                                        // AddAlternativesFromSpacyResult depends on this exact
                                        // spacing to map entity character offsets back to words.
                                        foreach (var item in ocrResult.Pages)
                                        {
                                            var value = string.Join(" ", item.Words.Select(p => p.Text));
                                            spacyDocs.Add(new SpacyDoc() { Value = value, Page = item });
                                        }

                                        foreach (var spacyDoc in spacyDocs)
                                        {
                                            pipeline.ProcessSingle(spacyDoc);

                                            // Each PERSON entity on a page is turned into one or
                                            // more positioned alternatives built from that page's
                                            // words.
                                            foreach (var entity in spacyDoc.Entities.Where(p => p.Label.Equals("PERSON", StringComparison.OrdinalIgnoreCase)))
                                            {
                                                AddAlternativesFromSpacyResult(entity, spacyDoc.Page, result);
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                                handled = true;
                            }
                        }
                    }
                }
            }
            }
            finally
            {
            Region.SearchablePages = prevPages;
            if ((OcrSettings as BaseRecognitionSettings)?.Region != null)
            {
                (OcrSettings as BaseRecognitionSettings).Region.SearchablePages = prevPagesOcr;
            }
            }
            // The enhancement stage filters the raw entities, lowers confidence, adds more
            // candidates, re-searches name variants, merges zones and applies exclusions, in that
            // order.
            if (IsEnhanceModelResult)
            {
                // The loop runs backwards so that removing an entry does not shift the ones still
                // to be visited.
                for (int i = result.Count - 1; i >= 0; i--)
                {
                    if (result[i].Line.Words.Count >= 2)
                    {
                        // A leading word that is exactly "E" is dropped unless the next word
                        // starts with a period, and Value is rebuilt from the line. For example,
                        // the words "E" and "Doe" become "Doe".
                        if (result[i].Line.Words[0].Text.Equals("E") && !result[i].Line.Words[1].Text.StartsWith("."))
                        {
                            result[i].Line.Words.RemoveAt(0);
                            result[i].Value = result[i].Line.Text;
                        }
                    }

                    // An entry is kept only if it has at least two letters and no more than two
                    // non-space characters that are not letters. For example, "A. B-12" has 2
                    // letters against 6 non-space characters, and 2 < 4, so it is removed. "J.
                    // Doe" has 4 letters against 5, and 4 >= 3, so it is kept.
                    var filteredAlphaChars = new string(result[i].Value.Where(c => Char.IsLetter(c)).ToArray());
                    if (filteredAlphaChars.Length < 2 || filteredAlphaChars.Length < result[i].Value.Replace(" ","").Length-2)
                    {
                        result.Remove(result[i]);
                        continue;
                    }                    
                }

                // The prefix check and the low-confidence dictionary run before the extra
                // candidates are added. The helpers that follow search the documents for more
                // names.
                CheckLowConfidencePrefixes(docs, result, processId, docProcess, ct);
                ProcessLowConfValues(result);

                AppendNameInitials(docs, result, processId, docProcess, ct);
                AppendPersonEmails(docs, result, processId, docProcess, ct);
                AppendEmailHeaderLists(docs, result, processId, docProcess, ct);

                // A Progress with no handler discards the helper locator's reports, so they do not
                // reach the caller's progress.
                Progress<ProgressMessage> fakeProgress = new Progress<ProgressMessage>();
                // The helper locator searches with this locator's OCR profile, OCR mode and
                // Region, so its hits line up with the same OCR results.
                FormatLocator nameLocator = new FormatLocator() { LocatorOcrType = LocatorOcrType, OcrSettingsId = OcrSettingsId, Region = Region };
                List<IAlternative> nameList = new List<IAlternative>();
                // Only alternatives above 50 are re-searched. Anything already marked down to 40
                // produces no variant patterns.
                foreach (var item in result.Where(p=>p.Confidence > 50))
                {
                    List<string> searchPatterns = new List<string>();
                    // Periods and commas are stripped from the value before it is split into name
                    // parts.
                    var values = item.Value.Replace(".", "").Replace(",", "").Split(new string[] { "," },StringSplitOptions.RemoveEmptyEntries);
                    foreach (var name in values)
                    {
                        // The first word is treated as the surname and the second as the first
                        // name. Other characters are filtered out, except letters, digits and
                        // "-_,. ".
                        var parts = name.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        string surname = "";
                        string firstname = "";
                        if (parts.Length > 0) surname = RemoveAllNonLetters(parts[0], true);
                        if (parts.Length > 1) firstname = RemoveAllNonLetters(parts[1], true);
                        // When the first word has nothing left after filtering, the second word
                        // takes the surname slot.
                        if (surname.Length == 0)
                        {
                            surname = firstname;
                            firstname = "";
                        }
                        if (!string.IsNullOrEmpty(surname))
                        {
                            searchPatterns.Add(surname);
                        }
                        if (!string.IsNullOrEmpty(firstname))
                        {
                            // When the two names together have five or more letters, word-order,
                            // initial and email-style variants are added. For surname "Doe" and
                            // first name "Anna" the patterns are "Doe Anna", "Anna Doe", "D Anna",
                            // "d anna @" and "doeanna (?=@)". "Anna" is also added because it has
                            // 4 letters, while "Doe" has only 3.
                            if (surname.Length + firstname.Length >= 5)
                            {
                                searchPatterns.Add(surname + " " + firstname);
                                searchPatterns.Add(firstname + " " + surname);
                                searchPatterns.Add(surname[0] + " " + firstname);
                                searchPatterns.Add(surname[0].ToString().ToLower() + " " + firstname.ToLower() + " @");
                                searchPatterns.Add(surname.ToLower() + firstname.ToLower() + " (?=@)");
                            }
                            if (surname.Length >= 4)
                            {
                                searchPatterns.Add(surname);
                            }
                            if (firstname.Length >= 4)
                            {
                                searchPatterns.Add(firstname);
                            }
                        }
                    }
                    if (searchPatterns.Any())
                    {
                        // All variants for one alternative are joined into a single alternation
                        // and run case-sensitively as whole words. The name text is inserted
                        // without regex escaping.
                        nameLocator.Patterns[0].SearchPattern = string.Join("|", searchPatterns);
                        nameLocator.Patterns[0].IgnoreCase = false;
                        nameLocator.Patterns[0].IgnoreChars = ",.";
                        nameLocator.Patterns[0].IgnoreSpaces = false;
                        nameLocator.Patterns[0].WholeWord = true;
                        nameLocator.Patterns[0].IsFuzzySearch = false;
                        // Each search covers all the documents with the caller's page and file
                        // settings. Its hits are collected apart from result until every item has
                        // been searched.
                        nameList.AddRange(nameLocator.Execute(null, docs, processId, fakeProgress, ct, ignorePageRestrictions, fileCriteria, docProcess));
                    }
                }
                result.AddRange(nameList);
                // Overlapping hits on the same text line, from both the model and the re-search,
                // are merged into single alternatives.
                result = MergeZones(docProcess, result);

                // Exclusions remove entries, and the low-confidence dictionary runs a second time
                // so that the alternatives added above are also marked down.
                ProcessExcludedValues(result);
                ProcessLowConfValues(result);
            }
            StoredAlternatives = result;
            return result;
        }

        /// <summary>
        /// The shared initialization runs at most once per process once it has succeeded. Task.Run
        /// moves the await off the caller's synchronization context before blocking on Wait. A
        /// failure surfaces from Wait before the flag is set, so the next call tries again.
        /// </summary>
        private static void InitializeSpacy()
        {

            if (!Global.IsSpacyInitialized)
            {
                Task.Run(async () =>
                {
                    await Spacy.Initialize();
                }).Wait();
                Global.IsSpacyInitialized = true;
            }
        }

        /// <summary>
        /// Maps an entity's character range back to page words by keeping a running offset that
        /// advances by each word's length plus one space. A word joins the current line when it
        /// starts at or after Start-1 and ends at or before End+1. A word whose Left lies before
        /// the previous word's Right closes the current line and starts a new alternative. For
        /// example, with the words "Mr"(0), "Anna"(3) and "Doe"(8) and an entity from 3 to 11,
        /// "Anna" and "Doe" are taken.
        /// </summary>
        private void AddAlternativesFromSpacyResult(Entity entity, OcrPage page, List<IAlternative> alternatives)
        {
            if (IsEnhanceModelResult)
            {
                // In enhancement mode, entities shorter than two characters or containing any
                // digit produce no alternative.
                if (entity.Text.Length < 2) return;
                if (entity.Text.Any(p => Char.IsDigit(p))) return;
            }
            var alt = new CECommon.Structures.Alternative() { PageIndex = page.PageIndex };

            var line = new OcrLine() { PageIndex = page.PageIndex };
            int position = 0;
            double previousRight = 0;
            foreach (var word in page.Words)
            {
                if (position >= entity.Start - 1)
                {
                    if (position + word.Text.Length <= entity.End + 1)
                    {
                        if (word.Left >= previousRight)
                        {
                            // In enhancement mode, a word that ends in a period is kept only as a
                            // two-character initial such as "A." or as a four-character form like
                            // "A.B." with a period second. "Dr." and "Inc." are dropped.
                            if (!IsEnhanceModelResult || (word.Text.Length == 2 && word.Text.EndsWith('.')) || !word.Text.EndsWith('.') ||
                                (word.Text.Length == 4 && word.Text.EndsWith('.') && word.Text[1] == '.'))
                            {
                                line.Words.Add(word);
                                previousRight = word.Right;
                            }
                        }
                        else
                        {
                            // The left edge has moved back, so the text has wrapped to another
                            // line or overlaps. The collected line is emitted and a new one is
                            // started with the current word.
                            alt.line = line;
                            alt.Value = line.Text;
                            alternatives.Add(alt);

                            alt = new CECommon.Structures.Alternative() { PageIndex = page.PageIndex };
                            line = new OcrLine() { PageIndex = page.PageIndex };
                            if (!IsEnhanceModelResult || (word.Text.Length == 2 && word.Text.EndsWith('.')) || !word.Text.EndsWith('.') ||
                                (word.Text.Length == 4 && word.Text.EndsWith('.') && word.Text[1] == '.'))
                            {
                                line.Words.Add(word);
                                previousRight = word.Right;
                            }
                        }
                    }
                }
                // Each step adds one for the single joining space. This keeps the offset in step
                // with the text the model processed.
                position += word.Text.Length + 1;
                // Scanning stops 20 characters past the entity's end, since no later word can fall
                // inside the range.
                if (position >= (entity.End + 20))
                {
                    break;
                }
            }
            // The last open line is always added, so each entity that gets past the early returns
            // yields at least one alternative.
            alt.line = line;
            alt.Value = line.Text;
            alternatives.Add(alt);
        }

        /// <summary>
        /// For each alternative, searches every page of every document for one of the listed
        /// lowercase words, then a space, then the value. Any hit sets Confidence to 40. For
        /// example, "Anna Doe" gives the pattern "(de|een|het|in|tijdens) Anna Doe".
        /// </summary>
        private void CheckLowConfidencePrefixes(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            {
                string[] prefixes = new string[] { "de", "een", "het", "in", "tijdens" };
                Progress<ProgressMessage> fakeProgress = new Progress<ProgressMessage>();
                FormatLocator nameLocator = new FormatLocator() { LocatorOcrType = LocatorOcrType, OcrSettingsId = OcrSettingsId, Region = Region };
                nameLocator.Patterns[0].IgnoreCase = false;
                nameLocator.Patterns[0].IgnoreSpaces = false;
                nameLocator.Patterns[0].WholeWord = true;
                nameLocator.Patterns[0].IsFuzzySearch = false;
                foreach (var item in alts)
                {
                    // Digits are stripped from the value here, and the pattern is used without
                    // escaping.
                    nameLocator.Patterns[0].SearchPattern = "(" + string.Join("|", prefixes) + ") " + RemoveAllNonLetters(item.Value);
                    if (nameLocator.Execute(null, docs, processId, fakeProgress, ct, true, ".*", docProcess).Any())
                    {
                        item.Confidence = 40;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a copy that keeps only letters, the characters "-_,. " and, when allowDigits is
        /// set, digits. Null or empty input returns "". For example, "O'Neil3" gives "ONeil", or
        /// "ONeil3" with digits allowed.
        /// </summary>
        private string RemoveAllNonLetters(string value, bool allowDigits = false)
        {
            string result = "";
            if (!string.IsNullOrEmpty(value) && value.Length > 0)
            {
                string allowedSpecialChars = "-_,. ";
                for (int i = 0; i < value.Length; i++)
                {
                    if (Char.IsLetter(value[i]) || allowedSpecialChars.Contains(value[i]) || (allowDigits && Char.IsDigit(value[i])))
                    {
                        result += value[i];
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Adds nothing to the list. It sets Confidence to 40 on any alternative whose escaped
        /// value appears directly after one or two capital initials with periods, such as "A.Doe"
        /// or "A.B.Doe". How spaces are treated is left to IgnoreSpaces in the helper locator.
        /// </summary>
        private void AppendNameInitials(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            {
                Progress<ProgressMessage> fakeProgress = new Progress<ProgressMessage>();
                FormatLocator nameLocator = new FormatLocator() { LocatorOcrType = LocatorOcrType, OcrSettingsId = OcrSettingsId, Region = Region };
                nameLocator.Patterns[0].IgnoreCase = false;
                nameLocator.Patterns[0].IsFixedText = false;
                nameLocator.Patterns[0].IgnoreSpaces = true;
                nameLocator.Patterns[0].WholeWord = true;
                nameLocator.Patterns[0].IsFuzzySearch = false;
                foreach (var item in alts)
                {
                    nameLocator.Patterns[0].SearchPattern = @"[A-Z][.][A-Z]?[.]?" + Regex.Escape(item.Value);
                    if (nameLocator.Execute(null, docs, processId, fakeProgress, ct, true, ".*", docProcess).Any())
                    {
                        item.Confidence = 40;
                    }
                }
            }
        }
        /// <summary>
        /// Adds a new alternative for each email local part made of a lowercase letter, a period
        /// and lowercase letters. The lookahead requires an @ and a domain ending in two or more
        /// letters, but keeps them out of the matched value.
        /// </summary>
        private void AppendPersonEmails(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            {
                Progress<ProgressMessage> fakeProgress = new Progress<ProgressMessage>();
                FormatLocator nameLocator = new FormatLocator() { LocatorOcrType = LocatorOcrType, OcrSettingsId = OcrSettingsId, Region = Region };
                nameLocator.Patterns[0].IgnoreCase = false;
                nameLocator.Patterns[0].IsFixedText = false;
                nameLocator.Patterns[0].IgnoreSpaces = true;
                nameLocator.Patterns[0].WholeWord = true;
                nameLocator.Patterns[0].IsFuzzySearch = false;
                nameLocator.Patterns[0].SearchPattern = @"[a-z][.][a-z]+(?=@[a-z0-9.-]+\.[a-z]{2,})";
                alts.AddRange(nameLocator.Execute(null, docs, processId, fakeProgress, ct, true, ".*", docProcess));
            }
        }
        /// <summary>
        /// Collects the text beside email header labels in two passes, extracts comma-separated
        /// "Last, First" display names from it and then searches the documents for each name as
        /// fixed text, adding every hit to alts.
        /// </summary>
        private void AppendEmailHeaderLists(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            { 
                List<string> emailLines = new List<string>();
                Progress<ProgressMessage> fakeProgress = new Progress<ProgressMessage>();
                FormatLocator nameLocator = new FormatLocator() { LocatorOcrType = LocatorOcrType, OcrSettingsId = OcrSettingsId, Region = Region };
                nameLocator.Patterns[0].IgnoreCase = false;
                nameLocator.Patterns[0].IsFixedText = false;
                nameLocator.Patterns[0].IgnoreSpaces = false;
                nameLocator.Patterns[0].WholeWord = false;
                nameLocator.Patterns[0].IsFuzzySearch = false;
                // With AnchorIgnoreChars empty, the anchor labels must match exactly as written.
                nameLocator.AnchorIgnoreChars = "";

                // The first pass takes whole text runs positioned by the sender and recipient
                // labels, with the subject anchor combined through Or logic.
                nameLocator.Patterns[0].SearchPattern = ".*";
                nameLocator.Anchors.Add(new LocatorAnchor()
                {
                    Enabled = true,
                    SearchPattern = @"Van:|From:|Aan:|To:",
                    AnchorDistanceX = 100,
                    AnchorDistanceY = 0,
                    AnchorPositions = new List<CECommon.Interfaces.AnchorPositions>() { AnchorPositions.W }
                });
                nameLocator.Anchors.Add(new LocatorAnchor()
                {
                    Enabled = true,
                    AnchorDistanceLogic = AnchorDistanceLogic.Or,
                    SearchPattern = @"Onderwerp:|Subject:",
                    AnchorDistanceX = 100,
                    AnchorDistanceY = 10,
                    AnchorPositions = new List<CECommon.Interfaces.AnchorPositions>() { AnchorPositions.S }
                });
                emailLines.AddRange(nameLocator.Execute(null, docs, processId, fakeProgress, ct, true, ".*", docProcess).Select(p => p.Value));

                // The second pass captures the text that follows a label, and NE is added to the
                // subject anchor. This changes the shared anchor object, which the name searches
                // below clear.
                nameLocator.Patterns[0].SearchPattern = @"(?<=Van:|From:|Aan:|To:).*";
                nameLocator.Anchors[1].AnchorPositions.Add(AnchorPositions.NE);
                emailLines.AddRange(nameLocator.Execute(null, docs, processId, fakeProgress, ct, true, ".*", docProcess).Select(p => p.Value));

                List<string> names = new List<string>();

                foreach (var line in emailLines)
                {
                    // Quotes are removed and "> ," is collapsed to ">" before the line is split on
                    // ">" and ";". Segments that still contain "@" are skipped.
                    foreach (var p in line.Replace("> ,",">").Replace("\"","").Split(new string[] { ">", ";" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (p.Contains("@")) continue;

                        var name = p.Trim();
                        if (name.Length < 3) continue;

                        var parts = name.Split(',');
                        // Only segments with exactly one comma are used. "Doe, Anna" adds " Anna
                        // Doe", with the space kept from after the comma, and also "Doe, Anna".
                        if (parts.Length == 2)
                        {
                            names.Add(parts[1] + " " + parts[0]);
                            names.Add(name);
                        }
                    }
                }

                foreach (var name in names)
                {
                    // The anchors are cleared so that each name is found anywhere, not only beside
                    // the headers.
                    nameLocator.Anchors.Clear();
                    nameLocator.Patterns[0].SearchPattern = name;
                    nameLocator.Patterns[0].IsFixedText = true;
                    nameLocator.Patterns[0].IgnoreSpaces = false;
                    nameLocator.Patterns[0].IgnoreCase = false;
                    alts.AddRange(nameLocator.Execute(null, docs, processId, fakeProgress, ct, true, ".*", docProcess));
                }
            }
        }
        /// <summary>
        /// Sorts by media, page, top and left, then groups consecutive alternatives that share
        /// media, page and exactly the same Line.Top and whose Left reaches no further than the
        /// running right edge. Each group becomes one alternative through
        /// docProcess.MergeAlternatives. For example, A (10 to 50) and B (40 to 90) merge, and C
        /// starting at 100 opens a new group.
        /// </summary>
        private List<IAlternative> MergeZones(IDocumentProcess docProcess, List<IAlternative> alts)
        {
            List<IAlternative> result = new List<IAlternative>();
            var sortedAlternatives = alts.OrderBy(p => p.MediaIndex).ThenBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();
            if (sortedAlternatives.Any())
            {
                var zoneAlternatives = new List<IAlternative>();

                zoneAlternatives.Add(sortedAlternatives[0]);
                var right = sortedAlternatives[0].Line.Right;
                for (int i = 1; i < sortedAlternatives.Count(); i++)
                {
                    var last = zoneAlternatives.Last();
                    if (last.MediaIndex == sortedAlternatives[i].MediaIndex &&
                        last.PageIndex == sortedAlternatives[i].PageIndex &&
                        last.Line.Top == sortedAlternatives[i].Line.Top &&
                        right >= sortedAlternatives[i].Line.Left)
                    {
                        zoneAlternatives.Add(sortedAlternatives[i]);
                        right = Math.Max(right, sortedAlternatives[i].Line.Right);
                    }
                    else
                    {
                        // The group is merged before it is cleared, because the same list object
                        // is reused for the next zone.
                        result.Add(docProcess.MergeAlternatives(zoneAlternatives, new List<string>()));
                        zoneAlternatives.Clear();
                        zoneAlternatives.Add(sortedAlternatives[i]);
                        right = sortedAlternatives[i].Line.Right;
                    }
                }
                // The last group is flushed here, since the loop only flushes when a new zone
                // begins.
                if (zoneAlternatives.Any())
                {
                    result.Add(docProcess.MergeAlternatives(zoneAlternatives, new List<string>()));
                }
            }
            return result;
        }

        /// <summary>
        /// Reloads the exclusions list and removes every alternative in which any entry's KeySearch
        /// regex matches anywhere in the value, ignoring case. The loop runs backwards so that
        /// removals stay safe.
        /// </summary>
        private void ProcessExcludedValues(List<IAlternative> alts)
        {
            if (ExclusionsDictionary != null)
            {
                ExclusionsDictionary.LoadDataList();
                for (int j = alts.Count - 1; j >= 0; j--)
                {
                    foreach (var item in ExclusionsDictionary.DictionaryDataList)
                    {
                        var match = Regex.Match(alts[j].Value, item.KeySearch, RegexOptions.IgnoreCase);
                        if (match != null && match.Success)
                        {
                            alts.Remove(alts[j]);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Like the exclusions, but each key is wrapped in word boundaries and a match only lowers
        /// Confidence to 40. For example, the key "Doe" marks "Anna Doe" but not "Doekes".
        /// </summary>
        private void ProcessLowConfValues(List<IAlternative> alts)
        {
            if (LowConfDictionary != null)
            {
                LowConfDictionary.LoadDataList();
                for (int j = alts.Count - 1; j >= 0; j--)
                {
                    foreach (var item in LowConfDictionary.DictionaryDataList)
                    {
                        var match = Regex.Match(alts[j].Value, @"\b" + item.KeySearch + @"\b", RegexOptions.IgnoreCase);
                        if (match != null && match.Success)
                        {
                            alts[j].Confidence = 40;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds four child elements after the base settings. The element names must match the ones
        /// LoadFromXml reads.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement itemNode = base.SaveToXml(xml);

            XmlElement newElement = xml.CreateElement("ModelFolder");
            newElement.InnerText = ModelFolder;
            itemNode.AppendChild(newElement);

            newElement = xml.CreateElement("ExclusionsDictionaryId");
            newElement.InnerText = ExclusionsDictionaryId.ToString();
            itemNode.AppendChild(newElement);

            newElement = xml.CreateElement("LowConfDictionaryId");
            newElement.InnerText = LowConfDictionaryId.ToString();
            itemNode.AppendChild(newElement);

            newElement = xml.CreateElement("IsEnhanceModelResult");
            newElement.InnerText = IsEnhanceModelResult.ToString();
            itemNode.AppendChild(newElement);

            return itemNode;
        }

        /// <summary>
        /// The Guid properties are assigned through their setters, so a stored default id leaves
        /// the current id unchanged.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            ModelFolder = CECommon.SettingsLoader.LoadString(xnMain, "ModelFolder", optional);
            IsEnhanceModelResult = CECommon.SettingsLoader.LoadBoolean(xnMain, "IsEnhanceModelResult", optional);
            ExclusionsDictionaryId = CECommon.SettingsLoader.LoadGuid(xnMain, "ExclusionsDictionaryId", optional);
            LowConfDictionaryId = CECommon.SettingsLoader.LoadGuid(xnMain, "LowConfDictionaryId", optional);


            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var result = base.Validate();
            // The model folder must exist on disk at the time of validation, not only be set.
            if (string.IsNullOrWhiteSpace(ModelFolder) || !Directory.Exists(ModelFolder))
            {
                result.Add(new ValidateResult("Model path not set or cannot be found"));
            }
            // Validation requires LocatorOcrType to be OcrAll. Any other value is reported.
            if (LocatorOcrType != LocatorOcrTypes.OcrAll)
            {
                result.Add(new ValidateResult("No ocr profile selected"));
            }
            return result;
        }

        /// <summary>
        /// The exclusions dictionary is appended first and the low-confidence one second, null when
        /// unset. UpdateFromStored reads them back by position.
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();
            StoredDatabases.Add(ExclusionsDictionary);
            StoredDatabases.Add(LowConfDictionary);
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            StoredDatabases.Clear();
        }

        /// <summary>
        /// The two New modes add the stored dictionaries to the global collection and relink the
        /// ids. Overwrite replaces each existing global entry and leaves the ids as they are.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.NewName:
                    if (StoredDatabases.Any())
                    {
                        if (StoredDatabases[0] != null)
                        {
                            // The second argument differs between paste modes: false here, true
                            // for NewNumberedName. In both cases the stored dictionary's Id is
                            // linked afterwards.
                            DatabasesCollection.AddItemGlobal(StoredDatabases[0], false);
                            ExclusionsDictionaryId = StoredDatabases[0].Id;
                        }
                        if (StoredDatabases[1] != null)
                        {
                            DatabasesCollection.AddItemGlobal(StoredDatabases[1], false);
                            LowConfDictionaryId = StoredDatabases[1].Id;
                        }
                    }
                    break;
                case RulePasteLogic.NewNumberedName:
                    if (StoredDatabases.Any())
                    {
                        if (StoredDatabases[0] != null)
                        {
                            DatabasesCollection.AddItemGlobal(StoredDatabases[0], true);
                            ExclusionsDictionaryId = StoredDatabases[0].Id;
                        }
                        if (StoredDatabases[1] != null)
                        {
                            DatabasesCollection.AddItemGlobal(StoredDatabases[1], true);
                            LowConfDictionaryId = StoredDatabases[1].Id;
                        }
                    }
                    break;
                case RulePasteLogic.Overwrite:
                    foreach (var db in StoredDatabases)
                    {
                        if (db != null)
                        {
                            DatabasesCollection.ReplaceItemGlobal(db);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// True when either dictionary slot holds the id.
        /// </summary>
        public override bool HasDatabaseId(Guid id)
        {
            if (ExclusionsDictionaryId == id)
            {
                return true;
            }
            if (LowConfDictionaryId == id)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both slots are checked, so one shared id is replaced in both. A default newId is ignored
        /// by the setters.
        /// </summary>
        public override void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            if (ExclusionsDictionaryId == oldId)
            {
                ExclusionsDictionaryId = newId;
            }
            if (LowConfDictionaryId == oldId)
            {
                LowConfDictionaryId = newId;
            }
        }
    }
}
