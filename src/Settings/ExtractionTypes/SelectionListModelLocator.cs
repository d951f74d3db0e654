/*
 * Classifies workflow documents against a SelectionList process catalog, using a versioned model
 * snapshot read from a folder under ModelRoot. The predictions can be combined with votes from a
 * linked ONNX classifier locator and narrowed to candidate types returned by a linked script
 * locator. Execute and the test-document methods share one pipeline: read page text, predict with
 * the snapshot, fuse with classifier votes when a classifier is linked, restrict candidates, then
 * fill process titles, codes and hierarchy before the classification session completes the result.
 * Each run replaces Results under a per-instance lock, and changing ClassifierLocatorId rebuilds
 * Fields. StoreItems, UnStoreItems and UpdateFromStored carry the after-classify script and the
 * linked classifier along when locators are copied.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActExtraction.Settings;
using CEActRecognition.Settings;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;
using CEScripting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using static CECommon.Structures.ProgressMessage;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Execute always returns null and publishes its per-document results through Results, so
    /// callers must read that property after the call.
    /// </summary>
    [Serializable]
    public sealed class SelectionListModelLocator : FormatLocator, IClassificationLocator
    {
        /// <summary>
        /// Folder name passed to every Scripting call that stores, loads or restores the
        /// after-classify script.
        /// </summary>
        public const string ScriptFolder = "SelectionListClassification";
        public const string ScriptTemplate = "SampleSelectionListClassify";
        public override LocatorTypes LocatorType => LocatorTypes.SelectionListModel;
        public string ModelRoot { get; set; }
        /// <summary>
        /// LoadFromXml also falls back to "active" when the saved value is blank, so ModelFolder
        /// always gets a version segment.
        /// </summary>
        public string ModelVersion { get; set; } = "active";
        /// <summary>
        /// Guid.Empty means no candidate-type filtering, and GetCandidateTypeValues then returns an
        /// empty array.
        /// </summary>
        public Guid CandidateTypesScriptLocatorId { get; set; }
        public ScriptLocator CandidateTypesScriptLocator
        {
            // Yields null both when the id is missing from the collection and when the item is not
            // a ScriptLocator.
            get { return LocatorsCollection.GetItem(CandidateTypesScriptLocatorId) as ScriptLocator; }
        }
        public string CatalogPath { get; set; }
        public Guid ClassifierLocatorId
        {
            get => classifierLocatorId;
            // The setter rebuilds Fields, so every assignment adds or removes the five classifier
            // output fields. That includes assignments from LoadFromXml, ReplaceLocatorId and
            // UpdateFromStored.
            set
            {
                classifierLocatorId = value;
                Fields = CreateFields(value != Guid.Empty);
            }
        }
        public OnnxClassifierLocator ClassifierLocator
        {
            get { return LocatorsCollection.GetItem(ClassifierLocatorId) as OnnxClassifierLocator; }
        }
        /// <summary>
        /// Set by StoreItems and cleared by UnStoreItems; while set, ResolveClassifier prefers it
        /// over any live lookup.
        /// </summary>
        private OnnxClassifierLocator StoredClassifier { get; set; }

        /// <summary>
        /// Lookup order is the stored copy, then the process's stored locators, then the global
        /// collection. Returns null only when no classifier is linked, and throws when the linked
        /// id resolves to nothing or to a non-ONNX locator.
        /// </summary>
        private OnnxClassifierLocator ResolveClassifier(IDocumentProcess process = null)
        {
            if (ClassifierLocatorId == Guid.Empty) return null;
            return (StoredClassifier ?? process?.StoredLocators?.FirstOrDefault(l => l.Id == ClassifierLocatorId) ?? ClassifierLocator) as OnnxClassifierLocator
                ?? throw new InvalidDataException("Select an existing ONNX classifier locator for combined classification.");
        }

        /// <summary>
        /// When no classifier is linked, ResolveClassifier returns null and the null-conditional
        /// call yields null votes, which every caller treats as "no fusion".
        /// </summary>
        public OnnxClassifierVotes ExecuteClassifierVotes(List<CECommon.Structures.WorkflowDocument> documents,
            IProgress<ProgressMessage> progress, CancellationToken ct,
            List<string> targetText = null, int processId = 0, bool ignorePages = false, string fileCriteria = ".*",
            IDocumentProcess process = null, bool captureTrainingHistory = false)
        {
            return ResolveClassifier(process)?.ExecuteForFusion(targetText, documents, processId,
                progress, ct, ignorePages, fileCriteria, process, captureTrainingHistory);
        }

        /// <summary>
        /// Combines the base SelectionList prediction with the classifier's confidences for one
        /// document and returns the fused evidence. Returns null when there are no votes.
        /// </summary>
        private SelectionListFusionEvidence ApplyClassifier(CESelectionListModel.ModelSnapshot model,
            CESelectionListModel.ModelPrediction original, CECommon.Structures.WorkflowDocument document,
            OnnxClassifierVotes votes, string textProfile, string documentFingerprint)
        {
            if (votes == null) return null;
            // The label space follows the prediction method: the hybrid matcher's labels for
            // Hybrid, otherwise the feature classes.
            var labels = PredictionMethod == CESelectionListModel.PredictionMethod.Hybrid
                ? model.Hybrid!.Matcher.Labels : model.Features!.Classes;
            // The classifier's "__unknown__" label has no process key, so it is excluded before
            // the label sets are compared.
            var classifierLabels = votes.Labels.Where(label => label != "__unknown__").ToArray();
            // Requires a case-insensitive set match with no duplicates. For example, model {A, B}
            // and classifier {a, b} pass, classifier {A, a, B} fails the duplicate check, and
            // classifier {A, C} fails the set check.
            if (!labels.ToHashSet(StringComparer.OrdinalIgnoreCase!).SetEquals(classifierLabels)
                || classifierLabels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != classifierLabels.Length)
                throw new InvalidDataException(
                    "The linked classifier must predict the same process keys as this SelectionList model. Train it with these process labels.");
            // A document with no votes gets an empty array, so BertAvailable below is false and
            // every classifier confidence is 0.
            votes.Predictions.TryGetValue(document, out var predictions);
            predictions ??= Array.Empty<CEClassifierModel.ClassificationResultOnnx>();
            // Keys ignore case to match the label check above; ToDictionary throws if two
            // predictions share a DocumentType that differs only in case.
            var byLabel = predictions.ToDictionary(p => p.DocumentType, StringComparer.OrdinalIgnoreCase);
            // Active classifier labels are rewritten to the model's own casing where a
            // case-insensitive match exists; unmatched labels are kept as they are.
            var classifierActive = votes.ActiveLabels.Where(l => l != "__unknown__")
                .Select(l => labels.FirstOrDefault(key => key.Equals(l, StringComparison.OrdinalIgnoreCase)) ?? l).ToArray();
            CESelectionListModel.BertFusion.ValidateCoverage(labels, classifierActive);
            // Scores are paired with labels by position, and Zip stops at the shorter sequence.
            // Labels without a base score get double.MinValue below, and labels without a
            // classifier vote get confidence 0.
            var baseScores = (original.ScoreLabels ?? model.Features.Classes).Zip(original.Scores,
                (label, score) => (label, score)).ToDictionary(p => p.label, p => p.score, StringComparer.Ordinal);
            var evidence = new CESelectionListModel.BertFusionEvidence(labels,
                labels.Select(label => baseScores.GetValueOrDefault(label, double.MinValue)).ToArray(),
                labels.Select(label => byLabel.TryGetValue(label, out var p) ? p.Confidence : 0).ToArray(),
                predictions.FirstOrDefault()?.DocumentType == "__unknown__")
            {
                // An empty base score array marks the base side as unusable, which triggers the
                // override after Decide.
                SvmAvailable = original.Scores.Length != 0,
                BertAvailable = predictions.Length != 0,
                BertActiveLabels = classifierActive
            };
            // The binding records the main manifest hash, the classifier identity, the catalog
            // hash, both text profiles and the labels, together with a fixed recipe and an
            // "unfitted" status, and is handed to the policy loader.
            var binding = new CESelectionListModel.BertFusionBinding(model.MainPredictionManifestHash, votes.ModelIdentity,
                CESelectionListModel.ModelJson.Hash(model.CatalogBytes), textProfile, votes.TextProfile,
                labels, new CESelectionListModel.BertFusionRecipe(0.5, 60d), "unfitted")
            {
                SourceMethod = original.Method, BertActiveLabels = classifierActive
            };
            // The policy is looked up under the resolved ModelRoot rather than the versioned
            // ModelFolder.
            var policy = CESelectionListModel.BertFusionPolicy.Load(ResolvePath(ModelRoot), binding);
            // Automatic acceptance is passed only when it is enabled on this locator and the
            // loaded policy is not limited to proposals.
            var result = CESelectionListModel.BertFusion.Decide(evidence, policy.Binding, policy.VersionId, policy.Acceptance,
                policy.CalibrationDatasetId, policy.TestDatasetId, EnableAutomaticAcceptance && !policy.ProposalsOnly,
                textProfile, votes.TextProfile);
            // Without base scores, the fused result is forced to Unmatched with no key, scores or
            // ranking. The reason records whether the classifier alone had output.
            if (!evidence.SvmAvailable) result = result with
            {
                TopThree = Array.Empty<string>(), Scores = Array.Empty<double>(), Score = null, Margin = null,
                ProcessKey = null, DecisionStatus = "Unmatched", Reason = evidence.BertAvailable ? "NO_USABLE_BASE_FEATURES" : "NO_USABLE_FEATURES"
            };
            // Also stores the document's text hash from the votes (default when absent) and the
            // single highest-confidence classifier prediction.
            return new SelectionListFusionEvidence(policy.Binding, evidence, original, result, documentFingerprint,
                votes.TextHashes.GetValueOrDefault(document), byLabel.Values.OrderByDescending(p => p.Confidence).FirstOrDefault());
        }

        /// <summary>
        /// Builds a binding from the currently configured model folder and the classifier's active
        /// model instead of from run votes. It fills the same fields as ApplyClassifier. Throws
        /// when no classifier is linked, and disposes both the cache lease and the classifier
        /// snapshot on return.
        /// </summary>
        public CESelectionListModel.BertFusionBinding CurrentClassifierBinding()
        {
            var classifier = ResolveClassifier() ?? throw new InvalidOperationException("Select a classifier locator first.");
            using var lease = CESelectionListModel.ModelCache.Acquire(ModelFolder);
            // Throws before anything else is built if the snapshot does not support the selected
            // prediction method.
            var snapshot = lease.Snapshot; snapshot.ValidateMethod(PredictionMethod);
            CEClassifierModel.BertModelSnapshot.PreloadNative();
            using var bert = new CEClassifierModel.BertModelSnapshot(classifier.ResolvedModelFolder, classifier.ActiveModel);
            var labels = PredictionMethod == CESelectionListModel.PredictionMethod.Hybrid
                ? snapshot.Hybrid!.Matcher.Labels : snapshot.Features!.Classes;
            // Checks the classifier model's label contract against this model's labels before any
            // binding is produced.
            CEClassifierModel.ClassLocatorModelContractInspector.ValidateLabels(
                CEClassifierModel.ClassLocatorModelContractInspector.InspectActiveModelFolder(bert.Folder),
                labels);
            // Both text profiles are taken without the page-restriction override, matching what
            // PrepareTestDocument uses.
            return new CESelectionListModel.BertFusionBinding(snapshot.MainPredictionManifestHash, bert.ContentIdentity,
                CESelectionListModel.ModelJson.Hash(snapshot.CatalogBytes),
                TextProfile(false), classifier.TextProfile(false, null), labels,
                new CESelectionListModel.BertFusionRecipe(0.5, 60d), "unfitted")
            {
                SourceMethod = PredictionMethod == CESelectionListModel.PredictionMethod.Hybrid ? "hybrid" : "svm",
                BertActiveLabels = bert.ActiveLabels.Where(l => l != "__unknown__")
                    .Select(l => labels.FirstOrDefault(key => key.Equals(l, StringComparison.OrdinalIgnoreCase)) ?? l).ToArray()
            };
        }
        /// <summary>
        /// Replaced with a fresh list at the start of each Execute and again when it finishes, and
        /// reset by LoadFromXml.
        /// </summary>
        public List<IClassLocatorResult> Results { get; set; } = new List<IClassLocatorResult>();
        public string GoldenSetPath { get; set; }
        public string GoldenSetTypeFilterRegex { get; set; }
        /// <summary>
        /// LoadFromXml reverts any value not in DatasetStore.Roles to "training".
        /// </summary>
        public string ImportRole { get; set; } = "training";
        /// <summary>
        /// Starts without the classifier fields; the ClassifierLocatorId setter and LoadFromXml
        /// rebuild the list.
        /// </summary>
        public List<ILocatorField> Fields { get; set; } = CreateFields(false);
        private Guid classifierLocatorId;
        /// <summary>
        /// Not serialized, so it is null after deserialization; Execute creates it lazily before
        /// locking.
        /// </summary>
        [NonSerialized] private object executionLock;
        public bool EnableAutomaticAcceptance { get; set; }
        public CESelectionListModel.PredictionMethod PredictionMethod { get; set; }
        public CESelectionListModel.WorkProcessRecognitionMode WorkProcessRecognitionMode { get; set; }

        /// <summary>
        /// Defaults: all pages searchable, fresh OCR, and the first available OCR result accepted.
        /// </summary>
        public SelectionListModelLocator()
        {
            Region = new Region { SearchablePages = "1-N" };
            LocatorOcrType = LocatorOcrTypes.Ocr;
            UseFirstAvailableOcrResult = true;
        }

        /// <summary>
        /// Resolves the path relative to this locator's project.
        /// </summary>
        public string ResolvePath(string path)
        {
            return CEActRouting.Settings.ProjectsCollection.ParseRelativePath(path, ProjectId); }

        /// <summary>
        /// Recomputed on every access, so changing ModelRoot or ModelVersion takes effect on the
        /// next cache acquire.
        /// </summary>
        public string ModelFolder =>
            CESelectionListBuilder.BuilderPaths.Version(ResolvePath(ModelRoot), ModelVersion);

        /// <summary>
        /// Returns a hash-tagged fingerprint of every setting that shapes the extracted text:
        /// pages, step, OCR type, the first-result flag and the semantic OCR settings. Two runs
        /// share a profile only when all of these match. With ignorePageRestrictions true, pages
        /// become "1-N" and step 1 whatever the Region says.
        /// </summary>
        public string TextProfile(bool ignorePageRestrictions = false)
        {
            // "unused" when existing OCR is read; otherwise "none" unless non-default OCR settings
            // are attached.
            string ocrProfile = "unused";
            if (LocatorOcrType != LocatorOcrTypes.OcrExisting)
            {
                ocrProfile = "none";
                if (OcrSettings is OcrSettings settings && !settings.IsDefault)
                {
                    // Serialization runs under the invariant culture so numbers format the same on
                    // every machine. The finally block restores the caller's culture even when
                    // saving throws.
                    var previous = CultureInfo.CurrentCulture;
                    try
                    {
                        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                        var xml = new XmlDocument();
                        ocrProfile = SemanticXml(settings.OcrEngineSettings?.SaveToXml(xml)) + "\n" +
                            SemanticXml(settings.Region?.SaveToXml(xml)) + "\n" +
                            SemanticProfile(settings.ImageCleanupSettings) + "\n" +
                            SemanticProfile(settings.ImageCleanupAdvancedSettings);
                    }
                    finally { CultureInfo.CurrentCulture = previous; }
                }
            }
            return "octobox-content-v2:" + CESelectionListModel.ModelJson.Hash(string.Concat(
                "octobox-content-v2\n", ignorePageRestrictions ? "1-N" : (Region?.SearchablePages ?? "1-N"), "\n",
                (ignorePageRestrictions ? 1 : Math.Max(1, Region?.Step ?? 1)).ToString(CultureInfo.InvariantCulture),
                "\n", LocatorOcrType.ToString(), "\n", UseFirstAvailableOcrResult.ToString(), "\n", ocrProfile));
        }

        /// <summary>
        /// Null or default profiles hash as "none", the same as having no settings.
        /// </summary>
        private static string SemanticProfile(SettingsProfile profile)
        {
            if (profile == null || profile.IsDefault) return "none";
            return SemanticXml(profile.SaveToXml(new XmlDocument()));
        }

        /// <summary>
        /// Strips identity data so that only setting values shape the profile. It removes Id, Name
        /// and ProjectId at the top level and under type-tagged elements, together with every
        /// AssemblyQualifiedName attribute. It mutates the element passed in.
        /// </summary>
        private static string SemanticXml(XmlElement element)
        {
            if (element == null) return "none";
            // ToArray snapshots the matches first so removal does not disturb the XPath result
            // being enumerated.
            foreach (var node in element.SelectNodes("Id | Name | ProjectId | .//*[@AssemblyQualifiedName]/Id | .//*[@AssemblyQualifiedName]/Name | .//*[@AssemblyQualifiedName]/ProjectId").Cast<XmlNode>().ToArray())
                node.ParentNode.RemoveChild(node);
            foreach (var attribute in element.SelectNodes(".//@AssemblyQualifiedName").Cast<XmlAttribute>().ToArray())
                attribute.OwnerElement.RemoveAttributeNode(attribute);
            element.RemoveAttribute("AssemblyQualifiedName");
            // For this one engine element, the MaxProcessors child is also dropped, so changing
            // the processor count does not change the profile.
            if (element.Name == "OcrEngineAbbyySettings" && element.SelectSingleNode("MaxProcessors") is { } maxProcessors)
                element.RemoveChild(maxProcessors);
            return element.OuterXml;
        }

        /// <summary>
        /// Joins the text of the pages that ReadPages returns into one string using the catalog
        /// matcher.
        /// </summary>
        public string ReadText(CECommon.Structures.WorkflowDocument document, IProgress<ProgressMessage> progress, CancellationToken ct, int processId = 0,
            IDocumentProcess docProcess = null, IReadOnlyList<string> targetText = null, bool ignorePageRestrictions = false) =>
            CESelectionListModel.ModelCatalogMatcher.Text(ReadPages(document, progress, ct, processId, docProcess, targetText, ignorePageRestrictions));

        /// <summary>
        /// Delegates to a throwaway SelectionListLocator that copies this locator's region, OCR
        /// settings id, OCR type and first-result flag. Page reading therefore matches that
        /// locator's behaviour.
        /// </summary>
        public IReadOnlyDictionary<int, string> ReadPages(CECommon.Structures.WorkflowDocument document,
            IProgress<ProgressMessage> progress, CancellationToken ct,
            int processId = 0, IDocumentProcess docProcess = null, IReadOnlyList<string> targetText = null,
            bool ignorePageRestrictions = false) =>
            new SelectionListLocator
            {
                Region = Region,
                OcrSettingsId = OcrSettingsId,
                LocatorOcrType = LocatorOcrType,
                UseFirstAvailableOcrResult = UseFirstAvailableOcrResult
            }.ReadModelPages(document, targetText, processId, progress, ct, docProcess, ignorePageRestrictions);

        public override List<IAlternative> Execute(List<string> targetText, List<CECommon.Structures.WorkflowDocument> docs, int processId,
            IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null,
            bool stopOnFirst = false)
        {
            // The session scope for this project and locator id stays entered until the method
            // returns.
            using var classificationScope = SelectionListClassificationSession.Enter(ProjectId, Id);
            // CompareExchange installs a lock object only if none exists, so concurrent first
            // calls end up locking the same object.
            Interlocked.CompareExchange(ref executionLock, new object(), null);
            lock (executionLock)
            {
                // Cleared before the early exit, so an empty or null batch leaves Results empty
                // and returns null.
                Results = new List<IClassLocatorResult>();
                if (docs == null || docs.Count == 0) return null;
                // Cache loading messages are forwarded as Info progress for this process id.
                using var lease = CESelectionListModel.ModelCache.Acquire(ModelFolder, message =>
                    progress?.Report(new ProgressMessage(message, processId, ProgressTypes.Info)));
                var snapshot = lease.Snapshot; snapshot.ValidateMethod(PredictionMethod);
                // The catalog is deserialized from the snapshot's own bytes, so its keys match the
                // model being used.
                var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(snapshot.CatalogBytes,
                    CESelectionListModel.ModelJson.Options);
                // Keys are compared ordinally. A prediction key missing from the catalog makes the
                // title or code lookup below throw KeyNotFoundException.
                var processes = catalog.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);
                // The file filter ignores case and times out after 250 ms. Documents without an
                // OriginalFileName are never filtered out.
                var regex = new Regex(fileCriteria, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(250));
                Dictionary<CECommon.Structures.WorkflowDocument, SelectionListPreparedPrediction> prepared = null;
                // With a classifier linked, a first pass stores candidates, pages, text
                // fingerprint, profile and base prediction for every document that passes the
                // filter. The classifier votes are gathered only after this pass.
                if (ClassifierLocatorId != Guid.Empty)
                {
                    prepared = new Dictionary<CECommon.Structures.WorkflowDocument, SelectionListPreparedPrediction>();
                    foreach (var document in docs)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!string.IsNullOrWhiteSpace(document.OriginalFileName) && !regex.IsMatch(document.OriginalFileName)) continue;
                        var candidates = GetCandidateTypeValues(document, targetText, processId, progress, ct,
                            ignorePageRestrictions, fileCriteria, docProcess);
                        var documentPages = ReadPages(document, progress, ct, processId, docProcess,
                            targetText, ignorePageRestrictions);
                        var text = CESelectionListModel.ModelCatalogMatcher.Text(documentPages);
                        var profile = TextProfile(ignorePageRestrictions);
                        prepared[document] = new SelectionListPreparedPrediction(
                            snapshot.Predict(text, EnableAutomaticAcceptance, profile, PredictionMethod, documentPages),
                            candidates, CESelectionListBuilder.DatasetStore.Fingerprint(text), profile)
                        {
                            Pages = WorkProcessRecognitionMode == CESelectionListModel.WorkProcessRecognitionMode.Off ? null : documentPages
                        };
                    }
                }
                // The session can be null, so Complete is called conditionally.
                var classification = CreateClassificationSession(docProcess, progress, processId, ct);
                var results = new List<IClassLocatorResult>();
                // A combined locator loads its classifier once for the whole run.
                var votes = ExecuteClassifierVotes(docs, progress, ct, targetText, processId,
                    ignorePageRestrictions, fileCriteria, docProcess, captureTrainingHistory: false);
                // Second pass: it reuses the prepared data when present and otherwise computes
                // candidates, pages and prediction inline.
                foreach (var document in docs)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!string.IsNullOrWhiteSpace(document.OriginalFileName) && !regex.IsMatch(document.OriginalFileName)) continue;
                    var precomputed = prepared?.GetValueOrDefault(document);
                    // The inline path runs only without a classifier, so the candidate script runs
                    // once per document on either path.
                    var allowed = precomputed?.Allowed ?? GetCandidateTypeValues(document, targetText, processId, progress,
                        ct, ignorePageRestrictions, fileCriteria, docProcess);
                    var pages = precomputed == null
                        ? ReadPages(document, progress, ct, processId, docProcess, targetText, ignorePageRestrictions)
                        : precomputed.Pages;
                    var prediction = precomputed?.Prediction ?? snapshot.Predict(CESelectionListModel.ModelCatalogMatcher.Text(pages),
                        EnableAutomaticAcceptance, TextProfile(ignorePageRestrictions), PredictionMethod, pages);
                    // Non-null votes imply a classifier and therefore a prepared entry for every
                    // document that reaches this point, so the profile and fingerprint passed here
                    // are filled.
                    var fused = votes == null ? null : ApplyClassifier(snapshot, prediction, document, votes,
                        precomputed?.TextProfile, precomputed?.Fingerprint);
                    // The fused prediction wins when present; the class labels fall back from
                    // fused to original to the feature classes.
                    var result = new SelectionListModelLocatorResult
                    {
                        Document = document,
                        FileNameFull = document.OriginalFileName ?? document.StoredFullName,
                        Prediction = fused?.Combined ?? prediction,
                        Fusion = fused,
                        ClassLabels = fused?.Combined.ScoreLabels ?? prediction.ScoreLabels ?? snapshot.Features.Classes,
                        CatalogId = catalog.CatalogId,
                        CatalogVersion = catalog.CatalogVersion
                    };
                    // Narrows the result to the allowed candidate values, checked against the
                    // catalog's process keys.
                    result.RestrictCandidateTypes(allowed, processes.Keys.ToArray());
                    // Each of the top three keys must exist in the catalog for its official title
                    // to be read.
                    result.ProcessTitles = result.Prediction.TopThree.Select(key => processes[key].Official.Title).ToArray();
                    result.ProcessCode = result.Prediction.ProcessKey == null ? null : processes[result.Prediction.ProcessKey].Code;
                    AddHierarchy(result, snapshot, processes, pages);
                    classification?.Complete(result, catalog);
                    results.Add(result);
                }
                Results = results;
                // Results is replaced only after every document succeeds; a throw leaves the list
                // that was cleared at the start.
                return null;
            }
        }
        /// <summary>
        /// A catalog.json inside the resolved ModelRoot takes precedence over CatalogPath.
        /// </summary>
        public SelectionListCatalogSnapshot LoadImportCatalog() =>
            SelectionListCatalogLoader.Load(File.Exists(Path.Combine(ResolvePath(ModelRoot), "catalog.json"))
                ? Path.Combine(ResolvePath(ModelRoot), "catalog.json") : ResolvePath(CatalogPath));

        /// <summary>
        /// Passes null votes, so the classifier runs for this single document when one is linked.
        /// </summary>
        public SelectionListModelLocatorResult ExecuteTestDocument(CECommon.Structures.WorkflowDocument document, CESelectionListModel.ModelSnapshot model,
            IProgress<ProgressMessage> progress, CancellationToken ct) =>
            ExecuteTestDocument(document, model, progress, ct, null);

        public SelectionListModelLocatorResult ExecuteTestDocument(CECommon.Structures.WorkflowDocument document, CESelectionListModel.ModelSnapshot model,
            IProgress<ProgressMessage> progress, CancellationToken ct, OnnxClassifierVotes votes)
        {
            return ExecutePreparedTestDocument(document, model, progress, ct, votes, null);
        }

        /// <summary>
        /// Prepares one document with test defaults: no target text, process 0, page restrictions
        /// honoured, every file name accepted and no document process. The fingerprint is an empty
        /// string when no classifier is linked, and the prediction comes from
        /// PredictWithDiagnostics.
        /// </summary>
        public SelectionListPreparedPrediction PrepareTestDocument(CECommon.Structures.WorkflowDocument document,
            CESelectionListModel.ModelSnapshot model, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            var candidates = GetCandidateTypeValues(document, null, 0, progress, ct, false, ".*", null);
            var pages = ReadPages(document, progress, ct);
            var text = CESelectionListModel.ModelCatalogMatcher.Text(pages);
            var profile = TextProfile(false);
            return new SelectionListPreparedPrediction(
                model.PredictWithDiagnostics(text, EnableAutomaticAcceptance, profile, PredictionMethod, pages),
                candidates, ClassifierLocatorId == Guid.Empty ? ""
                    : CESelectionListBuilder.DatasetStore.Fingerprint(text), profile)
            { Pages = WorkProcessRecognitionMode == CESelectionListModel.WorkProcessRecognitionMode.Off ? null : pages };
        }

        /// <summary>
        /// Same result-building steps as Execute's inner loop, for a single document. Missing
        /// session, prepared input or votes are created here.
        /// </summary>
        public SelectionListModelLocatorResult ExecutePreparedTestDocument(CECommon.Structures.WorkflowDocument document, CESelectionListModel.ModelSnapshot model,
            IProgress<ProgressMessage> progress, CancellationToken ct, OnnxClassifierVotes votes,
            SelectionListPreparedPrediction input, string expectedMainProcess = null, string expectedWorkProcess = null,
            SelectionListClassificationSession session = null, IDocumentProcess documentProcess = null)
        {
            using var classificationScope = SelectionListClassificationSession.Enter(ProjectId, Id);
            session ??= CreateClassificationSession(documentProcess, progress, 0, ct);
            input ??= PrepareTestDocument(document, model, progress, ct);
            var candidates = input.Allowed;
            var original = input.Prediction;
            // Without supplied votes the classifier runs on just this document; this yields null
            // when no classifier is linked.
            votes ??= ExecuteClassifierVotes(new List<CECommon.Structures.WorkflowDocument> { document }, progress, ct);
            var fused = votes == null ? null : ApplyClassifier(model, original, document, votes,
                input.TextProfile, input.Fingerprint);
            var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(model.CatalogBytes,
                CESelectionListModel.ModelJson.Options);
            var processes = catalog.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);
            var result = new SelectionListModelLocatorResult
            {
                Document = document,
                FileNameFull = document.OriginalFileName ?? document.StoredFullName,
                Prediction = fused?.Combined ?? original,
                Fusion = fused,
                ClassLabels = fused?.Combined.ScoreLabels ?? original.ScoreLabels ?? model.Features.Classes,
                CatalogId = catalog.CatalogId,
                CatalogVersion = catalog.CatalogVersion
            };
            result.RestrictCandidateTypes(candidates, processes.Keys.ToArray());
            result.ProcessTitles = result.Prediction.TopThree.Select(key => processes[key].Official.Title).ToArray();
            result.ProcessCode = result.Prediction.ProcessKey == null ? null : processes[result.Prediction.ProcessKey].Code;
            AddHierarchy(result, model, processes, input.Pages);
            // The work-process comparison runs only when pages were kept and both expected values
            // are given. An Unmatched decision is compared with a null key.
            if (input.Pages != null && !string.IsNullOrWhiteSpace(expectedMainProcess)
                && !string.IsNullOrWhiteSpace(expectedWorkProcess))
                result.WorkProcessComparison = CESelectionListModel.WorkProcessEvaluation.Compare(model,
                    result.DecisionStatus == "Unmatched"
                        ? null : result.SuggestedProcessKey,
                    expectedMainProcess, expectedWorkProcess, input.Pages);
            session?.Complete(result, catalog);
            return result;
        }

        /// <summary>
        /// Fills the selection list and main-process titles when the suggested key is in the
        /// catalog, then recognizes the work process if that mode is on.
        /// </summary>
        private void AddHierarchy(SelectionListModelLocatorResult result,
            CESelectionListModel.ModelSnapshot model,
            IReadOnlyDictionary<string, SelectionListProcess> processes,
            IReadOnlyDictionary<int, string> pages)
        {
            if (result.SuggestedProcessKey != null && processes.TryGetValue(result.SuggestedProcessKey, out var match))
            {
                result.SuggestedSelectionList = match.SelectionListTitle;
                result.SuggestedMainProcess = match.Official.Title;
            }
            // An Unmatched decision passes a null key. With the mode on, null pages throw, which
            // happens when pages were prepared while the mode was Off.
            if (WorkProcessRecognitionMode != CESelectionListModel.WorkProcessRecognitionMode.Off)
                result.WorkProcess = model.RecognizeWorkProcess(WorkProcessRecognitionMode,
                    result.DecisionStatus == "Unmatched"
                        ? null : result.SuggestedProcessKey,
                    pages ?? throw new InvalidDataException(
                        "Work process recognition requires the frozen document pages."));
        }
        /// <summary>
        /// Runs the linked script locator on one document and normalizes its values: trimmed,
        /// blanks dropped, duplicates removed ignoring case (first kept), then sorted ignoring
        /// case. For example, [" B", "a", "A", ""] becomes ["a", "B"].
        /// </summary>
        private IReadOnlyCollection<string> GetCandidateTypeValues(CECommon.Structures.WorkflowDocument document,
            List<string> targetText, int processId, IProgress<ProgressMessage> progress,
            CancellationToken ct, bool ignorePageRestrictions, string fileCriteria, IDocumentProcess documentProcess)
        {
            if (CandidateTypesScriptLocatorId == Guid.Empty)
                return Array.Empty<string>();

            // The process's stored locators are searched before the global collection.
            var candidateLocator = (documentProcess?.StoredLocators?.FirstOrDefault(locator =>
                    locator.Id == CandidateTypesScriptLocatorId)
                ?? CandidateTypesScriptLocator) as ScriptLocator;

            if (candidateLocator == null)
                throw new InvalidOperationException(
                    $"{nameof(SelectionListModelLocator)}: the selected candidate types script locator does not exist or is not a script locator.");

            ct.ThrowIfCancellationRequested();

            var alternatives = candidateLocator.Execute(
                targetText,
                new List<CECommon.Structures.WorkflowDocument> { document },
                processId,
                progress ?? new ConsoleProgress<ProgressMessage>(_ => { }),
                ct,
                ignorePageRestrictions,
                fileCriteria,
                documentProcess,
                false) ?? new List<IAlternative>();

            ct.ThrowIfCancellationRequested();

            return alternatives
                .Select(a => a?.Value?.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Reports links to the candidate script and the classifier as well; Guid.Empty never
        /// counts as a link.
        /// </summary>
        public override bool HasLocatorId(Guid id)
        {
            return base.HasLocatorId(id) ||
                   (id != Guid.Empty &&
                    (CandidateTypesScriptLocatorId == id || ClassifierLocatorId == id));
        }

        /// <summary>
        /// Reassigning ClassifierLocatorId goes through its setter and rebuilds Fields.
        /// </summary>
        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            base.ReplaceLocatorId(oldId, newId);

            if (oldId != Guid.Empty && CandidateTypesScriptLocatorId == oldId)
                CandidateTypesScriptLocatorId = newId;
            if (oldId != Guid.Empty && ClassifierLocatorId == oldId)
                ClassifierLocatorId = newId;
        }

        /// <summary>
        /// Collects problems as messages instead of throwing: classifier resolution or validation
        /// errors and model configuration errors are turned into entries.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var result = base.Validate();

            if (CandidateTypesScriptLocatorId != Guid.Empty && CandidateTypesScriptLocator == null)
                result.Add(new ValidateResult($"{nameof(SelectionListModelLocator)}: the selected candidate types script locator does not exist or is not a script locator."));
            if (ClassifierLocatorId != Guid.Empty)
                try { result.AddRange(ResolveClassifier()!.Validate()); }
                catch (Exception exception) { result.Add(new ValidateResult($"{nameof(SelectionListModelLocator)}: {exception.Message}")); }

            try
            {
                CESelectionListModel.ModelConfigurationValidator.Validate(ModelFolder,
                    PredictionMethod, WorkProcessRecognitionMode);
            }
            catch (Exception exception)
            {
                result.Add(new ValidateResult($"{nameof(SelectionListModelLocator)}: {exception.Message}"));
            }

            return result;
        }

        /// <summary>
        /// Writes each setting as a child element, with null strings as empty text and Guids and
        /// enums as their ToString form, for LoadFromXml to read back.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var node = base.SaveToXml(xml);
            foreach (var (name, value) in new (string Name, string Value)[]
            {
                ("AfterClassifyScript", AfterClassifyScript),
                ("ModelRoot", ModelRoot),
                ("ModelVersion", ModelVersion),
                ("CatalogPath", CatalogPath),
                ("CandidateTypesScriptLocatorId", CandidateTypesScriptLocatorId.ToString()),
                ("ClassifierLocatorId", ClassifierLocatorId.ToString()),
                ("GoldenSetPath", GoldenSetPath),
                ("GoldenSetTypeFilterRegex", GoldenSetTypeFilterRegex),
                ("ImportRole", ImportRole),
                ("EnableAutomaticAcceptance", EnableAutomaticAcceptance.ToString()),
                ("PredictionMethod", PredictionMethod.ToString()),
                ("WorkProcessRecognitionMode", WorkProcessRecognitionMode.ToString())
            })
            {
                var element = xml.CreateElement(name);
                element.InnerText = value ?? "";
                node.AppendChild(element);
            }
            return node;
        }

        /// <summary>
        /// Blank values fall back to defaults: "active" version, "training" role, Svm method and
        /// Off mode. Automatic acceptance is on only for text that parses as true. Unknown or
        /// numeric-only enum text such as "7" fails Enum.IsDefined and throws.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode node, bool optional)
        {
            base.LoadFromXml(node, optional);
            AfterClassifyScript = SettingsLoader.LoadString(node, "AfterClassifyScript", true);
            CandidateTypesScriptLocatorId = SettingsLoader.LoadGuid(node, "CandidateTypesScriptLocatorId", true);
            ClassifierLocatorId = SettingsLoader.LoadGuid(node, "ClassifierLocatorId", true);
            ModelRoot = SettingsLoader.LoadString(node, "ModelRoot", true);
            ModelVersion = SettingsLoader.LoadString(node, "ModelVersion", true);
            if (string.IsNullOrWhiteSpace(ModelVersion)) ModelVersion = "active";
            CatalogPath = SettingsLoader.LoadString(node, "CatalogPath", true);
            GoldenSetPath = SettingsLoader.LoadString(node, "GoldenSetPath", true);
            GoldenSetTypeFilterRegex = SettingsLoader.LoadString(node, "GoldenSetTypeFilterRegex", true);
            ImportRole = SettingsLoader.LoadString(node, "ImportRole", true);
            if (!CESelectionListBuilder.DatasetStore.Roles.Contains(ImportRole)) ImportRole = "training";
            EnableAutomaticAcceptance = bool.TryParse(SettingsLoader.LoadString(node, "EnableAutomaticAcceptance", true), out var enableAutomatic) && enableAutomatic;
            var predictionMethod = SettingsLoader.LoadString(node, "PredictionMethod", true);
            PredictionMethod = string.IsNullOrWhiteSpace(predictionMethod) ? CESelectionListModel.PredictionMethod.Svm
                : (Enum.TryParse<CESelectionListModel.PredictionMethod>(predictionMethod, out var method) && Enum.IsDefined(method)
                    ? method : throw new InvalidDataException("Invalid SelectionListModelLocator prediction method."));
            var workMode = SettingsLoader.LoadString(node, "WorkProcessRecognitionMode", true);
            WorkProcessRecognitionMode = string.IsNullOrWhiteSpace(workMode)
                ? CESelectionListModel.WorkProcessRecognitionMode.Off
                : (Enum.TryParse<CESelectionListModel.WorkProcessRecognitionMode>(workMode, out var workModeValue)
                    && Enum.IsDefined(workModeValue) ? workModeValue
                    : throw new InvalidDataException("Invalid work process recognition mode."));
            // Rebuilt from the loaded id so the field list always matches whether a classifier is
            // linked.
            Fields = CreateFields(ClassifierLocatorId != Guid.Empty);
            Results = new List<IClassLocatorResult>();
            return this;
        }
        /// <summary>
        /// Field ids come from a fixed prefix plus the position in the list. The base names get 1
        /// to 25 (for example CatalogId is ...000000000001), the classifier names 26 to 30, and the
        /// hierarchy names 51 to 64. Inserting a name shifts the ids of every later field in its
        /// list.
        /// </summary>
        private static List<ILocatorField> CreateFields(bool includeClassifier = false)
        {
            var names = new[] { "CatalogId", "CatalogVersion", "ModelId", "ModelVersion", "ProcessKey", "ProcessCode", "ProcessTitle",
                "SuggestedProcessKey", "SuggestedProcessTitle", "SuggestedProcessKey2", "SuggestedProcessTitle2",
                "SuggestedProcessKey3", "SuggestedProcessTitle3", "DecisionScore", "ScoreMargin", "DecisionStatus",
                "DecisionReason", "SuggestedScore2", "SuggestedScore3", "RawScores", "PredictionMethod",
                "CandidateTypeFilterApplied", "CandidateTypeValueCount", "CandidateTypeCatalogMatchCount", "CandidateTypeModelMatchCount" };
            if (includeClassifier) names = names.Concat(new[] { "BaseSuggestedProcessKey", "ClassifierSuggestedProcessKey", "ClassifierConfidence", "ClassifierAgreement", "FusionPairId" }).ToArray();
            var fields = names.Select((name, index) => (ILocatorField)new SelectionListLocatorField
            {
                Id = new Guid($"af9e60a1-ece8-4cfe-a064-{index + 1:D12}"), Name = name
            }).ToList();
            fields.AddRange(new[] { "SelectionList", "MainProcess", "SuggestedSelectionList", "SuggestedMainProcess", "SuggestedWorkProcess",
                "SuggestedWorkProcessId", "SuggestedWorkProcessKey", "WorkProcessStatus", "WorkProcessAlternatives",
                "WorkProcessScore", "WorkProcessMargin", "WorkProcessReason", "WorkProcessTopThree", "WorkProcessMethod"
            }.Select((name, index) => (ILocatorField)new SelectionListLocatorField
            {
                Id = new Guid($"af9e60a1-ece8-4cfe-a064-{index + 51:D12}"), Name = name
            }));
            return fields;
        }
        #region ISettingsObject
        public string AfterClassifyScript { get; set; }
        public string StoredAfterClassifyScript { get; set; }
        /// <summary>
        /// The session is loaded for this locator and may be null; callers invoke Complete
        /// conditionally.
        /// </summary>
        public SelectionListClassificationSession CreateClassificationSession(IDocumentProcess process,
            IProgress<ProgressMessage> progress, int processId, CancellationToken ct) =>
            SelectionListClassificationSession.Load(this, process, progress, processId, ct);

        /// <summary>
        /// Reads the script's text from ScriptFolder so it can travel with a copied locator.
        /// </summary>
        private void StoreAfterClassifyScript()
        {
            if (!string.IsNullOrWhiteSpace(AfterClassifyScript))
                StoredAfterClassifyScript = Scripting.DocumentLoadAndGetText(AfterClassifyScript, ScriptFolder, "", true, true);
        }

        private void UnStoreAfterClassifyScript()
        {
            StoredAfterClassifyScript = null;
        }

        /// <summary>
        /// Overwrite replaces the script stored under the same name. Otherwise the text is added as
        /// a new document, possibly with a numbered name, and AfterClassifyScript takes the name
        /// that was returned.
        /// </summary>
        private void UpdateAfterClassifyScriptFromStored(RulePasteLogic logic)
        {
            if (string.IsNullOrWhiteSpace(AfterClassifyScript) || StoredAfterClassifyScript == null)
                return;

            if (logic == RulePasteLogic.Overwrite)
                Scripting.OverwriteDocument(ScriptFolder, AfterClassifyScript, StoredAfterClassifyScript);
            else
                AfterClassifyScript = Scripting.AddDocument(
                    ScriptFolder, AfterClassifyScript, StoredAfterClassifyScript, logic == RulePasteLogic.NewNumberedName, true);
        }
        #endregion

        /// <summary>
        /// Keeps a copy of the linked classifier and stores its items too, so the classifier can be
        /// restored alongside this locator.
        /// </summary>
        public override void StoreItems()
        { base.StoreItems(); StoreAfterClassifyScript(); StoredClassifier = ClassifierLocator; StoredClassifier?.StoreItems(); }
        /// <summary>
        /// Releases the stored classifier's items before dropping the reference.
        /// </summary>
        public override void UnStoreItems()
        { base.UnStoreItems(); UnStoreAfterClassifyScript(); StoredClassifier?.UnStoreItems(); StoredClassifier = null; }
        /// <summary>
        /// The stored classifier is replaced or added in the global collection, then relinked by
        /// id, which also rebuilds Fields.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {   base.UpdateFromStored(logic); UpdateAfterClassifyScriptFromStored(logic);
            if (StoredClassifier == null) return;
            if (logic == RulePasteLogic.Overwrite) LocatorsCollection.ReplaceItemGlobal(StoredClassifier);
            else LocatorsCollection.AddItemGlobal(StoredClassifier, logic == RulePasteLogic.NewNumberedName);
            ClassifierLocatorId = StoredClassifier.Id; StoredClassifier.UpdateFromStored(logic); }
    }
}
