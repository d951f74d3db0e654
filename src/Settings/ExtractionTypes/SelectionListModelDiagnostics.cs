/*
 * Collects per-document test results for one captured model snapshot and exports them as a ZIP of
 * JSON and CSV entries that carry hashed or whitelisted identifiers instead of paths and free
 * text. The constructor copies the model identity and hybrid-layer settings. Add then appends one
 * Row per tested document after checking that the result came from the same model, version, method
 * and fusion binding. Complete seals the run once the row count equals the included count.
 * WriteZip needs at least one row and a 32-byte key, usually from LoadLocalKey, and derives each
 * document ID as a keyed hash of the normalised full path, writing everything to a temporary file
 * that replaces the target only at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using CESelectionListModel;

namespace CEActExtraction.Settings.ExtractionTypes;

/// <summary>
/// Model identity and hybrid settings are captured once in the constructor. Exports read only these
/// fields and the rows, never the snapshot again.
/// </summary>
public sealed class SelectionListModelDiagnostics
{
    /// <summary>
    /// Sentinel used as the guessed label when a method gives no suggestion or the selected
    /// decision is Unmatched. It passes the Label pattern, so it is exported literally and compared
    /// like any other label.
    /// </summary>
    private const string UnmatchedLabel = "__SELECTIONLIST_UNMATCHED__";

    /// <summary>
    /// Empty when no root was given, otherwise a full path. WriteZip normalises it and hashes it
    /// with the local key into calibrationCohortRef, so runs over the same root with the same key
    /// share a reference.
    /// </summary>
    private readonly string localDocumentRoot;
    private readonly string modelId;
    private readonly string versionId;
    private readonly string manifestHash;
    private readonly string textProfileRef;
    private readonly string selectedMethod;
    /// <summary>
    /// A separate dictionary built from the manifest's file map, so later changes to that map do
    /// not alter model.json.
    /// </summary>
    private readonly Dictionary<string, string> modelHashes;
    /// <summary>
    /// Empty when the snapshot has no hybrid layer. per-label.csv then writes null training counts,
    /// because hasHybrid is false as well.
    /// </summary>
    private readonly TrainingLabelSupport[] support;
    private readonly bool hasHybrid;
    private readonly bool automaticGroups;
    /// <summary>
    /// Falls back to "disabled" when there is no hybrid layer or no signals configuration; the hash
    /// and rule count fall back to null and 0 in the same cases.
    /// </summary>
    private readonly string additionalSignalsMode;
    private readonly string? additionalSignalsHash;
    private readonly int additionalRuleCount;
    private readonly int selectedCount;
    private readonly int includedCount;
    /// <summary>
    /// Set only by Complete. Once true, Add refuses further rows, and run.json reports the flag so
    /// partial runs stay visible.
    /// </summary>
    private bool complete;
    public int Count => rows.Count;
    private readonly List<Row> rows = [];
    /// <summary>
    /// Fixed at construction, so repeated exports from the same instance carry the same start time
    /// and runId.
    /// </summary>
    private readonly DateTime startedUtc = DateTime.UtcNow;
    private readonly string runId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// selected and included are the caller's document counts. Their difference is exported as
    /// excluded documents, and included is the exact row count that Complete demands.
    /// </summary>
    public SelectionListModelDiagnostics(ModelSnapshot snapshot, string documentRoot, int selected, int included,
        PredictionMethod method, string textProfile)
    {
        // Blank roots are stored as empty instead of being passed to Path.GetFullPath, which
        // rejects an empty path.
        localDocumentRoot = string.IsNullOrWhiteSpace(documentRoot) ? ""
            : Path.GetFullPath(documentRoot);
        modelId = snapshot.Manifest.ModelId;
        versionId = snapshot.Manifest.VersionId;
        manifestHash = snapshot.ManifestHash;
        modelHashes = new Dictionary<string, string>(snapshot.Manifest.Files);
        // Only a hash of the text profile is kept, so the profile text itself never reaches the
        // export.
        textProfileRef = ModelJson.Hash(textProfile);
        // Every method other than Hybrid is recorded as "svm". Add compares this string with each
        // result's Method, so results produced by a different method are refused.
        selectedMethod = method == PredictionMethod.Hybrid ? "hybrid" : "svm";
        hasHybrid = snapshot.Hybrid != null;
        automaticGroups = snapshot.Hybrid?.AutomaticGroupingApplied ?? false;
        additionalSignalsMode = snapshot.Hybrid?.Signals?.Mode ?? "disabled";
        additionalSignalsHash = snapshot.Hybrid?.Signals?.ConfigurationHash;
        additionalRuleCount = snapshot.Hybrid?.Signals?.RuleCount ?? 0;
        support = snapshot.Hybrid?.TrainingSupport ?? [];
        selectedCount = selected;
        includedCount = included;
    }

    /// <summary>
    /// Appends one Row per result. The Row keeps the output prediction for the selected columns and
    /// the diagnostics of the pre-fusion prediction as its Trace; the component rankings are later
    /// rebuilt from that Trace.
    /// </summary>
    public void Add(string localPath, SelectionListModelTestResult result)
    {
        var prediction = result.Actual.OutputPrediction;
        // With fusion, the original pre-fusion prediction carries the model identity and component
        // diagnostics. Without fusion, the plain prediction serves both purposes.
        var original = result.Actual.Fusion?.Original ?? result.Actual.Prediction;
        // Refuses the result after Complete, when diagnostics are missing, or when model ID,
        // version or method differ from what the constructor captured. For example, a result with
        // method "hybrid" is rejected for a snapshot captured with the svm method.
        if (complete || original.ModelId != modelId ||
            original.VersionId != versionId || original.Method != selectedMethod ||
            original.Diagnostics == null)
            throw new InvalidDataException(
                "Test diagnostics do not match the captured model. Run the test again.");
        // Every result's fusion binding model must match the first row's. A missing fusion yields
        // null here, so switching between fused and unfused results within one run also fails this
        // check.
        if (rows.Count > 0 && rows[0].Fusion?.Binding.ModelId !=
            result.Actual.Fusion?.Binding.ModelId)
            throw new InvalidDataException(
                "The classifier or fusion policy changed during this test. Run it again.");
        // The full local path is stored only for hashing in WriteZip and is never written to an
        // entry. When a script audit exists, the reason becomes SCRIPT_RESULT and the work process
        // is taken from the output side, relabelled with method Script.
        rows.Add(new Row(Path.GetFullPath(localPath), result.Expected, result.IsLabelled,
            prediction.ProcessKey, [.. prediction.TopThree], prediction.Score, prediction.Margin,
            prediction.DecisionStatus, result.Actual.ScriptAudit == null ? prediction.Reason : "SCRIPT_RESULT",
            original.Diagnostics)
        { Fusion = result.Actual.Fusion,
          ExpectedWorkProcessKey = result.Golden?.ExpectedWorkProcessKey,
          Script = result.Actual.ScriptAudit,
          WorkProcess = result.Actual.ScriptAudit == null ? result.Actual.WorkProcess :
              result.Actual.OutputWorkProcess with { Reason = "SCRIPT_RESULT", Method = "Script" },
          WorkComparison = result.Actual.WorkProcessComparison,
          CandidateFilter = result.Actual.CandidateTypeFilterApplied,
          CandidateValues = result.Actual.CandidateTypeValueCount,
          CandidateModelMatches = result.Actual.CandidateTypeModelMatchCount,
          AllowedProcessKeys = [.. result.Actual.CandidateTypeAllowedProcessKeys] });
    }

    /// <summary>
    /// Requires exactly includedCount rows. A cancelled or partly failed test therefore cannot be
    /// marked complete, and a run with extra rows fails as well.
    /// </summary>
    public void Complete()
    {
        if (rows.Count != includedCount)
            throw new InvalidDataException("The diagnostic test is incomplete.");
        complete = true;
    }

    /// <summary>
    /// Returns the per-user 32-byte key used for document IDs. It is created on first use in a
    /// default folder under LocalApplicationData, unless a folder is given. Reusing the same key
    /// across runs keeps IDs comparable.
    /// </summary>
    public static byte[] LoadLocalKey(string? folder = null)
    {
        folder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brateria", "SelectionListDiagnostics");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "identity.key");
        if (!File.Exists(path))
        {
            // The random key goes to a uniquely named temporary file and is then moved into place.
            // Readers therefore see either no key file or a complete one.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
                // If another caller created the key first, Move throws IOException. The exception
                // is ignored only when the key file now exists, and the winner's key is read
                // below, so both callers use the same key.
                try { File.Move(temp, path); }
                catch (IOException) when (File.Exists(path)) { }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // The file is read back even right after creating it, so every caller returns the stored
        // bytes. A length other than 32 is rejected instead of regenerated, because a new key
        // would change every document ID.
        var key = File.ReadAllBytes(path);
        if (key.Length != 32)
            throw new InvalidDataException(
                "The local diagnostics identity key is invalid. Restore it to keep exports comparable.");
        return key;
    }

    /// <summary>
    /// Every entry uses the same ids array, so a document's DocumentId is identical across all CSV
    /// and JSON entries. Per-document entries follow the rows order, and the token is checked
    /// between documents so cancellation stops a long export early.
    /// </summary>
    public void WriteZip(string path, byte[] key, CancellationToken ct = default)
    {
        if (rows.Count == 0 || key == null || key.Length != 32)
            throw new InvalidOperationException("Run a document test before exporting diagnostics.");
        var output = Path.GetFullPath(path);
        var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Each ID is an HMAC over a versioned prefix plus the normalised full path. For example,
        // C:/Docs/a.pdf and c:\docs\A.PDF both normalise to C:\DOCS\A.PDF and receive the same ID.
        var ids = rows.Select(r => KeyedHash(key, "document-v1\n" + NormaliseLocalPath(r.LocalPath)))
            .ToArray();
        // Two rows for the same file, or for paths differing only in case or slash direction,
        // collide here. The export stops before any file is created, because the IDs must join
        // rows across entries unambiguously.
        if (ids.Distinct().Count() != ids.Length)
            throw new InvalidDataException(
                "The test contains duplicate document identities. Run it again with a unique file selection.");
        try
        {
            ct.ThrowIfCancellationRequested();
            // CreateNew fails rather than overwrite an existing file with the random temporary
            // name. Disposing the archive before the move writes the ZIP central directory, which
            // the moved file needs.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // completeDocuments is the row count, which can be below includedDocuments when
                // Complete was never called. methodEvaluated names fusion as soon as any row was
                // fused.
                Json(zip, "run.json", new
                {
                    schemaVersion = 1,
                    runId,
                    startedUtc,
                    complete,
                    selectedDocuments = selectedCount,
                    includedDocuments = includedCount,
                    completeDocuments = rows.Count,
                    excludedDocuments = selectedCount - includedCount,
                    methodEvaluated = rows.Any(r => r.Fusion != null) ? "svm-bert-fusion" : selectedMethod,
                    additionalSignalsMode,
                    additionalSignalsConfigHash = additionalSignalsHash,
                    documentsWithAdditionalSignals = rows.Count(r =>
                        (r.Trace.AdditionalSignals?.Hits.Length ?? 0) > 0),
                    additionalSignalsSchemaVersion = 1,
                    additionalRulesConfigured = additionalRuleCount,
                    documentsWithAdditionalRuleDiagnostics = rows.Count(r =>
                        r.Trace.AdditionalSignals?.RuleDiagnostics != null),
                    selectedCandidateFilterDocuments = rows.Count(r => r.CandidateFilter),
                    candidateTypeScope = "unfiltered; selected predictions include the per-document candidate script filter",
                    documentIdKeyRef = ModelJson.Hash(key),
                    calibrationCohortRef = KeyedHash(key, "dataset-v1\n" + NormaliseLocalPath(localDocumentRoot)),
                    textProfileRef,
                    modelSetRef = manifestHash,
                    versionKind = SafeVersion(versionId),
                    privacy = "Process and work-process identifiers, predictions, numeric scores and hashed catalog-signal references only. No source text, vocabulary, paths or filenames.",
                    sensitiveLocalDataIncluded = false
                });
                // Written only when some row has a script audit, and it lists only those rows,
                // keyed by the same document IDs.
                if (rows.Any(r => r.Script != null))
                    Json(zip, "after-classify-script.json", new
                    {
                        schemaVersion = 1,
                        originalPredictionsRemainCalibrationInputs = false,
                        privacy = "Original component predictions remain calibration inputs. Free text is hashed. Script acceptance is a custom decision.",
                        documents = rows.Select((r, i) => new { documentId = ids[i], script = r.Script }).Where(r => r.script != null)
                    });
                // trainingCountsAvailable mirrors hasHybridLayer, because per-label training
                // counts come only from the hybrid layer. The model ID is exported as a hash, and
                // training-support labels pass through Label.
                Json(zip, "model.json", new
                {
                    modelSetRef = manifestHash,
                    modelIdRef = ModelJson.Hash(modelId),
                    versionKind = SafeVersion(versionId),
                    modelFilesSha256 = modelHashes,
                    hasHybridLayer = hasHybrid,
                    automaticGroupingApplied = automaticGroups,
                    trainingCountsAvailable = hasHybrid,
                    trainingSupport = support.Select(s => new { label = Label(s.Label), documents = s.Documents, families = s.Families })
                });
                // Methods scored in the summary, per-label and confusion entries: hybrid and
                // catalog only when the snapshot has a hybrid layer, and base and bert only when
                // any row was fused. For example, a fused run without a hybrid layer scores
                // selected, svm, base and bert.
                var methodsForIds = hasHybrid
                    ? new[] { "selected", "svm", "hybrid", "catalog" }
                    : new[] { "selected", "svm" };
                if (rows.Any(r => r.Fusion != null))
                    methodsForIds =
                    [.. methodsForIds, "base", "bert"];
                var labelled = rows.Where(r => r.Labelled).ToArray();
                // Labelled rows whose selected decision was AutoMatch. automaticPrecision divides
                // by this count.
                var automaticLabelled = labelled.Where(r => r.Status == "AutoMatch").ToArray();
                // Each Metrics result is boxed as object so that the differently typed anonymous
                // results fit one dictionary for JSON serialisation.
                var methods = methodsForIds.ToDictionary(m => m,
                    m => (object)Metrics(labelled, m));
                // Work-process figures count only rows that have an expected work-process key and
                // whose stage was not disabled. Rows whose main process was wrong stay in this
                // set.
                var workLabelled = rows.Where(r =>
                    !string.IsNullOrEmpty(r.ExpectedWorkProcessKey) &&
                    r.WorkProcess.Status != "Disabled").ToArray();
                // Rows whose selected main process is correct. As an example, take 10
                // work-labelled rows, 8 of them main-correct, with 6 of those 8 having the right
                // resolved work process: accuracy within correct main process is 6/8 = 0.75, and
                // full-combination accuracy is 6/10 = 0.6. Empty denominators give null rather
                // than Ratio's 0.
                var workMainCorrect = workLabelled.Where(r => Correct(r, "selected")).ToArray();
                Json(zip, "work-process-summary.json", new
                {
                    labelledDocuments = workLabelled.Length,
                    correctMainProcessDocuments = workMainCorrect.Length,
                    resolvedDocuments = workLabelled.Count(r => r.WorkProcess.Status == "Resolved"),
                    resolvedRate = workLabelled.Length == 0 ? (double?)null
                        : Ratio(workLabelled.Count(r => r.WorkProcess.Status == "Resolved"), workLabelled.Length),
                    resolvedRateWithinCorrectMainProcess = workMainCorrect.Length == 0 ? (double?)null
                        : Ratio(workMainCorrect.Count(r => r.WorkProcess.Status == "Resolved"), workMainCorrect.Length),
                    accuracyWithinCorrectMainProcess = workMainCorrect.Length == 0 ? (double?)null
                        : Ratio(workMainCorrect.Count(SameWorkProcess), workMainCorrect.Length),
                    fullCombinationAccuracy = workLabelled.Length == 0 ? (double?)null
                        : Ratio(workMainCorrect.Count(SameWorkProcess), workLabelled.Length),
                    authorityGranted = false,
                    note = "Unresolved and ambiguous work processes count as incorrect. Main-process acceptance never certifies a work process."
                });
                using (var writer = Csv(zip, "work-processes.csv",
                           "DocumentId", "ExpectedProcessKey", "SuggestedProcessKey",
                           "ExpectedWorkProcessKey", "SuggestedWorkProcessKey", "SourceRecordId",
                           "WorkProcessStatus", "Candidates", "FullCombinationCorrect"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var row = rows[i];
                        // Only a Resolved status yields a suggestion. Single requires exactly one
                        // candidate in that case.
                        var suggestion = row.WorkProcess.Status == "Resolved"
                            ? row.WorkProcess.Candidates.Single()
                            : null;
                        // FullCombinationCorrect stays blank for rows outside the work-labelled
                        // filter, which is the same filter the summary uses.
                        Line(writer, ids[i], Label(row.Expected), Label(row.Top.FirstOrDefault()),
                            Label(row.ExpectedWorkProcessKey), Label(suggestion?.Key), Label(suggestion?.SourceRecordId),
                            row.WorkProcess.Status, string.Join("|", row.WorkProcess.Candidates.Select(c => Label(c.Key))),
                            !string.IsNullOrEmpty(row.ExpectedWorkProcessKey) &&
                            row.WorkProcess.Status != "Disabled"
                                ? (bool?)(Correct(row, "selected") && SameWorkProcess(row))
                                : null);
                    }
                // Summarises only rows that carry a work-process comparison.
                Json(zip, "work-process-comparison.json", WorkProcessEvaluation.Summary(rows
                    .Where(r => r.WorkComparison != null)
                    .Select(r => r.WorkComparison!)));
                using (var writer = Csv(zip, "work-process-ranking.csv",
                           "DocumentId", "Method", "Status", "Reason", "Margin", "Rank", "WorkProcessKey", "Score",
                           "StrongEvidence"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        // Prefers the comparison's ranked recognition when a comparison exists,
                        // otherwise the row's own work-process result. Ranks are written 1-based.
                        var source = rows[i].WorkComparison?.Ranked ?? rows[i].WorkProcess;
                        foreach (var (candidate, rank) in source.RankedCandidates.Select((c, r) => (c, r)))
                            Line(writer, ids[i], source.Method, source.Status, source.Reason, source.Margin, rank + 1,
                                Label(candidate.Key), candidate.Score, candidate.StrongEvidence);
                    }
                // Evidence comes from the same source choice as the ranking entry, so both entries
                // describe the same recognition for each document.
                using (var writer = Csv(zip, "work-process-signals.csv",
                           "DocumentId", "WorkProcessKey", "RuleRef", "FamilyRef", "Page",
                           "Contribution", "Reason"))
                    for (var i = 0; i < rows.Count; i++)
                        foreach (var evidence in (rows[i].WorkComparison?.Ranked ?? rows[i].WorkProcess).Evidence)
                            Line(writer, ids[i], Label(evidence.WorkProcessKey), evidence.RuleRef,
                                evidence.FamilyRef, evidence.Page, evidence.Contribution, evidence.Reason);
                // bindingGroups keeps one entry per pair and model ID. The improved and regressed
                // counts compare the pre-fusion top choice ("base") with the selected output over
                // labelled rows.
                if (rows.Any(r => r.Fusion != null))
                    Json(zip, "fusion.json", new
                    {
                        acceptedMethod = "svm-bert-fusion",
                        recipe = "svm-bert-covered-top3-rank-v2",
                        bindingGroups = rows.Where(r => r.Fusion != null).Select(r => r.Fusion!.Binding)
                            .DistinctBy(b => (b.PairId, b.ModelId))
                            .Select(b => new
                            {
                                pairId = b.PairId,
                                modelId = b.ModelId,
                                sourceMethod = b.SourceMethod,
                                svmManifestHash = b.SvmManifestSha256,
                                bertFilesHash = b.BertFilesSha256,
                                recipe = b.Recipe,
                                bertLabelSet = b.BertActiveLabels.Select(Label).ToArray()
                            }).ToArray(),
                        bertImprovedDocuments = labelled.Count(r => !Correct(r, "base") && Correct(r, "selected")),
                        bertRegressedDocuments = labelled.Count(r => Correct(r, "base") && !Correct(r, "selected")),
                        documents = rows.Select((r, i) => new
                        {
                            documentId = ids[i],
                            selectedTop3 = r.Top,
                            fusedTop3 = r.Fusion?.Combined.TopThree ?? [],
                            originalSvmTop3 = Top(r, "base"),
                            rankEvidence = r.Fusion?.Evidence.Labels
                                .Zip(r.Fusion.Evidence.BertScores, (label, score) => new { label = Label(label), score }),
                            bertUnknown = r.Fusion?.Evidence.BertUnknown,
                            svmAvailable = r.Fusion?.Evidence.SvmAvailable,
                            bertAvailable = r.Fusion?.Evidence.BertAvailable
                        })
                    });
                // Hybrid improvement counts are null without a hybrid layer. automaticRate divides
                // by all rows, labelled or not, while automaticPrecision compares the accepted key
                // with the expected key over labelled AutoMatch rows only.
                Json(zip, "summary.json", new
                {
                    methods,
                    hybridImprovedDocuments = hasHybrid
                        ? labelled.Count(r => !Correct(r, "svm") && Correct(r, "hybrid")) : (int?)null,
                    hybridRegressedDocuments = hasHybrid
                        ? labelled.Count(r => Correct(r, "svm") && !Correct(r, "hybrid")) : (int?)null,
                    automaticRate = Ratio(rows.Count(r => r.Status == "AutoMatch"), rows.Count),
                    automaticLabelledDocuments = automaticLabelled.Length,
                    automaticPrecision = automaticLabelled.Length == 0 ? (double?)null
                        : Ratio(automaticLabelled.Count(r => Same(r.Expected, r.Accepted)), automaticLabelled.Length),
                    hybridAvailable = hasHybrid,
                    note = "Component results are ranking diagnostics, not automatic acceptance decisions or independent statistical evidence."
                });
                // One row per document. Correct and Top3Correct stay blank for unlabelled rows.
                // Decision and reason pass through whitelists, and the component top-three columns
                // sit beside the selected ones for comparison. The catalog match count column is
                // filled from the number of allowed process keys.
                using (var writer = Csv(zip, "results.csv",
                           "DocumentId", "ExpectedProcessKey", "Labelled", "Method", "Suggested1",
                           "Suggested2", "Suggested3", "AcceptedProcessKey", "Decision", "Reason",
                           "Score", "Margin", "Correct", "Top3Correct", "Svm1", "Svm2", "Svm3",
                           "Hybrid1", "Hybrid2", "Hybrid3", "Catalog1", "Catalog2", "Catalog3",
                           "NonzeroFeatures", "ModelRef", "CandidateTypeFilterApplied", "CandidateTypeValueCount",
                           "CandidateTypeCatalogMatchCount", "CandidateTypeModelMatchCount"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var row = rows[i];
                        var svmTop = Top(row, "svm");
                        var hybridTop = Top(row, "hybrid");
                        var catalogTop = Top(row, "catalog");
                        Line(writer, ids[i], Label(row.Expected), row.Labelled,
                            row.Fusion == null ? selectedMethod : "svm-bert-fusion",
                            Label(row.Top.ElementAtOrDefault(0)), Label(row.Top.ElementAtOrDefault(1)),
                            Label(row.Top.ElementAtOrDefault(2)), Label(row.Accepted), Status(row.Status), Reason(row.Reason),
                            row.Score, row.Margin, row.Labelled ? (object?)Correct(row, "selected") : null,
                            row.Labelled ? (object?)TopCorrect(row, "selected") : null,
                            Label(svmTop.ElementAtOrDefault(0)), Label(svmTop.ElementAtOrDefault(1)),
                            Label(svmTop.ElementAtOrDefault(2)), Label(hybridTop.ElementAtOrDefault(0)),
                            Label(hybridTop.ElementAtOrDefault(1)), Label(hybridTop.ElementAtOrDefault(2)),
                            Label(catalogTop.ElementAtOrDefault(0)), Label(catalogTop.ElementAtOrDefault(1)),
                            Label(catalogTop.ElementAtOrDefault(2)), row.Trace.NonzeroFeatures, manifestHash,
                            row.CandidateFilter, row.CandidateValues, row.AllowedProcessKeys.Length, row.CandidateModelMatches);
                    }
                // Only rows with the candidate filter applied appear here. Labels from SVM, hybrid
                // and the allowed list are joined and sorted ordinally, and membership in the
                // allowed set ignores case.
                using (var writer = Csv(zip, "candidate-filter.csv",
                           "DocumentId", "ProcessKey", "Allowed"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var row = rows[i];
                        if (!row.CandidateFilter)
                            continue;
                        var allowed = row.AllowedProcessKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
                        foreach (var label in row.Trace.SvmLabels.Union(row.Trace.Hybrid?.Labels ?? [])
                                     .Union(row.AllowedProcessKeys).Order(StringComparer.Ordinal))
                            Line(writer, ids[i], Label(label), allowed.Contains(label));
                    }
                // One line per hit and process key. Effects other than support or oppose are
                // written as "other", and references are hashed unless they already have hash
                // form.
                using (var writer = Csv(zip, "additional-signals.csv",
                           "DocumentId", "ProcessKey", "RuleRef", "CategoryRef", "Page",
                           "Effect", "Weight"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        foreach (var hit in rows[i].Trace.AdditionalSignals?.Hits
                                     ?? Array.Empty<AdditionalSignalHit>())
                            foreach (var processKey in hit.ProcessKeys)
                                Line(writer, ids[i], Label(processKey), HashReference(hit.RuleRef),
                                    HashReference(hit.CategoryRef), hit.Page,
                                    hit.Effect is "support" or "oppose" ? hit.Effect : "other",
                                    hit.Weight);
                    }
                // Numeric support and counterevidence per candidate label; labels pass through
                // Label.
                using (var writer = Csv(zip, "additional-candidates.csv",
                           "DocumentId", "ProcessKey", "Support", "Oppose", "SupportRules",
                           "OpposeRules", "StructuredSupport", "Categories"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        foreach (var candidate in rows[i].Trace.AdditionalSignals?.Candidates
                                     ?? Array.Empty<AdditionalSignalCandidate>())
                            Line(writer, ids[i], Label(candidate.Label), candidate.Support,
                                candidate.Oppose, candidate.SupportRules, candidate.OpposeRules,
                                candidate.StructuredSupport, candidate.Categories);
                    }
                // One line per document and evaluated rule diagnostic, with rule and category
                // references hashed and detector kinds whitelisted.
                using (var writer = Csv(zip, "additional-rule-stages.csv",
                           "DocumentId", "RuleRef", "CategoryRef", "DetectorKind",
                           "SuppliedPages", "EligiblePages", "NonemptyEligiblePages",
                           "PatternMatches", "MatchesOverMaximumSpan",
                           "MaximumDistinctValuesOnPage", "WindowStartsEvaluated",
                           "MaximumDistinctValuesInWindow", "InsufficientDistinctWindows",
                           "FieldAnchorMatches", "FieldCodeMatches",
                           "FieldWindowsWithoutCode", "ContextChecks",
                           "RequiredContextRejected", "ExcludedContextRejected",
                           "AcceptedWindows", "MatchedProcesses"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        foreach (var diagnostic in rows[i].Trace.AdditionalSignals?.RuleDiagnostics
                                     ?? Array.Empty<AdditionalSignalRuleDiagnostic>())
                            Line(writer, ids[i], HashReference(diagnostic.RuleRef),
                                HashReference(diagnostic.CategoryRef), Detector(diagnostic.DetectorKind),
                                diagnostic.SuppliedPages, diagnostic.EligiblePages,
                                diagnostic.NonemptyEligiblePages, diagnostic.PatternMatches,
                                diagnostic.MatchesOverMaximumSpan,
                                diagnostic.MaximumDistinctValuesOnPage, diagnostic.WindowStartsEvaluated,
                                diagnostic.MaximumDistinctValuesInWindow,
                                diagnostic.InsufficientDistinctWindows, diagnostic.FieldAnchorMatches,
                                diagnostic.FieldCodeMatches, diagnostic.FieldWindowsWithoutCode,
                                diagnostic.ContextChecks,
                                diagnostic.RequiredContextRejected,
                                diagnostic.ExcludedContextRejected, diagnostic.AcceptedWindows,
                                diagnostic.MatchedProcesses);
                    }
                // Groups diagnostics from all documents by rule, category and detector kind. Count
                // columns count documents that meet a condition and can overlap, while sum columns
                // add raw counters. Groups are ordered by raw rule reference before it is hashed,
                // and OrderBy keeps first-seen order for equal references.
                using (var writer = Csv(zip, "additional-rule-summary.csv",
                           "RuleRef", "CategoryRef", "DetectorKind", "DocumentsEvaluated",
                           "DocumentsWithoutPages", "DocumentsExcludedByPageRestriction",
                           "DocumentsWithOnlyEmptyEligiblePages",
                           "DocumentsWithoutPatternOrAnchor",
                           "DocumentsWithMatchesOverMaximumSpan",
                           "DocumentsWithInsufficientDistinctWindows",
                           "DocumentsWithFieldAnchors", "DocumentsWithFieldCodes",
                           "DocumentsWithFieldWindowsWithoutCode",
                           "DocumentsWithRequiredContextRejection",
                           "DocumentsWithExcludedContextRejection",
                           "DocumentsMatched",
                           "PatternMatches", "FieldAnchorMatches", "FieldCodeMatches",
                           "ContextChecks", "RequiredContextRejected",
                           "ExcludedContextRejected", "AcceptedWindows"))
                    foreach (var group in rows.SelectMany(r => r.Trace.AdditionalSignals?.RuleDiagnostics
                                 ?? Array.Empty<AdditionalSignalRuleDiagnostic>())
                             .GroupBy(s => (s.RuleRef, s.CategoryRef, s.DetectorKind))
                             .OrderBy(g => g.Key.RuleRef, StringComparer.Ordinal))
                    {
                        ct.ThrowIfCancellationRequested();
                        Line(writer, HashReference(group.Key.RuleRef),
                            HashReference(group.Key.CategoryRef), Detector(group.Key.DetectorKind),
                            group.Count(), group.Count(s => s.SuppliedPages == 0),
                            group.Count(s => s.SuppliedPages > 0 && s.EligiblePages == 0),
                            group.Count(s => s.EligiblePages > 0 && s.NonemptyEligiblePages == 0),
                            group.Count(s => s.NonemptyEligiblePages > 0
                                && (s.DetectorKind == "fieldLookup"
                                    ? s.FieldAnchorMatches : s.PatternMatches) == 0),
                            group.Count(s => s.MatchesOverMaximumSpan > 0),
                            group.Count(s => s.InsufficientDistinctWindows > 0),
                            group.Count(s => s.FieldAnchorMatches > 0),
                            group.Count(s => s.FieldCodeMatches > 0),
                            group.Count(s => s.FieldWindowsWithoutCode > 0),
                            group.Count(s => s.RequiredContextRejected > 0),
                            group.Count(s => s.ExcludedContextRejected > 0),
                            group.Count(s => s.MatchedProcesses > 0),
                            group.Sum(s => s.PatternMatches), group.Sum(s => s.FieldAnchorMatches),
                            group.Sum(s => s.FieldCodeMatches), group.Sum(s => s.ContextChecks),
                            group.Sum(s => s.RequiredContextRejected),
                            group.Sum(s => s.ExcludedContextRejected),
                            group.Sum(s => s.AcceptedWindows));
                    }
                // Joins the SVM, catalog and hybrid views per label. A label missing from a
                // component leaves that component's columns blank, because the looked-up record is
                // null.
                using (var csv = Csv(zip, "candidates.csv", "DocumentId", "ProcessKey", "SvmRank",
                           "SvmScore", "CatalogRank", "CatalogRawScore", "CatalogStage",
                           "PositiveSignals", "UniqueSignals", "ContentSignals", "RequiredGroupsSatisfied",
                           "HybridRank", "HybridScore"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var trace = rows[i].Trace;
                        // SVM ranks are rebuilt from raw scores rather than read from a stored
                        // order.
                        var svm = Ranked(trace.SvmLabels, trace.SvmScores);
                        var hybrid = Ranked(trace.Hybrid?.Labels ?? [], trace.Hybrid?.Scores ?? []);
                        var catalog = (trace.Catalog?.Processes ?? []).ToDictionary(p => p.Label, StringComparer.Ordinal);
                        foreach (var label in trace.SvmLabels.Union(catalog.Keys).Union(hybrid.Keys).Order(StringComparer.Ordinal))
                        {
                            svm.TryGetValue(label, out var s);
                            hybrid.TryGetValue(label, out var h);
                            catalog.TryGetValue(label, out var c);
                            Line(csv, ids[i], Label(label), s?.Rank, s?.Score, c?.Rank, c?.Raw,
                                Stage(c?.Stage), c?.Positive, c?.Unique, c?.Content, c?.Required,
                                h?.Rank, h?.Score);
                        }
                    }
                using (var writer = Csv(zip, "catalog-signals.csv",
                           "DocumentId", "ProcessKey", "SignalRef", "Channel", "Negative",
                           "Contribution"))
                    for (var i = 0; i < rows.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        foreach (var process in rows[i].Trace.Catalog?.Processes
                                     ?? Array.Empty<CatalogProcessDiagnostic>())
                            foreach (var signal in process.Signals)
                                Line(writer, ids[i], Label(process.Label), HashReference(signal.SignalRef),
                                    Channel(signal.Channel), signal.Negative, signal.Contribution);
                    }
                // For each method, every label that was expected or guessed gets precision
                // correct/predicted, recall correct/expected and F1 2c/(e+p). For example,
                // expected 4, predicted 5 and correct 3 give 0.6, 0.75 and 6/9 ≈ 0.667. Labels are
                // merged ignoring case and then sorted ordinally.
                using (var writer = Csv(zip, "per-label.csv", "Method", "ProcessKey", "Expected",
                           "Predicted", "Correct", "Precision", "Recall", "F1", "TrainingDocuments",
                           "TrainingFamilies"))
                    foreach (var method in methodsForIds)
                        foreach (var label in labelled.Select(r => r.Expected).Concat(
                                     labelled.Select(r => Guess(r, method)))
                                 .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal))
                        {
                            ct.ThrowIfCancellationRequested();
                            var expected = labelled.Count(r => Same(r.Expected, label));
                            var predicted = labelled.Count(r => Same(Guess(r, method), label));
                            var correct = labelled.Count(r => Same(r.Expected, label)
                                && Same(Guess(r, method), label));
                            // With a hybrid layer, a label absent from the training support
                            // reports 0 documents and families; without one, both columns are
                            // null.
                            var train = support.FirstOrDefault(s => Same(s.Label, label));
                            Line(writer, method, Label(label), expected, predicted, correct,
                                Ratio(correct, predicted), Ratio(correct, expected),
                                Ratio(2 * correct, expected + predicted),
                                hasHybrid ? (object?)(train?.Documents ?? 0) : null,
                                hasHybrid ? (object?)(train?.Families ?? 0) : null);
                        }
                // GroupBy uses the tuple's default string equality, so labels differing only in
                // case form separate cells here, whereas per-label.csv merges them.
                using (var writer = Csv(zip, "confusion.csv", "Method", "ExpectedProcessKey",
                           "SuggestedProcessKey", "Count"))
                    foreach (var method in methodsForIds)
                        foreach (var group in labelled.GroupBy(r => (r.Expected, Guess(r, method))))
                            Line(writer, method, Label(group.Key.Item1), Label(group.Key.Item2), group.Count());
                // Written last, as UTF-8 without a byte-order mark.
                using (var readme = new StreamWriter(zip.CreateEntry("README.txt").Open(), new UTF8Encoding(false)))
                    readme.Write("SelectionListModel diagnostics, schema 1\n\nShare this ZIP, not the model root or iteration folders.\n" +
"additional-signals.csv contains hashed rule/category references and canonical process keys, never matched strings or identifier values. additional-candidates.csv contains numeric support/counterevidence. Observe mode does not affect ranking; rerank mode is part of the trained hybrid combination. SVM only remains unchanged.\n" +
"additional-rule-stages.csv (schema 1) records numeric counters for every evaluated document/rule, including zero-hit rules. additional-rule-summary.csv aggregates them per rule. No text, patterns, codes, offsets, context strings or raw rule/category names are exported.\n" +
"Counters describe existing short-circuit evaluation, not exhaustive occurrence counts. Required context is checked before excluded context; an exclusion is not checked if required context fails. Phrase windows stop once all targets match. Rejections and matches may coexist for a document/rule. Document-count columns overlap; do not add them as mutually exclusive outcomes.\n" +
"EligiblePages applies rule page restrictions to the already extracted pages; pages excluded by locator extraction are not available. Empty means whitespace-only. PatternMatches includes oversize matches. MaximumDistinctValuesOnPage includes all raw phrase matches; MaximumDistinctValuesInWindow only evaluated spans (stops at the required minimum). FieldCodeMatches counts qualified codes after an anchor within the configured span, not bare codes elsewhere.\n" +
"ContextChecks = RequiredContextRejected + ExcludedContextRejected + AcceptedWindows. AcceptedWindows can include repeated evidence; MatchedProcesses counts unique supported/opposed processes. run.json records additionalRulesConfigured and documentsWithAdditionalRuleDiagnostics; missing telemetry is not zero matches. Models without additional signals yield headers only. Rule references = lowercase SHA256(UTF8(rule ID)); resolve against the frozen configuration whose hash is in run.json.\n" +
"Selected predictions include the candidate types script filter. SVM/hybrid/catalog component rankings remain unfiltered for comparison. candidate-filter.csv records allowed catalog/model ProcessKeys only; arbitrary script output and script source are not exported. An empty script result allows all types.\n" +
"Contains process labels, work-process keys/source record IDs and numeric recognition results: pseudonymised, not anonymous. No work-process names, document text, filenames, paths, n-grams, vocabulary or model weights.\n" +
"work-processes.csv and work-process-summary.json describe the optional second stage. Ambiguous/unresolved results count as incorrect; accuracy within correct main processes and full-combination accuracy are separate. Main-process acceptance does not certify a work process.\n" +
"Document IDs use HMAC-SHA256 with a random local per-user key and the canonical full input path. The key and paths are not exported. Same user/key/path gives the same ID across models and runs. Moving/renaming files or losing the local key changes IDs.\n" +
"run.json records the original captured test, including exclusions and incomplete runs. Changing Designer settings after a test does not relabel its export.\n" +
"SVM, hybrid and catalog component scores use the exact same model snapshot and extracted pages. Scores are not probabilities. Catalog-only rankings have no acceptance policy.\n" +
"model.json contains artifact hashes and training counts/family counts from the frozen hybrid model. Pure SVM models do not store those counts: unavailable is not zero.\n" +
"SignalRef = lowercase SHA256(UTF8(ProcessKey + LF + catalog SignalId)). Resolve it against the public matching catalog with the exact matching-catalog.json hash in model.json. Literal signals, groups and document matches are not exported.\n" +
"CatalogStage identifies retrieval/filter/score failures; blank numeric values mean unavailable. RequiredGroupsSatisfied is the matcher's existing rule diagnostic, not proof of correct classification.\n" +
"Safe ProcessKeys are exported as identifiers; other values become label:<sha256>. Custom model version names and unrecognised reason/stage strings are not exported literally.\n" +
"Catalog changes require review against public selection lists and local validation; these diagnostics cannot supply unseen document wording. Reusing this test set to tune a catalog makes it regression data; use fresh independent data for final statistical release.\n");
            }
            // Checked again after every entry is closed, so a cancellation during the final
            // entries leaves any earlier file at the target untouched. The finally block removes
            // the temporary file whenever the move does not happen.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, output, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Lowercase hex of HMAC-SHA256 over the UTF-8 value, which gives 64 characters.
    /// </summary>
    private static string KeyedHash(byte[] key, string value) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Ranks labels by descending score and breaks ties by original index, so ranks are 1-based and
    /// repeatable. For example, scores [0.2, 0.9, 0.9] give the labels ranks 3, 1 and 2 in input
    /// order. Indexes come from scores, so each score needs a label at the same position.
    /// </summary>
    private static Dictionary<string, RankedScore> Ranked(string[] labels, double[] scores) =>
        Enumerable.Range(0, scores.Length)
            .OrderByDescending(i => scores[i]).ThenBy(i => i)
            .Select((index, rank) => (labels[index], new RankedScore(rank + 1, scores[index])))
            .ToDictionary(p => p.Item1, p => p.Item2, StringComparer.Ordinal);

    private sealed record RankedScore(int Rank, double Score);
    /// <summary>
    /// Positional fields hold the selected output. Trace holds the pre-fusion diagnostics, from
    /// which the svm, hybrid and catalog rankings are rebuilt.
    /// </summary>
    private sealed record Row(string LocalPath, string Expected, bool Labelled, string Accepted,
        string[] Top, double? Score, double? Margin, string Status, string Reason,
        ModelPredictionDiagnostic Trace)
    {
        /// <summary>
        /// The top three by raw SVM score, using the same tie rule as Ranked.
        /// </summary>
        public string[] SvmTop => [.. Ranked(Trace.SvmLabels, Trace.SvmScores)
            .OrderBy(p => p.Value.Rank)
            .Take(3)
            .Select(p => p.Key)];
        public string[] HybridTop => Trace.Hybrid?.TopThree ?? [];
        /// <summary>
        /// The first three catalog evidence candidates in the order given. An absent catalog yields
        /// an empty list.
        /// </summary>
        public string[] CatalogTop => Trace.Catalog?.Evidence.Candidates
            .Take(3)
            .Select(c => c.Label)
            .ToArray() ?? [];
        public bool CandidateFilter { get; init; }
        public int CandidateValues { get; init; }
        public int CandidateModelMatches { get; init; }
        public string[] AllowedProcessKeys { get; init; } = [];
        public SelectionListFusionEvidence? Fusion { get; init; }
        public string? ExpectedWorkProcessKey { get; init; }
        public WorkProcessRecognition? WorkProcess { get; init; }
        public WorkProcessComparison? WorkComparison { get; init; }
        public SelectionListScriptAudit? Script { get; init; }
    }

    /// <summary>
    /// Maps a method name to its top-three list. "base" is the pre-fusion output, falling back to
    /// the selected list for unfused rows. "bert" is empty when BERT is unavailable, only the
    /// sentinel when BERT reports unknown, and otherwise labels by descending BERT score with
    /// ordinal ties. Unknown names yield an empty list.
    /// </summary>
    private static string[] Top(Row row, string method) => method switch
    {
        "selected" => row.Top,
        "svm" => row.SvmTop,
        "hybrid" => row.HybridTop,
        "catalog" => row.CatalogTop,
        "base" => row.Fusion?.Original.TopThree ?? row.Top,
        "bert" => row.Fusion == null || !row.Fusion.Evidence.BertAvailable
            ? Array.Empty<string>()
            : row.Fusion.Evidence.BertUnknown
                ? [UnmatchedLabel]
                : row.Fusion.Evidence.Labels.Zip(row.Fusion.Evidence.BertScores, (label, score) => (label, score))
                    .OrderByDescending(p => p.score).ThenBy(p => p.label, StringComparer.Ordinal)
                    .Take(3).Select(p => p.label).ToArray(),
        _ => []
    };
    /// <summary>
    /// Gives the single label used for scoring. The selected method counts as unmatched whenever
    /// its status is Unmatched, even if suggestions were listed. Other methods take their first
    /// entry, and an empty list becomes the sentinel.
    /// </summary>
    private static string Guess(Row row, string method) =>
        method == "selected" && row.Status == "Unmatched"
            ? UnmatchedLabel : Top(row, method).FirstOrDefault()
                ?? UnmatchedLabel;
    private static bool Same(string a, string b) => StringComparer.OrdinalIgnoreCase.Equals(a, b);
    private static bool Correct(Row row, string method) => Same(row.Expected, Guess(row, method));
    /// <summary>
    /// When the expected label is the sentinel, only an unmatched guess counts, because the
    /// selected Unmatched status appears in Guess but not in the Top list.
    /// </summary>
    private static bool TopCorrect(Row row, string method) =>
        Same(row.Expected, UnmatchedLabel)
            ? Same(Guess(row, method), UnmatchedLabel)
            : Top(row, method).Contains(row.Expected, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A zero denominator gives 0 rather than NaN. Callers that need "unavailable" test the
    /// denominator themselves and emit null.
    /// </summary>
    private static double Ratio(int n, int d) => d == 0 ? 0 : (double)n / d;

    /// <summary>
    /// macroF1 averages per-label F1 over every label that appears as expected or guessed, ignoring
    /// case. A label that is only guessed contributes F1 0. For example, labels with F1 1.0 and 0.5
    /// average to 0.75. No rows give 0 throughout.
    /// </summary>
    private static object Metrics(Row[] rows, string method)
    {
        var labels = rows.Select(r => r.Expected).Concat(rows.Select(r => Guess(r, method)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new
        {
            labelled = rows.Length,
            correct = rows.Count(r => Correct(r, method)),
            accuracy = Ratio(rows.Count(r => Correct(r, method)), rows.Length),
            top3Accuracy = Ratio(rows.Count(r => TopCorrect(r, method)), rows.Length),
            macroF1 = labels.Length == 0 ? 0 : labels.Average(label =>
                Ratio(2 * rows.Count(r => Same(r.Expected, label) && Same(Guess(r, method), label)),
                    rows.Count(r => Same(r.Expected, label)) + rows.Count(r => Same(Guess(r, method), label))))
        };
    }

    /// <summary>
    /// Identifiers that start with a letter, digit or underscore, continue with letters, digits or
    /// _.:- and have at most 200 characters are exported as they are. Anything else, such as a
    /// label containing a space, becomes "label:" plus its hash. Null or empty becomes an empty
    /// field.
    /// </summary>
    private static string Label(string? label)
    {
        if (string.IsNullOrEmpty(label)) return "";
        return Regex.IsMatch(label, @"\A[A-Za-z0-9_][A-Za-z0-9_.:-]{0,199}\z",
                RegexOptions.CultureInvariant)
            ? label
            : "label:" + ModelJson.Hash(label);
    }
    /// <summary>
    /// Only versions matching this fixed shape (eight digits, T, nine digits, a dash and eight
    /// lowercase hex digits) are written literally; any other name is hashed.
    /// </summary>
    private static string SafeVersion(string version) =>
        Regex.IsMatch(version, @"\A[0-9]{8}T[0-9]{9}-[0-9a-f]{8}\z", RegexOptions.CultureInvariant)
            ? version : "version:" + ModelJson.Hash(version);
    /// <summary>
    /// A value already shaped as 64 lowercase hex characters passes unchanged, so it is not hashed
    /// twice. Anything else is hashed, with null treated as an empty string.
    /// </summary>
    private static string HashReference(string? value) =>
        Regex.IsMatch(value ?? "", "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)
            ? value!
            : ModelJson.Hash(value ?? "");
    /// <summary>
    /// Statuses outside the three known values are exported as "Other".
    /// </summary>
    private static string Status(string value) =>
        value is "AutoMatch" or "Review" or "Unmatched" ? value : "Other";
    private static string Detector(string value) =>
        value is "phrases" or "regex" or "fieldLookup" ? value : "other";
    /// <summary>
    /// Reason strings outside this fixed set are exported as "OTHER", so free-form reasons never
    /// reach results.csv.
    /// </summary>
    private static string Reason(string value) => value is
        "REVIEW_ONLY" or "ACCEPTANCE_METHOD_MISMATCH" or "BELOW_ACCEPTANCE_THRESHOLD" or
        "TEXT_PROFILE_MISMATCH" or "CERTIFIED_MATCH" or "NOT_CALIBRATED" or
        "NO_USABLE_FEATURES" or "NO_USABLE_BASE_FEATURES" or "INDEPENDENT_TEST_REQUIRED" or
        "NO_ACCEPTANCE_THRESHOLD" or "REUSED_TEST_REGRESSION_ONLY" or
        "NO_MATCHING_CANDIDATE_TYPES" or "INSUFFICIENT_STATISTICAL_EVIDENCE" or
        "CANDIDATE_TYPE_FILTER_REVIEW_ONLY" or "SCRIPT_RESULT" or
        "CERTIFIED_FUSION_MATCH" or "FUSION_NOT_CERTIFIED" or
        "FUSION_MISSING_INPUT_REVIEW_ONLY" or "BERT_UNKNOWN_REVIEW_ONLY" ? value : "OTHER";
    /// <summary>
    /// Null, empty and unrecognised stages all export as blank.
    /// </summary>
    private static string Stage(string? value) => value is null or "" ? ""
        : value is "Ranked" or "NoRetrievalSignal" or "ActiveActorFilter" or
            "NoPositiveScore" or "CandidateTypeFilter" or
            "DocumentApplicabilityFilter" or "PreselectionFilter" ? value : "";
    private static string Channel(string value) => value is "page1" or "page2" or "page3" or "remaining" ? value : "other";
    /// <summary>
    /// Every field is quoted, with inner quotes doubled. Doubles use invariant round-trip format
    /// and leave NaN and infinities blank, booleans are lowercase, and other formattable values use
    /// the invariant culture. String fields beginning with =, +, -, @, a tab or a line break get a
    /// leading apostrophe so spreadsheets do not treat them as formulas; numbers such as -0.5 are
    /// left alone.
    /// </summary>
    private static void Line(TextWriter writer, params object?[] fields) =>
        writer.WriteLine(string.Join(',', fields.Select(field =>
        {
            var text = field is double number ? double.IsFinite(number) ? number.ToString("R", CultureInfo.InvariantCulture)
                    : "" : field is bool flag ? flag ? "true" : "false"
                : field is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : field?.ToString() ?? "";
            if (field is string && text.Length > 0 && "=+-@\t\r\n".Contains(text[0])) text = "'" + text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        })));

    /// <summary>
    /// Makes IDs independent of slash direction, trailing backslashes and letter case. Paths
    /// differing only in these ways therefore share one document ID.
    /// </summary>
    internal static string NormaliseLocalPath(string value) =>
        value.Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();

    /// <summary>
    /// True only when the work process resolved to a single candidate whose key equals the expected
    /// key, ignoring case.
    /// </summary>
    private static bool SameWorkProcess(Row r) =>
        r.WorkProcess.Status == "Resolved" && Same(r.ExpectedWorkProcessKey,
            r.WorkProcess.Candidates.Single().Key);

    /// <summary>
    /// Serialises straight into a compressed entry with the shared ModelJson options. The entry
    /// stream is closed on return, which Create mode needs because only one entry may be open at a
    /// time.
    /// </summary>
    private static void Json(ZipArchive zip, string name, object value)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        JsonSerializer.Serialize(stream, value, ModelJson.Options);
    }
    /// <summary>
    /// Writes the header line at once and returns the open writer. The caller must dispose it
    /// before creating the next entry, which the using blocks in WriteZip do.
    /// </summary>
    private static StreamWriter Csv(ZipArchive zip, string name, params string[] headers)
    {
        var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        Line(writer, headers.Cast<object?>().ToArray());
        return writer;
    }
}
