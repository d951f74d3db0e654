/*
 * Runs the rule-based selection-list matcher over workflow documents. Execute first loads or
 * reuses a configuration keyed by a hash of the file contents and the result-affecting settings.
 * It then keeps the documents whose name passes the file filter and reads each one's page text,
 * either existing text or OCR. From that it builds a SelectionListDocument with per-page channels,
 * takes a feature snapshot when needed, matches, and maps the match into a
 * SelectionListLocatorResult with timings. Results are replaced on every call; diagnostics go to
 * an open designer test run or else to the output directory. Settings are stored as XML elements,
 * and the exposed fields carry fixed GUIDs.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;
using CEActRecognition;
using CEActRecognition.Settings;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Rule-based selection-list classifier over the SelectionList folder's catalog, preselection
    /// and matcher; its results are SelectionListLocatorResults, one per document.
    /// </summary>
    [Serializable]
    public class SelectionListLocator : FormatLocator
    {
        public override LocatorTypes LocatorType => LocatorTypes.SelectionList;

        /// <summary>
        /// Each instance builds its own list, but the ids are fixed, so every instance gives the
        /// same field ids.
        /// </summary>
        public List<ILocatorField> Fields { get; set; } = CreateFields();
        /// <summary>
        /// Replaced wholesale by every Execute and every LoadFromXml, so it never mixes results
        /// from two calls.
        /// </summary>
        public List<IClassLocatorResult> Results { get; set; } = new List<IClassLocatorResult>();
        public string CatalogPath { get; set; }
        public string PreselectionPath { get; set; }
        public string GoldenSetPath { get; set; }
        public string DiagnosticOutputDirectory { get; set; }
        public SelectionListDiagnosticOutputMode DiagnosticOutputMode { get; set; }
        /// <summary>Number of ranked candidates kept on each result.</summary>
        public int TopN { get; set; } = 5;
        public bool ResolveSubprocesses { get; set; }
        /// <summary>Key and bucket count of the hashed features; needed when the preselection carries a calibration.</summary>
        public string FeatureHashKey { get; set; }
        public int FeatureBucketCount { get; set; }

        /// <summary>The loaded catalog, preselection and matcher, reused while the files and settings stay the same.</summary>
        [NonSerialized] private Configuration loaded;
        /// <summary>The designer's open test run, which collects the results instead of the diagnostics files.</summary>
        [NonSerialized] private SelectionListDiagnosticRun diagnosticRun;

        /// <summary>
        /// Hash is the value computed in LoadConfiguration. Only this value is compared to decide
        /// whether the matcher can be reused.
        /// </summary>
        private sealed record Configuration(SelectionListCatalogSnapshot Catalog, SelectionListPreselectionSnapshot Preselection, SelectionListMatcher Matcher, string Hash);

        public SelectionListLocator()
        {
            // New locators read all pages, existing text first, and take the first OCR result available.
            Region = new Region { SearchablePages = "1-N" };
            LocatorOcrType = LocatorOcrTypes.Ocr;
            UseFirstAvailableOcrResult = true;
        }

        /// <summary>
        /// Relative catalog, preselection and output paths are resolved against the project with
        /// ProjectId before any file is read.
        /// </summary>
        public string ResolvePath(string path) => CEActRouting.Settings.ProjectsCollection.ParseRelativePath(path, ProjectId);

        /// <summary>
        /// An open test run always counts as writing diagnostics. Without one, the directory must
        /// be non-blank and the mode not Disabled, so a whitespace-only directory disables file
        /// output.
        /// </summary>
        private bool WritesDiagnostics => diagnosticRun != null ||
            (!string.IsNullOrWhiteSpace(DiagnosticOutputDirectory) && DiagnosticOutputMode != SelectionListDiagnosticOutputMode.Disabled);

        /// <summary>
        /// Documents are handled in input order, one result each, and cancellation is checked
        /// before each document.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress?.Report(new ProgressMessage("Executing selection list locator: " + Name, processId));
            // Results hold only this call's documents; the outcome is read from them, not from
            // the returned list.
            Results = new List<IClassLocatorResult>();
            // Returns before loading the configuration, so an empty call raises no error even when
            // the catalog file is missing; Results is already cleared.
            if (files == null || files.Count == 0) return null;

            // Runs on every call, so the files are reread and rehashed even when the cached
            // matcher is reused. Whether the matcher was reused is recorded in each document's
            // timings.
            var configuration = LoadConfiguration(out var cacheHit);
            // Checked before any document is read, so the open run sees the current catalog and
            // hash before results are added to it.
            diagnosticRun?.CheckConfiguration(configuration.Catalog, configuration.Hash);
            // The default ".*" lets every name through. Each match may take at most 250 ms, and a
            // timeout throws and ends the whole call.
            var criteria = new Regex(fileCriteria, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
            var results = new List<SelectionListLocatorResult>();
            foreach (var document in files)
            {
                ct.ThrowIfCancellationRequested();
                // A document without an original file name is never filtered out.
                if (!string.IsNullOrWhiteSpace(document.OriginalFileName) && !criteria.IsMatch(document.OriginalFileName)) continue;

                // The total stopwatch keeps running until WithTimings reads it, so the total
                // includes text extraction, features, matching and result creation.
                var timings = new SelectionListTimings { CacheHit = cacheHit };
                var total = Stopwatch.StartNew();
                var pages = ReadModelPages(document, targetText, processId, progress, ct, docProcess, ignorePageRestrictions);
                timings.TextExtractionMilliseconds = total.Elapsed.TotalMilliseconds;

                // Falls back to the stored name when there is no original name; both FileName and
                // OriginalPath come from this one value.
                var fileNameFull = document.OriginalFileName ?? document.StoredFullName;
                // Metadata is the target text joined by newlines, or null when there is none.
                // Channels example: pages 1, 2, 5 and 7 give "page1", "page2" and "remaining",
                // with 5 and 7 joined in page order. A page left out by the page restrictions
                // produces no channel of its own.
                var input = new SelectionListDocument
                {
                    FileName = Path.GetFileName(fileNameFull),
                    OriginalPath = Path.GetDirectoryName(fileNameFull),
                    Metadata = targetText == null ? null : string.Join(Environment.NewLine, targetText),
                    Pages = pages,
                    // Pages 1 to 3 are channels of their own; later pages share "remaining".
                    Channels = pages.GroupBy(page => page.Key <= 3 ? "page" + page.Key : "remaining")
                        .ToDictionary(group => group.Key, group => string.Join(Environment.NewLine, group.OrderBy(page => page.Key).Select(page => page.Value)))
                };

                var step = Stopwatch.StartNew();
                // The feature snapshot is built only when the preselection carries a calibration
                // or when diagnostics are written. Otherwise Match gets null, and the feature
                // timing stays near zero.
                var features = configuration.Preselection?.Catalog.Calibration != null || WritesDiagnostics
                    ? configuration.Matcher.CreateDiagnosticFeatureSnapshot(input, FeatureHashKey, FeatureBucketCount)
                    : null;
                timings.FeatureExtractionMilliseconds = step.Elapsed.TotalMilliseconds;
                step.Restart();
                // TopN limits the candidates kept, and ResolveSubprocesses turns subprocess
                // resolution on or off.
                var match = configuration.Matcher.Match(input, TopN, features, ResolveSubprocesses);
                timings.MatchingMilliseconds = step.Elapsed.TotalMilliseconds;

                // CreateResult runs before the total elapsed time is read, so result creation is
                // inside the total.
                results.Add(CreateResult(document, fileNameFull, input, match, features, configuration).WithTimings(timings, total.Elapsed.TotalMilliseconds));
            }
            // Assigned only after every document is done. A cancellation part-way through
            // therefore leaves the empty list set at the start of the call.
            Results = results.ToList<IClassLocatorResult>();

            // An open test run takes the results instead of the files, so nothing is written to
            // the output directory while it is open.
            if (diagnosticRun != null)
                diagnosticRun.Add(results);
            else if (WritesDiagnostics)
                SelectionListDiagnostics.Write(ResolvePath(DiagnosticOutputDirectory), DiagnosticOutputMode, Id, configuration.Catalog, results);
            // Always null. Callers read the outcome from Results.
            return null;
        }

        private SelectionListLocatorResult CreateResult(WorkflowDocument document, string fileNameFull, SelectionListDocument input,
            SelectionListMatchResult match, SelectionListDiagnosticFeatureSnapshot features, Configuration configuration)
        {
            var catalog = configuration.Catalog.Catalog;
            // Set only for an auto-match, where BestCandidate is read without a null check; every
            // other status leaves the process fields below null.
            var matched = match.DecisionStatus == SelectionListDecisionStatus.AutoMatch ? match.BestCandidate.Process : null;
            // Review and auto-match decisions suggest the best candidate; an unmatched one
            // suggests nothing.
            var top = match.TopThreeCandidates;
            // The valuation rule of the decision, which may be null. Its action, period, trigger
            // and raw text then stay null too.
            var rule = match.ValuationRule;
            // Type is the process key for an auto-match, a fixed review marker for Review, and the
            // unmatched marker for any other status. Confidence is the best score times 100, for
            // example 0.8734 becomes 87.34, and it is 0 when there is no best candidate. Actor
            // maps each actor id to the catalog actor's name, keeps the id when no name is found,
            // and joins them with ";". ProcessPath joins the path with " / ".
            var result = new SelectionListLocatorResult
            {
                Type = match.DecisionStatus switch
                {
                    SelectionListDecisionStatus.AutoMatch => matched.ProcessKey,
                    SelectionListDecisionStatus.Review => "__SELECTIONLIST_REVIEW__",
                    _ => "__SELECTIONLIST_UNMATCHED__"
                },
                Confidence = (match.BestCandidate?.Score ?? 0) * 100d,
                FileNameFull = fileNameFull,
                Document = document,
                OriginalPath = input.OriginalPath,
                CatalogId = catalog.CatalogId,
                CatalogVersion = catalog.CatalogVersion,
                PreselectionId = configuration.Preselection?.Catalog.PreselectionId,
                PreselectionVersion = configuration.Preselection?.Catalog.PreselectionVersion,
                PreselectionSha256 = configuration.Preselection?.Sha256,
                ConfigurationHash = configuration.Hash,
                ProcessKey = matched?.ProcessKey,
                ProcessCode = matched?.Code,
                ProcessTitle = matched?.Official.Title,
                ProcessPath = matched == null ? null : string.Join(" / ", matched.Path),
                SelectionListId = matched?.SelectionListId,
                SelectionListTitle = matched?.SelectionListTitle,
                Actor = matched == null ? null : string.Join(";", matched.ActorIds.Select(id => catalog.Actors.FirstOrDefault(actor => actor.ActorId == id)?.Name ?? id)),
                ValuationStatus = match.ValuationStatus,
                ValuationRuleId = match.DeterminingValuationRuleId,
                ValuationRuleIds = Join(match.ValuationRuleIds),
                ValuationAction = rule?.Action,
                RetentionPeriod = rule?.Period,
                RetentionTrigger = rule?.Trigger?.Description,
                ValuationRaw = rule?.Raw,
                SubprocessStatus = match.SubprocessResolution.Status,
                SubprocessKeys = Join(match.SubprocessResolution.Subprocesses.Select(subprocess => subprocess.SubprocessKey)),
                SubprocessNames = Join(match.SubprocessResolution.Subprocesses.Select(subprocess => subprocess.Name)),
                SubprocessEvidence = match.SubprocessResolution.Evidence.ToList(),
                TopThreeValuationStatus = match.TopThreeValuation.Status,
                TopThreeValuationRuleIds = Join(match.TopThreeValuation.RuleIds),
                TopThreeValuationAction = match.TopThreeValuation.Rule?.Action,
                TopThreeRetentionPeriod = match.TopThreeValuation.Rule?.Period,
                TopThreeRetentionTrigger = match.TopThreeValuation.Rule?.Trigger?.Description,
                TopThreeValuationRaw = match.TopThreeValuation.Rule?.Raw,
                DecisionStatus = match.DecisionStatus,
                ScoreMargin = match.ScoreMargin,
                CandidateTypeFilterApplied = match.CandidateTypeFilterApplied,
                CandidateTypeValueCount = match.CandidateTypeValueCount,
                CandidateTypeCatalogMatchCount = match.CandidateTypeCatalogMatchCount,
                Candidates = match.Candidates.ToList(),
                TopThreeCandidateValuations = top.ToList(),
                Preselection = match.Preselection,
                Calibration = match.Calibration,
                DiagnosticFeatures = features,
                EvaluationTopThreeProcessKeys = match.TopThreeProcessKeys.ToList(),
                DiagnosticProbes = match.DiagnosticProbes,
                DecisionReasons = match.DecisionReasons.ToList(),
                ProcessDiagnostics = match.ProcessDiagnostics.ToList()
            };
            // The first suggestion also carries its valuation fields, so a Review result still
            // shows a valuation for its best guess.
            if (top.Count > 0)
            {
                result.SuggestedProcessKey = top[0].ProcessKey;
                result.SuggestedProcessTitle = top[0].ProcessTitle;
                result.SuggestedValuationStatus = top[0].ValuationStatus;
                result.SuggestedValuationRuleIds = Join(top[0].ValuationRuleIds);
                result.SuggestedValuationAction = top[0].ValuationRule?.Action;
                result.SuggestedRetentionPeriod = top[0].ValuationRule?.Period;
                result.SuggestedRetentionTrigger = top[0].ValuationRule?.Trigger?.Description;
                result.SuggestedValuationRaw = top[0].ValuationRule?.Raw;
            }
            // The second and third suggestions carry only key, title and score times 100, for
            // example 0.42 becomes 42.
            if (top.Count > 1)
            {
                result.SuggestedProcessKey2 = top[1].ProcessKey;
                result.SuggestedProcessTitle2 = top[1].ProcessTitle;
                result.SuggestedConfidence2 = top[1].Score * 100d;
            }
            if (top.Count > 2)
            {
                result.SuggestedProcessKey3 = top[2].ProcessKey;
                result.SuggestedProcessTitle3 = top[2].ProcessTitle;
                result.SuggestedConfidence3 = top[2].Score * 100d;
            }
            return result;
        }

        /// <summary>Lists are joined with ";", the separator the golden-set evaluation splits them on.</summary>
        private static string Join(IEnumerable<string> values) => string.Join(";", values);

        /// <summary>
        /// Loads the catalog and the optional preselection and builds the matcher. The matcher is
        /// reused while the configuration hash (files' contents and the settings that change a
        /// result) stays the same.
        /// </summary>
        private Configuration LoadConfiguration(out bool cacheHit)
        {
            // A blank preselection path means no preselection. A catalog that cannot be read
            // throws, and Validate reports that error.
            var catalog = SelectionListCatalogLoader.Load(ResolvePath(CatalogPath));
            var preselection = string.IsNullOrWhiteSpace(PreselectionPath) ? null : SelectionListCatalogLoader.LoadPreselection(ResolvePath(PreselectionPath));
            // The parts are joined with "\n", and a missing preselection hash becomes an empty
            // part. Changing TopN from 5 to 3, or changing the page range, step or OCR settings,
            // changes the hash and rebuilds the matcher. The diagnostic directory and mode are not
            // part of the hash, so changing them keeps the cached matcher.
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
                catalog.Sha256, preselection?.Sha256, TopN, ResolveSubprocesses, FeatureHashKey, FeatureBucketCount,
                Region?.SearchablePages, Region?.Step, LocatorOcrType, UseFirstAvailableOcrResult))));
            // The field is read once into a local. On a change, the single cached configuration is
            // replaced; only one is ever kept.
            var current = loaded;
            cacheHit = current?.Hash == hash;
            if (!cacheHit)
                loaded = current = new Configuration(catalog, preselection, new SelectionListMatcher(catalog.Catalog, preselection?.Catalog), hash);
            return current;
        }

        /// <summary>
        /// Opens the designer's test run: until it is disposed, Execute adds its results to the
        /// run, which must keep one configuration, and Complete writes the run folder.
        /// </summary>
        public SelectionListDiagnosticRun CreateDiagnosticRun()
        {
            // Only one test run can be open per locator instance at a time.
            if (diagnosticRun != null) throw new InvalidOperationException("A selection list test run is already open.");
            var configuration = LoadConfiguration(out _);
            // The callback clears the field, so the next Execute goes back to file output and a
            // new run can be opened.
            return diagnosticRun = new SelectionListDiagnosticRun(ResolvePath(DiagnosticOutputDirectory), DiagnosticOutputMode, Id,
                configuration.Catalog, configuration.Hash, () => diagnosticRun = null);
        }

        /// <summary>
        /// 1-based page number to page text of the document: the file's own text unless every page
        /// is to be recognised, else the OCR result of the locator's profile (or the first one
        /// available), recognising the document when it has none. Pages outside
        /// Region.SearchablePages/Step are left out unless ignorePageRestrictions is set. Needs no
        /// registration, so other locators read their pages through a fresh instance.
        /// </summary>
        public Dictionary<int, string> ReadModelPages(WorkflowDocument document, IReadOnlyList<string> targetText, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, IDocumentProcess docProcess, bool ignorePageRestrictions)
        {
            // Cancellation is checked once before reading; OCR further down gets the same token.
            ct.ThrowIfCancellationRequested();
            var pages = ReadPages(document, processId, progress, ct, docProcess)
                .Select(page => page.PlainText ?? string.Join(Environment.NewLine, page.Lines.Select(line => line.Text)))
                .ToList();
            // With ignorePageRestrictions set, every page 1 to Count is kept. Without a Region,
            // the step defaults to 1.
            var selected = ignorePageRestrictions
                ? Enumerable.Range(1, pages.Count)
                : ProcessPagesGenerator.GenerateProcessPages(Region?.SearchablePages, pages.Count, Region?.Step ?? 1);
            // Keys are 1-based page numbers, so page number n reads list index n - 1.
            return selected.ToDictionary(number => number, number => pages[number - 1]);
        }

        private IEnumerable<OcrPage> ReadPages(WorkflowDocument document, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, IDocumentProcess docProcess)
        {
            // A document without media, or whose stored name ends in ".none", gives no pages and
            // so an empty document for the matcher.
            if (document?.Media == null || document.Media.Count == 0 || Path.GetExtension(document.StoredFullName ?? "").Equals(".none"))
                return Enumerable.Empty<OcrPage>();

            // OcrAll skips the file's own text and always goes to the OCR profile below.
            if (LocatorOcrType != LocatorOcrTypes.OcrAll)
            {
                // Text read from the file itself is stored with an empty profile id and reused by
                // every locator.
                var text = document.Media[0].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(default(Guid)));
                // When no stored text exists and the PDF has both image and text, words are
                // extracted once and added to the first medium, so later locators find them. This
                // extraction is skipped when the executing assembly is IntellisortProcessPdfsIpe.
                if (text == null && Global.ExecutingAssembly != ExecutingAssembly.IntellisortProcessPdfsIpe &&
                    new PdfReader().IsPdfImageAndText(document.StoredFullName))
                {
                    text = new PdfReader().ExtractWords(document.StoredFullName, !document.Media[0].IsGenerated);
                    document.Media[0].OcrResults.Add(text);
                }
                // OcrExisting always returns here, with no pages if there is no text. Otherwise
                // the stored text is used only if some page is non-blank; all-blank text falls
                // through to OCR.
                if (LocatorOcrType == LocatorOcrTypes.OcrExisting || text?.Pages.Any(page => !string.IsNullOrWhiteSpace(page.PlainText)) == true)
                    return text?.Pages.OrderBy(page => page.PageIndex) ?? Enumerable.Empty<OcrPage>();
            }

            // With UseFirstAvailableOcrResult, the first successful result with a real profile id
            // is taken. If there is none, or the flag is off, OcrSettingsId is used.
            var profileId = (UseFirstAvailableOcrResult
                ? document.Media[0].OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Success && !p.ProfileId.Equals(default(Guid)))?.ProfileId
                : null) ?? OcrSettingsId;
            var pages = new List<OcrPage>();
            foreach (var medium in document.Media)
            {
                // Media are read in order and each one's pages are appended sorted by PageIndex,
                // so the page numbers above run on across media.
                var ocr = medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(profileId));
                if (ocr == null)
                {
                    // A medium without the chosen profile triggers OCR, and all the new results
                    // are cached on that medium. If the profile is still missing afterwards, the
                    // medium adds no pages.
                    var recognised = new Recognizer(progress, processId, ct).PerformOcr(document.StoredFullName, OcrSettings as OcrSettings, null, docProcess, document, false);
                    medium.OcrResults.AddRange(recognised);
                    ocr = recognised.FirstOrDefault(p => p.ProfileId.Equals(profileId));
                }
                if (ocr != null)
                    pages.AddRange(ocr.Pages.OrderBy(page => page.PageIndex));
            }
            return pages;
        }

        public override List<ValidateResult> Validate()
        {
            var result = base.Validate();
            // Loading also fills the configuration cache. A failure, such as a missing or
            // malformed file, becomes a validation message instead of an exception.
            try { LoadConfiguration(out _); }
            catch (Exception exception) { result.Add(new ValidateResult($"{nameof(SelectionListLocator)}: {exception.Message}")); }
            return result;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var node = base.SaveToXml(xml);
            // Each setting becomes a child element with its text value. The mode is written as its
            // integer, and a null becomes an empty element.
            foreach (var (name, value) in new (string Name, object Value)[]
            {
                ("CatalogPath", CatalogPath),
                ("PreselectionPath", PreselectionPath),
                ("GoldenSetPath", GoldenSetPath),
                ("DiagnosticOutputDirectory", DiagnosticOutputDirectory),
                ("DiagnosticOutputMode", (int)DiagnosticOutputMode),
                ("TopN", TopN),
                ("ResolveSubprocesses", ResolveSubprocesses),
                ("FeatureHashKey", FeatureHashKey),
                ("FeatureBucketCount", FeatureBucketCount)
            })
            {
                var element = xml.CreateElement(name);
                // Booleans are written as "True" or "False", and numbers in the current culture's
                // format.
                element.InnerText = value?.ToString() ?? "";
                node.AppendChild(element);
            }
            return node;
        }

        public override ISettingsObject LoadFromXml(XmlNode node, bool optional)
        {
            base.LoadFromXml(node, optional);
            CatalogPath = SettingsLoader.LoadString(node, "CatalogPath", true);
            PreselectionPath = SettingsLoader.LoadString(node, "PreselectionPath", true);
            GoldenSetPath = SettingsLoader.LoadString(node, "GoldenSetPath", true);
            DiagnosticOutputDirectory = SettingsLoader.LoadString(node, "DiagnosticOutputDirectory", true);
            // Stored as an integer and cast back unchecked, so an unknown number becomes an
            // undeclared enum value.
            DiagnosticOutputMode = (SelectionListDiagnosticOutputMode)SettingsLoader.LoadInteger(node, "DiagnosticOutputMode", true);
            // A missing or non-positive count keeps the default.
            var topN = SettingsLoader.LoadInteger(node, "TopN", true);
            if (topN > 0) TopN = topN;
            ResolveSubprocesses = SettingsLoader.LoadBoolean(node, "ResolveSubprocesses", true);
            FeatureHashKey = SettingsLoader.LoadString(node, "FeatureHashKey", true);
            // A missing count gives 0, unlike TopN, which keeps its default.
            FeatureBucketCount = SettingsLoader.LoadInteger(node, "FeatureBucketCount", true);
            // Results are cleared so a reloaded locator holds no results from before.
            Results = new List<IClassLocatorResult>();
            return this;
        }

        /// <summary>
        /// One field per value a result serves, with fixed ids: "CatalogId" gets ...000000000001
        /// and so on, so reordering the names changes stored field ids.
        /// </summary>
        private static List<ILocatorField> CreateFields() => new[]
        {
            "CatalogId", "CatalogVersion", "ProcessKey", "ProcessCode", "ProcessTitle", "ProcessPath",
            "SuggestedProcessKey", "SuggestedProcessTitle", "SuggestedValuationRaw", "SuggestedValuationAction",
            "SuggestedRetentionPeriod", "SuggestedRetentionTrigger", "SuggestedValuationStatus", "SuggestedValuationRuleIds",
            "SuggestedProcessKey2", "SuggestedProcessTitle2", "SuggestedConfidence2", "SuggestedProcessKey3",
            "SuggestedProcessTitle3", "SuggestedConfidence3", "TopThreeValuationRaw", "TopThreeValuationAction",
            "TopThreeRetentionPeriod", "TopThreeRetentionTrigger", "TopThreeValuationStatus", "TopThreeValuationRuleIds",
            "SelectionListId", "SelectionListTitle", "Actor", "ValuationRuleId", "ValuationRuleIds", "SubprocessKeys",
            "SubprocessNames", "SubprocessStatus", "ValuationAction", "RetentionPeriod", "RetentionTrigger", "ValuationRaw",
            "ValuationStatus", "DecisionStatus", "Confidence", "ScoreMargin"
        }.Select((name, index) => (ILocatorField)new SelectionListLocatorField
        {
            // The index gives the last id group: CatalogId at index 0 ends in 000000000001, and
            // ScoreMargin at index 41 ends in 000000000042. Adding names only at the end keeps
            // every existing id.
            Id = new Guid($"5e1ec7a0-1157-4c0c-a7a1-{index + 1:D12}"), Name = name
        }).ToList();
    }
}
