/*
 * Finds person names in OCR text with a spaCy named-entity model and turns them into located
 * alternatives. Execute OCRs each medium that lacks a result for the configured profile. It then
 * cleans each long text block, sends it to the pipeline loaded from ModelFolder, and maps PERSON
 * entity offsets back onto OCR words. When IsEnhanceModelResult is set, the helpers filter the
 * candidates, lower confidence to 40 on context or dictionary hits, add mail matches, search again
 * for name variants through throwaway FormatLocator instances, merge touching results and drop
 * excluded values. Both dictionaries are held as Guids and resolved on every access.
 */
using CECommon;
using CECommon.Settings;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Xml;
using CECommon.Interfaces;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Person-name locator built on FormatLocator. It reuses the base pattern search, page Region
    /// and OCR settings for its follow-up searches and adds a model folder, an enhancement switch
    /// and two dictionary references that are saved as Guids.
    /// </summary>
    [Serializable]
    public class PersonLocator : FormatLocator
    {
        /// <summary>
        /// When any handler is attached, both dictionary getters resolve their Guid through it
        /// instead of DatabasesCollection. The event is static, so one subscription affects every
        /// PersonLocator; with several handlers, the delegate call returns the last handler's
        /// result.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;

        /// <summary>
        /// Reports the Person type so callers can tell this locator apart from other FormatLocator
        /// kinds.
        /// </summary>
        public override LocatorTypes LocatorType
        {
            get { return LocatorTypes.Person; }
        }

        public PersonLocator() : base()
        {

        }

        /// <summary>
        /// Folder handed to Spacy.For when the pipeline is built in Execute; Validate reports an
        /// error unless it names an existing directory.
        /// </summary>
        public string ModelFolder { get; set; }

        /// <summary>
        /// Turns on everything after the model run in Execute. It also makes
        /// AddAlternativesFromSpacyResult drop most words ending in a dot, and every Append/Check
        /// helper tests it again before doing any work.
        /// </summary>
        public bool IsEnhanceModelResult { get; set; }

        private Guid exclusionsDictionaryId;
        /// <summary>
        /// Guid.Empty is ignored by the setter, so assigning it keeps the previous id. Only the
        /// ExclusionsDictionary setter with null resets the id to empty.
        /// </summary>
        public Guid ExclusionsDictionaryId
        {
            get { return exclusionsDictionaryId; }
            set
            {
                if (value != default(Guid))
                {
                    this.exclusionsDictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Resolved anew on every read and never cached. It returns null when no id is set or when
        /// the stored item is not a Dictionary.
        /// </summary>
        public Dictionary ExclusionsDictionary
        {

            get
            {
                if (exclusionsDictionaryId.Equals(default(Guid))) { return null; }
                if (GetDatabaseSettings != null)
                {
                    return GetDatabaseSettings(exclusionsDictionaryId) as Dictionary;
                }
                return DatabasesCollection.GetItem(exclusionsDictionaryId) as Dictionary;
            }
            // Only the id is kept, so the object assigned here is not necessarily the one a later
            // read returns.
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

        private Guid lowConfDictionaryId;
        /// <summary>
        /// Same rule as ExclusionsDictionaryId: an empty Guid never overwrites a set id.
        /// </summary>
        public Guid LowConfDictionaryId
        {
            get { return lowConfDictionaryId; }
            set
            {
                if (value != default(Guid))
                {
                    this.lowConfDictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Resolved on every read like ExclusionsDictionary, through the static event first and
        /// DatabasesCollection otherwise; null when no id is set or the item is not a Dictionary.
        /// </summary>
        public Dictionary LowConfDictionary
        {

            get
            {
                if (lowConfDictionaryId.Equals(default(Guid))) { return null; }
                if (GetDatabaseSettings != null)
                {
                    return GetDatabaseSettings(lowConfDictionaryId) as Dictionary;
                }
                return DatabasesCollection.GetItem(lowConfDictionaryId) as Dictionary;
            }
            // Assigning null clears the reference; any other value stores just its Id.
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

        /// <summary>
        /// Runs the model over every document whose file name matches fileCriteria and, if
        /// enhancement is on, post-processes the candidates. The final list is also kept in
        /// StoredAlternatives. With LocatorOcrType OcrExisting, no document is processed by the
        /// model, so the list starts empty.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct,
            bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null,
            bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage($"Executing Persons locator: {this.Name}", processId, ProgressTypes.Info));

            List<IAlternative> alternatives = new List<IAlternative>();
            // Both page ranges are captured before any change so the finally block can put them
            // back. The OCR range defaults to "1-N" when OcrSettings is not
            // BaseRecognitionSettings or has no Region.
            string pageSearchProfile = this.Region.SearchablePages;
            string pageSearchOcr = (this.OcrSettings as CEActRecognition.Settings.BaseRecognitionSettings)?.Region?.SearchablePages ?? "1-N";
            // Widens both the locator's and the OCR profile's page range to all pages for this run
            // only.
            if (ignorePageRestrictions)
            {
                this.Region.SearchablePages = "1-N";
                (this.OcrSettings as CEActRecognition.Settings.BaseRecognitionSettings)?.Region?.SearchablePages = "1-N";
            }
            try
            {
            if (docs != null)
            {
                // Matched case-insensitively against OriginalFileName; the default ".*" accepts
                // every file.
                Regex fileRegex = new Regex(fileCriteria, RegexOptions.IgnoreCase);
                foreach (WorkflowDocument doc in docs)
                {
                    // A document with a blank OriginalFileName is never filtered out by
                    // fileCriteria.
                    if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && !fileRegex.IsMatch(doc.OriginalFileName))
                        continue;

                    ct.ThrowIfCancellationRequested();
                    // Documents stored with the ".none" extension are skipped.
                    if (doc != null && Path.GetExtension(doc.StoredFullName) != ".none")
                    {
                        bool handled = false;

                        if (this.LocatorOcrType != LocatorOcrTypes.OcrExisting && handled == false )
                        {
                            // Only the first medium is checked. If it already has a result for
                            // this profile, no medium is recognized again, even one that lacks a
                            // result.
                            if (!doc.Media[0].OcrResults.Any(p => p.ProfileId.Equals(this.OcrSettingsId)))
                            {
                                // Perform OCR for each medium within the doc 
                                foreach (Medium medium in doc.Media)
                                {
                                    // Recognition runs on the document's stored file, and its
                                    // results are attached to the medium that lacked them.
                                    // Distinct then drops results that compare equal.
                                    if (medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(this.OcrSettingsId)) == null)
                                    {
                                        CEActRecognition.Recognizer recognizer = new CEActRecognition.Recognizer(progress, processId, ct);
                                        List<OcrResult> ocrResults = recognizer.PerformOcr(doc.StoredFullName, this.OcrSettings as CEActRecognition.Settings.OcrSettings, null, docProcess, doc, true);
                                        medium.OcrResults.AddRange(ocrResults);
                                        medium.OcrResults = medium.OcrResults.Distinct().ToList();
                                    }
                                }

                            }

                            // Loads the spaCy runtime the first time only; later calls find the
                            // global flag set.
                            InitializeSpacy();
                            try
                            {
                                // Signs that close a phrase; when one stands alone, it is glued to
                                // the previous word.
                                var cleanupStart = new char[] { '?', '!', '.', '>', ')', ',', ':', ';', '}', ']', '%', '”', '’' };
                                // Signs that open a phrase; when one stands alone, it is glued to
                                // the next word.
                                var cleanupEnd = new char[] { '(', '<', '#', '{', '[', '“', '‘' };
                                // A pipeline is built from ModelFolder once per document and
                                // shared by all its media and blocks.
                                var pipeline = Spacy.For(ModelFolder);

                                foreach (Medium medium in doc.Media)
                                {

                                    // After the OCR step, a result for this profile is expected on
                                    // every medium; its pages and blocks supply both the text and
                                    // the word boxes.
                                    OcrResult ocrResult = medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(this.OcrSettingsId));

                                    foreach (OcrPage page in ocrResult.Pages)
                                    {
                                        foreach (OcrBlock block in page.Blocks)
                                        {
                                            // Blocks shorter than 100 characters never reach the
                                            // model. Names in them can only be found by the
                                            // pattern searches of the enhancement step.
                                            if (block.Text.Length < 100)
                                            {
                                                continue;
                                            }

                                            // Adaptions to image text
                                            // removes all " signs from the string, but stores position of the signs to check for spacy result and adjust the string position
                                            List<(int, int)> removedCharacterPositions = new List<(int, int)>();
                                            // removedCharacterPositions holds (position, length)
                                            // pairs that AdjustSpacyResult later adds back,
                                            // turning offsets in the cleaned string into offsets
                                            // in block.Text.
                                            string blockText = block.Text;
                                            // Example: a first line of three short words "Heinz
                                            // Mustermann Notaris" ending without punctuation
                                            // returns 6+11+8 = 25. Those characters are cut and
                                            // recorded as a removal of 25 at 0.
                                            var headerLength = CheckIfBlockHasHeader(block);
                                            if (headerLength > 0)
                                            {
                                                blockText = blockText.Substring(headerLength, blockText.Length - headerLength);
                                                removedCharacterPositions.Add((0, headerLength));
                                            }
                                            // Split() with no arguments splits on any whitespace,
                                            // so runs of blanks give empty entries, which the loop
                                            // skips without moving the position.
                                            var words = blockText.Split();
                                            List<string> cleanedWords = new List<string>();
                                            // Offset in the joined cleaned string where the next
                                            // kept word starts. Each kept word adds its length
                                            // plus the single joining space.
                                            int currentTextPosition = 0;
                                            // Tracks standalone quote signs. On an even count the
                                            // quote opens and is glued to the next word; on an odd
                                            // count it closes and is glued to the previous word.
                                            bool isEvenAppearance = true;
                                            for (int i = 0; i < words.Length; i++)
                                            {
                                                if (words[i].Length == 0)
                                                {
                                                    continue;
                                                }

                                                // Only tokens made of one sign that is neither
                                                // letter nor digit are reshaped; any other token is
                                                // kept as it is.
                                                if (words[i].Length == 1 && !Char.IsLetterOrDigit(words[i][0]))
                                                {
                                                    // Closing punctuation that stands alone is glued to
                                                    // the previous kept word, so "Mustermann ," becomes
                                                    // "Mustermann,". A sign with no kept word before it,
                                                    // as after blanks at the start, stays a word of its
                                                    // own.
                                                    if (cleanupStart.Contains(words[i][0]) && cleanedWords.Count > 0)
                                                    {
                                                        string lastString = cleanedWords.Last();
                                                        cleanedWords.RemoveAt(cleanedWords.Count - 1);
                                                        cleanedWords.Add(lastString + words[i]);
                                                        removedCharacterPositions.Add((currentTextPosition, 1));
                                                        currentTextPosition += words[i].Length;
                                                        continue;
                                                    }

                                                    // double signs counter uneven search to use full sentece -> "Herr Heinz Mustermann" => Herr "Heinz Mustermann"
                                                    if ((words[i][0] == '"' || words[i][0] == '\'') && isEvenAppearance == false && i > 0)
                                                    {
                                                        string lastString = cleanedWords.Last();
                                                        cleanedWords.RemoveAt(cleanedWords.Count - 1);
                                                        cleanedWords.Add(lastString + words[i]);
                                                        removedCharacterPositions.Add((currentTextPosition, 1));
                                                        currentTextPosition += words[i].Length;
                                                        isEvenAppearance = !isEvenAppearance;
                                                        continue;
                                                    }
                                                    // The sign is prefixed to the next token, and the
                                                    // position is not advanced because that token is
                                                    // counted when it is kept. Example: "( Heinz"
                                                    // becomes "(Heinz".
                                                    if (cleanupEnd.Contains(words[i][0]) && i < words.Length - 1)
                                                    {
                                                        words[i + 1] = words[i][0] + words[i + 1];
                                                        removedCharacterPositions.Add((currentTextPosition + 1, 1));
                                                        continue;
                                                    }

                                                    // double signs counter even search to search as quote
                                                    else if ((words[i][0] == '"' || words[i][0] == '\'') && isEvenAppearance == true && i < words.Length - 1)
                                                    {
                                                        words[i + 1] = words[i][0] + words[i + 1];
                                                        removedCharacterPositions.Add((currentTextPosition + 1, 1));
                                                        isEvenAppearance = !isEvenAppearance;
                                                        continue;
                                                    }

                                                    // Joining signs merge the previous word, the sign
                                                    // and the next word into one token, as "heinz @
                                                    // mustermann" becomes "heinz@mustermann". The next
                                                    // token is blanked so the empty check skips it, and
                                                    // both removed blanks are recorded.
                                                    if (new char[] { '@', '_', '/', '\\', '&' }.Contains(words[i][0]) == true && cleanedWords.Count > 0 && i<words.Length-1)
                                                    {
                                                        //and subtract the signs on both sidew
                                                        string lastString = cleanedWords.Last();
                                                        cleanedWords.RemoveAt(cleanedWords.Count - 1);
                                                        cleanedWords.Add(lastString + words[i] + words[i + 1]);
                                                        var addition = words[i + 1].Length;
                                                        words[i + 1] = "";
                                                        removedCharacterPositions.Add((currentTextPosition + 1, 1));
                                                        removedCharacterPositions.Add((currentTextPosition, 1));
                                                        currentTextPosition += words[i].Length + addition + 1;
                                                        continue;
                                                    }
                                                }
                                                // Ordinary words, and lone signs matched by no rule
                                                // above, are kept as separate words.
                                                cleanedWords.Add(words[i]);
                                                currentTextPosition += words[i].Length + 1;
                                            }

                                            // Words are joined with single spaces. Each
                                            // typographic quote is replaced by exactly one
                                            // straight quote, so the replacements do not shift any
                                            // offset.
                                            string transferString = string.Join(" ", cleanedWords);
                                            transferString = transferString.Replace("”", "\"").Replace("“", "\"").Replace("‘", "'").Replace("’", "'");

                                            // end Adaptions from image text

                                            var pipelineResults = pipeline.ProcessText(transferString);

                                            // Entities are shifted in place; the returned list is
                                            // the same object, so the result is not reassigned.
                                            AdjustSpacyResult(removedCharacterPositions, pipelineResults);
                                            // Entities one character long after adjustment are
                                            // discarded before the label filter.
                                            pipelineResults.RemoveAll(e => e.End - e.Start == 1);
                                            // Only entities labelled PERSON, in any letter case,
                                            // become alternatives.
                                            foreach (var entity in pipelineResults.Where(e => e.Label.Equals("PERSON", StringComparison.OrdinalIgnoreCase)))
                                            {
                                                AddAlternativesFromSpacyResult(entity, page.PageIndex, block, alternatives);
                                            }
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
            finally
            {
            // Restores the page ranges changed above, also when the run is cancelled or fails.
            // Later locators that reuse this Region depend on the original range.
            this.Region.SearchablePages = pageSearchProfile;
            // The OCR range is written back only when the profile still has a Region to hold it.
            if ((this.OcrSettings as CEActRecognition.Settings.BaseRecognitionSettings)?.Region != null)
            {
                (this.OcrSettings as CEActRecognition.Settings.BaseRecognitionSettings).Region.SearchablePages = pageSearchOcr;
            }
            }

            // Enhancement reshapes the candidates in a fixed order. It filters them first, then
            // lowers confidence, adds mail-based names, searches for name variants, merges and
            // finally applies the dictionaries.
            if (IsEnhanceModelResult)
            {
                // Walks backwards so a removal does not shift entries not yet visited.
                for (int i = alternatives.Count - 1; i >= 0; i--)
                {
                    // if alternative starts with E and the second word with an upper letter with more than 2 letters, the E is not useful
                    // Eining, Epke, Egbert, Emil etc
                    if (alternatives[i].Line.Words.Count >= 2 && alternatives[i].Line.Words[0].Text.Equals("E") && !alternatives[i].Line.Words[1].Text.StartsWith("."))
                    {
                        alternatives[i].Line.Words.RemoveAt(0);
                        alternatives[i].Value = alternatives[i].Line.Text;
                    }
                    // remove the ones without a single letter or less than two letters
                    // Persoonsnummer, DIA_, M
                    string lettersOnly = new string(alternatives[i].Value.Where(char.IsLetter).ToArray());
                    if (lettersOnly.Length < 2 || lettersOnly.Length < alternatives[i].Value.Replace(" ", "").Length - 2)
                    {
                        alternatives.Remove(alternatives[i]);
                        continue;
                    }

                }

                // These three steps only set Confidence to 40, so the variant search below, which
                // takes only values above 50, never starts from a candidate they marked.
                CheckLowConfidencePrefixes(docs, alternatives, processId, docProcess, ct);  

                // Runs once here, so values listed in the low-confidence dictionary are also kept
                // out of the variant search, and once more after merging.
                ProcessLowConfValues(alternatives);

                AppendNameInitials(docs, alternatives, processId, docProcess, ct);

                AppendPersonEmails(docs, alternatives, processId, docProcess, ct); 

                AppendEmailHeaderLists(docs, alternatives, processId, docProcess, ct);

                // The progress object has no handler, so messages from these inner searches are
                // dropped. One locator is reused, with its first pattern rewritten for each
                // candidate.
                var searchProgress = new Progress<ProgressMessage>();
                var locator = new FormatLocator()
                {
                    LocatorOcrType = LocatorOcrType,
                    OcrSettingsId = OcrSettingsId,
                    Region = Region
                };
                List<IAlternative> justAlts = new List<IAlternative>();
                    // Each candidate above confidence 50 yields one combined pattern. Its first
                    // token is the first name and its second token the last name, both cut to
                    // letters, digits and the allowed signs.
                    foreach (var alternative in alternatives.Where(p => p.Confidence > 50))
                    {
                        List<string> searchPattern = new List<string>();
                        var alternativeValues = alternative.Value.Replace(".", "").Replace(",", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var alternativeValue in alternativeValues)
                        {
                            var splittedValue = alternativeValue.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            string firstName = "";
                            string lastName = "";
                            if (splittedValue.Length > 0)
                            {
                                firstName = RemoveAllNonLetters(splittedValue[0], true);
                            }
                            if (splittedValue.Length > 1)
                            {
                                lastName = RemoveAllNonLetters(splittedValue[1], true);
                            }
                            // A value whose first token holds no allowed characters falls back to
                            // using the second token alone.
                            if (firstName.Length == 0)
                            {
                                firstName = lastName;
                                lastName = "";
                            }
                            if (!string.IsNullOrEmpty(firstName))
                            {
                                searchPattern.Add(firstName);
                            }
                            if (!string.IsNullOrEmpty(lastName))
                            {
                                // Example for "Heinz Mustermann" (5+10 ≥ 5): "Heinz", "Heinz
                                // Mustermann", "Mustermann Heinz", "H Mustermann", "h mustermann
                                // @" and "heinzmustermann (?=@)" are added. Because both names
                                // have at least four letters, "Heinz" and "Mustermann" are also
                                // added on their own.
                                if (firstName.Length + lastName.Length >= 5)
                                {
                                    searchPattern.Add(firstName + " " + lastName);
                                    searchPattern.Add(lastName + " " + firstName);
                                    searchPattern.Add(firstName[0] + " " + lastName);
                                    searchPattern.Add(firstName[0].ToString().ToLower() + " " + lastName.ToLower() + " @");
                                    searchPattern.Add(firstName.ToLower() + lastName.ToLower() + " (?=@)");
                                }
                                if (firstName.Length >= 4)
                                {
                                    searchPattern.Add(firstName);
                                }
                                if (lastName.Length >= 4)
                                {
                                    searchPattern.Add(lastName);
                                }
                            }

                        }
                        if (searchPattern.Any())
                        {
                            // The pieces are joined as regex alternatives and searched
                            // case-sensitively as whole words, with commas and dots ignored in the
                            // text.
                            locator.Patterns[0].SearchPattern = string.Join("|", searchPattern);
                            locator.Patterns[0].IgnoreCase = false;
                            locator.Patterns[0].IgnoreChars = ",.";
                            locator.Patterns[0].IgnoreSpaces = false;
                            locator.Patterns[0].WholeWord = true;
                            locator.Patterns[0].IsFuzzySearch = false;
                            // Hits are gathered in justAlts and appended after the loop. Adding to
                            // alternatives while it is being enumerated would throw
                            // InvalidOperationException.
                            justAlts.AddRange(locator.Execute(null, docs, processId, searchProgress, ct, ignorePageRestrictions, fileCriteria, docProcess));
                        }
                    }
                alternatives.AddRange(justAlts);

                // Overlapping hits from the model and from the searches are combined here before
                // the dictionaries run on the merged values.
                alternatives = MergeZones(docProcess, alternatives);


                // Exclusions go first so the low-confidence pass only looks at the values that
                // remain.
                ProcessExcludedValues(alternatives);
                ProcessLowConfValues(alternatives);
            }
            // Kept on the instance as well as returned, so callers can read the last run's result
            // later.
            StoredAlternatives = alternatives;
            return alternatives;
        }
        /// <summary>
        /// Returns the character length of the first OCR line when it looks like a header,
        /// otherwise 0. The first line ends at the first word whose Top is greater than the first
        /// word's Top. It counts as a header when it has at most four words and its last word does
        /// not end in one of sepChars. Positions are counted as word length plus one separator,
        /// matching AddAlternativesFromSpacyResult.
        /// </summary>
        int CheckIfBlockHasHeader(OcrBlock block)
        {
            string sepChars = ",;.:!?)(}{\"\'[]§#@&_*%/+";
            if (block.Words.Count > 0)
            {
                double firstLineTop = block.Words[0].Top;
                int currentTextPosition = 0;
                for (int i = 0; i < block.Words.Count; i++)
                {
                    if (block.Words[i].Top > firstLineTop)
                    {
                        // Index 0 cannot reach this point because its Top equals firstLineTop, so
                        // i - 1 is always a valid word. A block on a single line returns 0.
                        if (i >= 5 || sepChars.Contains(block.Words[i - 1].Text[block.Words[i - 1].Text.Length - 1]))
                            break;

                        return currentTextPosition;
                    }
                    currentTextPosition += block.Words[i].Text.Length + 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Turns entity offsets in the cleaned string back into offsets in block.Text by applying
        /// every recorded removal. The entity objects themselves are changed.
        /// </summary>
        List<SmallEntity> AdjustSpacyResult(List<(int, int)> removedCharacterPositions, List<SmallEntity> currentSpacyResult)
        {
            foreach (var entity in currentSpacyResult)
            {
                // The conditions below test the entity's original Start and End from the model,
                // while the shifts add up in newStart and newEnd. Example: a removal (10,1) with
                // an entity at 10–25 gives 12–26.
                int newStart = entity.Start;
                int newEnd = entity.End;
                foreach (var charPosition in removedCharacterPositions)
                {
                    // Example: with removals [(0,11)], an entity at 5–20 in the cleaned text maps
                    // to 16–31 in the block text.
                    // The header removed at 0 lies before every entity, one starting at 0 included.
                    if (entity.Start > charPosition.Item1 || charPosition.Item1 == 0)
                    {
                        newStart = newStart + charPosition.Item2;
                        newEnd = newEnd + charPosition.Item2;
                    }
                    else if (entity.Start == charPosition.Item1)
                    {
                        // there are two cases, where the sign has been removed on the start - the missing sign is before the result, add one: "Herr" Heinz Mustermann
                        newStart = newStart + 2;
                        newEnd = newEnd + 1;
                    }
                    else if (entity.Start < charPosition.Item1 && entity.End > charPosition.Item1)
                    {
                        // there are two cases, where the sign has been removed on the end - the missing sign is after the result, add one as the end signs was removed: "Herr Heinz Mustermann"
                        newEnd = newEnd + 1;
                    }
                    else if (entity.End == charPosition.Item1)
                    {
                        // the case where the end is followed by a value in brackets, the sign after is counted twice - before and after
                        newEnd = newEnd - 2;
                    }

                }
                entity.Start = newStart;
                entity.End = newEnd;
            }
            return currentSpacyResult;
        }

        /// <summary>
        /// Blocks the calling thread until Spacy.Initialize completes. If it throws, the exception
        /// comes out of Wait wrapped in an AggregateException, and the flag stays unset so a later
        /// call tries again.
        /// </summary>
        private static void InitializeSpacy()
        {
            void checkForSpacy() {
                if (!Global.IsSpacyInitialized)
                {
                    Task.Run(async () => await Spacy.Initialize()).Wait();
                    Global.IsSpacyInitialized = true;
                }
            }
            checkForSpacy();
        }

        /// <summary>
        /// Rebuilds a name from OCR words by walking the block's words with the same
        /// length-plus-one position count used for the entity offsets. A word is taken when its
        /// span lies within Start-1 to End+1. One entity can give several alternatives, and one is
        /// added even when no word was taken, with a line that has no words.
        /// </summary>
        private void AddAlternativesFromSpacyResult(SmallEntity entity, int pageIndex, OcrBlock block, List<IAlternative> alternatives)
        {
            var alternative = new Alternative()
            {
                PageIndex = pageIndex
            };

            var line = new OcrLine()
            {
                PageIndex = pageIndex
            };

            int textPosition = 0;
            double lastRight = 0;
            foreach (var word in block.Words)
            {
                // have to add/remove a character to be on the sure safe end / there are values where a tab is between the words and " " does not match
                if (textPosition >= entity.Start - 1 && textPosition + word.Text.Length <= entity.End + 1)
                {
                    // lastRight starts at 0, so the first word taken does not split. A later word
                    // that begins left of the previous word's right edge closes the current
                    // alternative and starts a new one on a fresh line.
                    if (word.Left < lastRight)
                    {
                        // the word is left of the previous one, so the name continues on another line
                        alternative.line = line;
                        alternative.Value = line.Text;
                        alternatives.Add(alternative);

                        alternative = new Alternative()
                        {
                            PageIndex = pageIndex
                        };

                        line = new OcrLine()
                        {
                            PageIndex = pageIndex
                        };
                    }
                    // With enhancement on, a word ending in a dot is kept only as a two-character
                    // initial like "H." or a four-character pair like "H.M.". "Dr." and "Heinz."
                    // are dropped, and words without a final dot are always kept.
                    if (!IsEnhanceModelResult || (word.Text.Length == 2 && word.Text.EndsWith('.')) || !word.Text.EndsWith('.') || (word.Text.Length == 4 && word.Text.EndsWith('.') && word.Text[1] == '.'))
                    {
                        line.Words.Add(word);
                        lastRight = word.Right;
                    }
                }
                textPosition += word.Text.Length + 1;
                // check the position after 20 words after the spacy end
                if (textPosition >= entity.End + 20)
                {
                    break;
                }
            }

            alternative.line = line;
            alternative.Value = line.Text;
            alternatives.Add(alternative);
        }

        /// <summary>
        /// Lowers confidence to 40 when a candidate appears in the documents right after one of the
        /// listed short words. The search covers all pages and all files. Example: the value
        /// "Mustermann" becomes the pattern "(de|een|het|in|tijdens) Mustermann", which is run
        /// case-sensitively as whole words.
        /// </summary>
        private void CheckLowConfidencePrefixes(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            {
                string[] lowConfPrevValues = new string[] { "de", "een", "het", "in", "tijdens" };
                var progress = new Progress<ProgressMessage>();
                var locator = new FormatLocator()
                {
                    LocatorOcrType = LocatorOcrType,
                    OcrSettingsId = OcrSettingsId,
                    Region = Region
                };
                locator.Patterns[0].IgnoreCase = false;
                locator.Patterns[0].IgnoreSpaces = false;
                locator.Patterns[0].WholeWord = true;
                locator.Patterns[0].IsFuzzySearch = false;
                foreach (IAlternative alt in alts)
                {
                    // Each candidate costs one full search over all documents.
                    locator.Patterns[0].SearchPattern = "(" + string.Join("|", lowConfPrevValues) + ") " + RemoveAllNonLetters(alt.Value);
                    var containsPrefix = locator.Execute(null, docs, processId, progress, ct, true, ".*", docProcess);
                    if (containsPrefix.Any())
                    {
                        alt.Confidence = 40;
                    }
                }
            }
        }
        /// <summary>
        /// Keeps letters, the signs "-_,. ", and digits only when allowDigits is true; null or
        /// empty input gives an empty string. Because &amp;&amp; binds tighter than ||, allowDigits
        /// only guards the digit test. Example: "O'Brien3" gives "OBrien", or "OBrien3" with digits
        /// allowed.
        /// </summary>
        string RemoveAllNonLetters(string value, bool allowDigits = false)
        {
            string ret = "";
            if (!string.IsNullOrEmpty(value) && value.Length > 0)
            {
                string allowedSigns = "-_,. ";
                for (int i = 0; i < value.Length; i++)
                {
                    if (char.IsLetter(value[i]) || allowedSigns.Contains(value[i]) || allowDigits && char.IsDigit(value[i]))
                    {
                        ret = ret + value[i];
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Despite its name, this only lowers confidence to 40 for candidates that occur in the
        /// text right behind one or two capital initials. The candidate value is regex-escaped, and
        /// IgnoreSpaces is set, for example "H." or "H.M." followed by the value.
        /// </summary>
        private void AppendNameInitials(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            {
                var progress = new Progress<ProgressMessage>();
                var locator = new FormatLocator()
                {
                    LocatorOcrType = LocatorOcrType,
                    OcrSettingsId = OcrSettingsId,
                    Region = Region
                };
                locator.Patterns[0].IgnoreCase = false;
                locator.Patterns[0].IsFixedText = false;
                locator.Patterns[0].IgnoreSpaces = true;
                locator.Patterns[0].WholeWord = true;
                locator.Patterns[0].IsFuzzySearch = false;
                foreach (IAlternative alt in alts)
                {
                    locator.Patterns[0].SearchPattern = @"[A-Z][.][A-Z]?[.]?" + Regex.Escape(alt.Value);
                    var containsInitial = locator.Execute(null, docs, processId, progress, ct, true, ".*", docProcess);
                    if (containsInitial.Any())
                    {
                        alt.Confidence = 40;
                    }
                }
            }
        }
        /// <summary>
        /// Adds a candidate for each lowercase address local part made of an initial, a dot and a
        /// name. The lookahead requires "@" and a domain with a dot and a suffix of two or more
        /// letters to follow, but keeps them out of the match, so only the part before "@" becomes
        /// the value.
        /// </summary>
        private void AppendPersonEmails(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            {
                var progress = new Progress<ProgressMessage>();
                var locator = new FormatLocator()
                {
                    LocatorOcrType = LocatorOcrType,
                    OcrSettingsId = OcrSettingsId,
                    Region = Region
                };
                locator.Patterns[0].IgnoreCase = false;
                locator.Patterns[0].IsFixedText = false;
                locator.Patterns[0].IgnoreSpaces = true;
                locator.Patterns[0].WholeWord = true;
                locator.Patterns[0].IsFuzzySearch = false;
                locator.Patterns[0].SearchPattern = @"[a-z][.][a-z]+(?=@[a-z0-9.-]+\.[a-z]{2,})";
                alts.AddRange(locator.Execute(null, docs, processId, progress, ct, true, ".*", docProcess));
            }
        }

        /// <summary>
        /// Collects name lists from mail headers and searches the documents for each name as fixed
        /// text, adding the hits. Two anchored passes read the header text: first whole lines tied
        /// to a sender or recipient label in the W position or to a subject label in the S
        /// position, then only the text after the label.
        /// </summary>
        private void AppendEmailHeaderLists(List<WorkflowDocument> docs, List<IAlternative> alts, int processId, IDocumentProcess docProcess, CancellationToken ct)
        {
            if (IsEnhanceModelResult)
            {
                List<string> values = new List<string>();
                var progress = new Progress<ProgressMessage>();
                var locator = new FormatLocator()
                {
                    LocatorOcrType = LocatorOcrType,
                    OcrSettingsId = OcrSettingsId,
                    Region = Region
                };
                locator.Patterns[0].IgnoreCase = false;
                locator.Patterns[0].IsFixedText = false;
                locator.Patterns[0].IgnoreSpaces = false;
                locator.Patterns[0].WholeWord = false;
                locator.Patterns[0].IsFuzzySearch = false;
                locator.AnchorIgnoreChars = "";
                // find the whole anchor part
                locator.Patterns[0].SearchPattern = ".*";
                locator.Anchors.Add(new LocatorAnchor() { Enabled = true, SearchPattern = "Van:|From:|Aan:|To:", AnchorDistanceX = 100, AnchorDistanceY = 0, AnchorPositions = new List<AnchorPositions> { AnchorPositions.W } });
                locator.Anchors.Add(new LocatorAnchor() { Enabled = true, AnchorDistanceLogic = AnchorDistanceLogic.Or, SearchPattern = "Onderwerp:|Subject:", AnchorDistanceX = 100, AnchorDistanceY = 10, AnchorPositions = new List<AnchorPositions> { AnchorPositions.S } });
                values.AddRange(locator.Execute(null, docs, processId, progress, ct, true, ".*", docProcess).Select(p => p.Value));

                // find only the head
                locator.Patterns[0].SearchPattern = "(?<=Van:|From:|Aan:|To:).*";
                // The second pass also accepts the subject label in the N position; the anchor
                // object is changed in place, so this stays for the rest of the call.
                locator.Anchors[1].AnchorPositions.Add(AnchorPositions.N);
                values.AddRange(locator.Execute(null, docs, processId, progress, ct, true, ".*", docProcess).Select(p => p.Value));

                List<string> personList = new List<string>();
                foreach (var value in values)
                {
                    // Closing angle brackets and semicolons separate entries, and quotes are
                    // dropped. Any part containing "@" is skipped whole, so only entries written
                    // without an address are used.
                    foreach (var name in value.Replace("> ,", ">").Replace("\"", "").Split(new string[] { ">", ";" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // only name addresses (no email)
                        if (!name.Contains("@"))
                        {
                            string cleanName = name.Trim();
                            if (cleanName.Length >= 3)
                            {
                                string[] surNamePerson = cleanName.Split(',');
                                // Only entries with exactly one comma are used. "Mustermann,
                                // Heinz" adds the swapped form, part after the comma then part
                                // before it joined by a space, and the original form. Entries with
                                // no comma or several commas add nothing.
                                switch (surNamePerson.Length)
                                {
                                    case 1:
                                        // no comma (surename, family name) available
                                        break;
                                    case 2:
                                        personList.Add(surNamePerson[1] + " " + surNamePerson[0]);
                                        personList.Add(cleanName);
                                        break;
                                }
                            }
                        }
                    }
                }
                foreach (var person in personList)
                {
                    // The header anchors are removed so each name is searched in the whole text,
                    // case-sensitively and as fixed text.
                    locator.Anchors.Clear();
                    locator.Patterns[0].SearchPattern = person;
                    locator.Patterns[0].IsFixedText = true;
                    locator.Patterns[0].IgnoreSpaces = false;
                    locator.Patterns[0].IgnoreCase = false;
                    alts.AddRange(locator.Execute(null, docs, processId, progress, ct, true, ".*", docProcess));
                }
            }
        }

        /// <summary>
        /// Groups alternatives that sit on the same medium, page and exact Top value and that touch
        /// or overlap from left to right. Each group is passed to docProcess.MergeAlternatives,
        /// single alternatives included, and empty input gives an empty list. Example: Left
        /// 10–Right 80 and Left 70–Right 150 on one Top merge, and the group reaches 150; a next
        /// Left of 200 starts a new group.
        /// </summary>
        private List<IAlternative> MergeZones(IDocumentProcess docProcess, List<IAlternative> alts)
        {
            var mergedAlternatives = new List<IAlternative>();
            List<IAlternative> allAlts = alts.OrderBy(p => p.MediaIndex).ThenBy(p => p.PageIndex)
                .ThenBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();

            if (allAlts.Any())
            {

                List<IAlternative> zoneAlternatives = new List<IAlternative>();

                zoneAlternatives.Add(allAlts[0]);
                double currentRight = allAlts[0].Line.Right;
                for (int i = 1; i < allAlts.Count; i++)
                {
                    IAlternative currentAlternative = zoneAlternatives.Last();
                    // Each alternative is compared with the last one added to the group, but
                    // against the group's running right edge, so a chain of overlapping pieces
                    // ends up in one group.
                    if (currentAlternative.MediaIndex == allAlts[i].MediaIndex &&
                        currentAlternative.PageIndex == allAlts[i].PageIndex &&
                        currentAlternative.Line.Top == allAlts[i].Line.Top &&
                        currentRight >= allAlts[i].Line.Left)
                    {
                        zoneAlternatives.Add(allAlts[i]);
                        currentRight = Math.Max(currentRight, allAlts[i].Line.Right);
                    }
                    else
                    {
                        mergedAlternatives.Add(docProcess.MergeAlternatives(zoneAlternatives, new List<string>()));
                        zoneAlternatives.Clear();
                        zoneAlternatives.Add(allAlts[i]);
                        currentRight = allAlts[i].Line.Right;
                    }
                }
                if (zoneAlternatives.Any())
                {
                    mergedAlternatives.Add(docProcess.MergeAlternatives(zoneAlternatives, new List<string>()));
                }
            }
            return mergedAlternatives;
        }

        /// <summary>
        /// Removes every alternative whose value matches any dictionary KeySearch used as a
        /// case-insensitive regex anywhere in the value. The first hit removes the item and stops
        /// the inner loop.
        /// </summary>
        private void ProcessExcludedValues(List<IAlternative> alts)
        {
            if (this.ExclusionsDictionary != null)
            {
                this.ExclusionsDictionary.LoadDataList();
                for (int i = alts.Count - 1; i >= 0; i--)
                {
                    // if any of the exclusion list is found in the value, remove the item
                    foreach (DictionaryData data in ExclusionsDictionary.DictionaryDataList)
                    {
                        Match match = Regex.Match(alts[i].Value, data.KeySearch, RegexOptions.IgnoreCase);
                        if (match != null && match.Success)
                        {
                            alts.Remove(alts[i]);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets confidence to 40 when any KeySearch matches as a whole word, since the key is
        /// wrapped in \b boundaries. Example: a key "van" hits "Heinz van Mustermann" but not
        /// "Vanessa".
        /// </summary>
        private void ProcessLowConfValues(List<IAlternative> alts)
        {
            if (this.LowConfDictionary != null)
            {
                this.LowConfDictionary.LoadDataList();
                for (int i = alts.Count - 1; i >= 0; i--)
                {
                    // if any of the low confidence list is found in the value, lower the confidence of the item
                    foreach (DictionaryData data in LowConfDictionary.DictionaryDataList)
                    {
                        Match match = Regex.Match(alts[i].Value, "\\b" + data.KeySearch + "\\b", RegexOptions.IgnoreCase);
                        if (match != null && match.Success)
                        {
                            alts[i].Confidence = 40;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends four child elements after the base element's content. An unset dictionary is
        /// written as the empty Guid, and the flag as "True" or "False".
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeMain = base.SaveToXml(xml);

            XmlElement xe = xml.CreateElement("ModelFolder");
            xe.InnerText = this.ModelFolder;
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("ExclusionsDictionaryId");
            xe.InnerText = this.ExclusionsDictionaryId.ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("LowConfDictionaryId");
            xe.InnerText = this.LowConfDictionaryId.ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("IsEnhanceModelResult");
            xe.InnerText = this.IsEnhanceModelResult.ToString();
            xeMain.AppendChild(xe);

            return xeMain;
        }

        /// <summary>
        /// Base settings load first, then the four values. Because the Guid setters ignore the
        /// empty Guid, loading an empty id into an existing instance keeps its previous id.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            this.ModelFolder = SettingsLoader.LoadString(xnMain, "ModelFolder", optional);
            this.IsEnhanceModelResult = SettingsLoader.LoadBoolean(xnMain, "IsEnhanceModelResult", optional);
            this.ExclusionsDictionaryId = SettingsLoader.LoadGuid(xnMain, "ExclusionsDictionaryId", optional);
            this.LowConfDictionaryId = SettingsLoader.LoadGuid(xnMain, "LowConfDictionaryId", optional);

            return this;
        }

        /// <summary>
        /// Adds two checks to the base ones: ModelFolder must be an existing directory, and
        /// LocatorOcrType must be OcrAll.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> validateResults = base.Validate();
            if (string.IsNullOrWhiteSpace(ModelFolder) || !Directory.Exists(ModelFolder))
            {
                validateResults.Add(new ValidateResult("Model path not set or cannot be found"));
            }
            if (this.LocatorOcrType != LocatorOcrTypes.OcrAll)
            {
                validateResults.Add(new ValidateResult("No ocr profile selected"));
            }
            return validateResults;
        }

        /// <summary>
        /// Order matters: slot 0 holds the exclusions dictionary and slot 1 the low-confidence one,
        /// and UpdateFromStored reads them by those indexes. An unset dictionary is stored as null.
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();
            StoredDatabases.Add(this.ExclusionsDictionary);
            StoredDatabases.Add(this.LowConfDictionary);
        }

        /// <summary>
        /// The null-conditional call tolerates a list that was never created.
        /// </summary>
        public override void UnStoreItems()
        {
            base.UnStoreItems();
            StoredDatabases?.Clear();
        }

        /// <summary>
        /// NewName and NewNumberedName add the stored dictionaries globally, passing false or true
        /// respectively, and read each Id after adding. Overwrite replaces the global items without
        /// touching the ids. Any other value only runs the base logic.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            switch (logic)
            {
                case RulePasteLogic.NewName:
                    if (StoredDatabases.Any())
                    {
                        if (StoredDatabases[0] != null)
                        {
                            DatabasesCollection.AddItemGlobal(StoredDatabases[0], false);
                            this.ExclusionsDictionaryId = StoredDatabases[0].Id;
                        }
                        if (StoredDatabases[1] != null)
                        {
                            DatabasesCollection.AddItemGlobal(StoredDatabases[1], false);
                            this.LowConfDictionaryId = StoredDatabases[1].Id;
                        }
                    }
                    break;
                case RulePasteLogic.NewNumberedName:
                    if (StoredDatabases.Any())
                    {
                        if (StoredDatabases[0] != null)
                        {
                            DatabasesCollection.AddItemGlobal(StoredDatabases[0], true);
                            this.ExclusionsDictionaryId = StoredDatabases[0].Id;
                        }
                        if (StoredDatabases[1] != null)
                        {
                            DatabasesCollection.AddItemGlobal(StoredDatabases[1], true);
                            this.LowConfDictionaryId = StoredDatabases[1].Id;
                        }
                    }
                    break;
                case RulePasteLogic.Overwrite:
                    foreach (BaseDataset dataCollection in StoredDatabases)
                    {
                        if (dataCollection != null)
                        {
                            DatabasesCollection.ReplaceItemGlobal(dataCollection);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Compares against both references. Passing the empty Guid returns true when either
        /// dictionary is unset.
        /// </summary>
        public override bool HasDatabaseId(Guid id)
        {
            if (this.ExclusionsDictionaryId == id)
            {
                return true;
            }

            if (this.LowConfDictionaryId == id)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each reference is checked on its own, so one call can move both. A newId of Guid.Empty
        /// is ignored by the setters and cannot clear a reference.
        /// </summary>
        public override void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            if (this.ExclusionsDictionaryId == oldId)
            {
                this.ExclusionsDictionaryId = newId;
            }
            if (this.LowConfDictionaryId == oldId)
            {
                this.LowConfDictionaryId = newId;
            }
        }
    }
}
