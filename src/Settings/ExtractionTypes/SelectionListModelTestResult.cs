/*
 * Pairs one selection-list extraction result with an optional human golden row, flattens both into
 * report columns, and aggregates a batch into a one-line evaluation summary. The per-row
 * properties read from the locator result, its output prediction, fusion evidence, script audit
 * and work-process output, and the golden row supplies expected keys. Summarize uses those
 * properties: AutoMatch coverage counts every result, while accuracy, top-3, macro-F1 and
 * precision count only labelled rows. Notes on fusion, additional signals, script runs and work
 * processes are added only when such data appears in the batch.
 */
using System.Globalization;
using CESelectionListModel;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;

namespace CEActExtraction.Settings.ExtractionTypes;

/// <summary>
/// One selection-list extraction attempt, optionally joined with a normalized
/// human-selected actual answer.
/// </summary>
public sealed record SelectionListModelTestResult(SelectionListModelLocatorResult Actual, SelectionListGoldenRow? Golden)
{
    /// <summary>
    /// Every label comparison goes through this ordinal, case-insensitive comparer, so golden keys
    /// and predicted keys that differ only in letter case count as equal.
    /// </summary>
    private static readonly StringComparer Labels = StringComparer.OrdinalIgnoreCase;

    public string FileName => Actual.FileName;
    public string? Expected => Golden?.ExpectedProcessKey;
    public string Process => Actual.OutputPrediction.ProcessKey;
    public string Suggested => Actual.SuggestedProcessKey;
    /// <summary>
    /// Second and third ranked keys; ElementAtOrDefault yields null when TopThree holds fewer
    /// candidates instead of throwing.
    /// </summary>
    public string? Suggested2 => Actual.OutputPrediction.TopThree.ElementAtOrDefault(1);
    public string? Suggested3 => Actual.OutputPrediction.TopThree.ElementAtOrDefault(2);
    public string Status => Actual.DecisionStatus;
    public string Reason => Actual.OutputPrediction.Reason;
    public double? Score => Actual.OutputPrediction.Score;
    public double? Margin => Actual.OutputPrediction.Margin;
    public string? ModelVersion => Actual.OutputPrediction.VersionId;
    public string? SuggestedSelectionList => Actual.GetValue("SuggestedSelectionList");
    public string? SuggestedMainProcess => Actual.GetValue("SuggestedMainProcess");
    /// <summary>
    /// Prefers the golden display name and falls back to the golden key when no name is present.
    /// </summary>
    public string? ExpectedWorkProcess => Golden?.ExpectedWorkProcess ?? Golden?.ExpectedWorkProcessKey;
    public string? SuggestedWorkProcess => Actual.ResolvedWorkProcess?.Name;
    public string? SuggestedWorkProcessId => Actual.ResolvedWorkProcess?.SourceRecordId;
    public string WorkProcessStatus => Actual.OutputWorkProcess.Status;
    public double? WorkProcessScore => Actual.OutputWorkProcess.Score;
    public double? WorkProcessMargin => Actual.OutputWorkProcess.Margin;
    public string WorkProcessReason => Actual.OutputWorkProcess.Reason;
    public string WorkProcessTopThree => string.Join("; ", Actual.OutputWorkProcess.RankedCandidates.Select(c => $"{c.Name} ({c.Score})"));
    public string WorkProcessAlternatives => string.Join("; ", Actual.OutputWorkProcess.Candidates.Select(c => c.Name));
    /// <summary>
    /// Golden! is reached only after IsLabelled has proven Golden non-null, because &amp;&amp;
    /// short-circuits.
    /// </summary>
    public bool HasWorkProcessLabel => IsLabelled && !string.IsNullOrEmpty(Golden!.ExpectedWorkProcessKey);
    /// <summary>
    /// A work process counts as correct only if the main process is also correct and the resolved
    /// key matches the golden key; an unresolved work process gives a null key, which cannot equal
    /// the non-empty expected key.
    /// </summary>
    public bool? WorkProcessCorrect => HasWorkProcessLabel
        ? Correct == true && Labels.Equals(Golden!.ExpectedWorkProcessKey, Actual.ResolvedWorkProcess?.Key)
        : null;
    public string Method => Actual.OutputPrediction.Method;
    public string? BaseSuggested => Actual.GetValue("BaseSuggestedProcessKey");
    public string? ClassifierSuggested => Actual.GetValue("ClassifierSuggestedProcessKey");
    /// <summary>
    /// Parsed with the invariant culture, so a stored "0.87" reads the same whatever the thread
    /// culture; a missing or unparsable value becomes null.
    /// </summary>
    public double? ClassifierConfidence => double.TryParse(Actual.GetValue("ClassifierConfidence"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    public bool? ClassifierAgreement => bool.TryParse(Actual.GetValue("ClassifierAgreement"), out var value) ? value : null;
    public bool ScriptAcceptance => Actual.ScriptAudit?.ScriptAcceptance ?? false;

    /// <summary>
    /// Label the SVM stage alone would have given, used only to measure how fusion changed results;
    /// without SVM evidence it falls back to the unmatched sentinel.
    /// </summary>
    private string BaseLabel => Actual.Fusion?.Evidence.SvmAvailable == true ? Actual.Fusion.Original.TopThree.FirstOrDefault()! : "__SELECTIONLIST_UNMATCHED__";
    /// <summary>
    /// BERT's top document type, or the unmatched sentinel when BERT was unavailable or reported
    /// unknown.
    /// </summary>
    private string? ClassifierLabel => Actual.Fusion?.Evidence.BertAvailable == true && !Actual.Fusion.Evidence.BertUnknown ? Actual.Fusion.BertTop?.DocumentType : "__SELECTIONLIST_UNMATCHED__";

    /// <summary>Additional-signal mode, or "disabled" when none is reported.</summary>
    public string AdditionalSignalsMode => Actual.OutputPrediction.Diagnostics?.AdditionalSignals?.Mode ?? "disabled";

    /// <summary>Distinct rule ids that fired for this document.</summary>
    public int AdditionalSignalHits => Actual.OutputPrediction.Diagnostics?.AdditionalSignals?.Hits
        .Select(h => h.RuleRef).Distinct().Count() ?? 0;

    /// <summary>True when a human label exists and is not ignored.</summary>
    public bool IsLabelled => Golden is not null && !Golden.Ignore;

    /// <summary>Predicted label equals golden expected (ignore/no golden -> null).</summary>
    public bool? Correct => IsLabelled ? Labels.Equals(Expected, PredictedLabel) : null;

    /// <summary>
    /// When the golden answer is the unmatched sentinel, top-3 credit needs an Unmatched status,
    /// since the sentinel never sits in TopThree; otherwise the expected key must appear among the
    /// three ranked keys.
    /// </summary>
    public bool? TopThreeCorrect => IsLabelled
        ? Labels.Equals(Expected, "__SELECTIONLIST_UNMATCHED__")
            ? Status == "Unmatched"
            : Actual.OutputPrediction.TopThree.Contains(Expected!, Labels)
        : null;

    /// <summary>
    /// Maps an Unmatched decision to the sentinel so it can match golden rows whose expected answer
    /// is "no match".
    /// </summary>
    private string? PredictedLabel => Status == "Unmatched" ? "__SELECTIONLIST_UNMATCHED__" : Suggested;

    public static string Summarize(IReadOnlyCollection<SelectionListModelTestResult> results)
    {
        var rows = results.Where(row => row.IsLabelled).ToList();
        // Coverage uses every result, labelled or not, so it still means something when no golden
        // labels exist.
        var coverageCount = results.Count(row => row.Status == "AutoMatch");
        var prefix = $"{results.Count} documents; AutoMatch coverage={Ratio(coverageCount, results.Count):P1}. ";
        var scoreNote = results.Any(row => row.Actual.OutputPrediction.Method == "hybrid")
            ? "Hybrid ranking scores are not probabilities."
            : "SVM scores are not probabilities.";
        // When any row carries fusion data, this note replaces the hybrid/SVM sentence entirely
        // instead of appending to it.
        if (results.Any(row => row.Actual.Fusion is not null))
        {
            // Improved counts rows where the base label was wrong and the final prediction is
            // right; worsened counts the reverse, e.g. base correct on 8 and final correct on 9
            // with 2 gains gives improved=2, worsened=1.
            scoreNote = $"Fusion rank scores are not probabilities. Base correct={rows.Count(r => Labels.Equals(r.Expected, r.BaseLabel))}/{rows.Count}; " +
                        $"BERT correct={rows.Count(r => Labels.Equals(r.Expected, r.ClassifierLabel))}/{rows.Count}; " +
                        $"improved={rows.Count(r => !Labels.Equals(r.Expected, r.BaseLabel) && r.Correct == true)}; " +
                        $"worsened={rows.Count(r => Labels.Equals(r.Expected, r.BaseLabel) && r.Correct == false)}.";
        }
        // The mode shown in the note is taken from the first advisory row only.
        var advisory = results.Where(row => row.AdditionalSignalsMode != "disabled").ToArray();
        if (advisory.Length != 0)
            scoreNote += $" Additional signals ({advisory[0].AdditionalSignalsMode}): {advisory.Count(row => row.AdditionalSignalHits > 0)}/{advisory.Length} documents have rule hits.";
        var scriptRuns = results.Count(r => r.Actual.ScriptAudit is not null);
        if (scriptRuns > 0)
            scoreNote += $" After classify script: {scriptRuns} documents, {results.Count(r => r.Actual.ScriptAudit?.ChangedFields.Length > 0)} changed; {results.Count(r => r.Actual.ScriptAudit?.ScriptAcceptance is true)} script AutoMatch decisions (not model certification).";
        // Work-process metrics use labelled rows that carry a work-process key and whose
        // work-process stage did not report Disabled.
        var withWorkProcess = rows.Where(r => r.HasWorkProcessLabel && r.WorkProcessStatus != "Disabled").ToArray();
        if (withWorkProcess.Length != 0)
        {
            var inSelectedProcess = withWorkProcess.Where(r => r.Correct == true).ToArray();
            var resolved = inSelectedProcess.Count(r => r.WorkProcessStatus == "Resolved");
            var correct = withWorkProcess.Count(r => r.WorkProcessCorrect == true);
            // The same correct count is shown over two denominators; since WorkProcessCorrect
            // requires Correct, it can never exceed inSelectedProcess.Length.
            scoreNote += $" Work processes: full combination correct={correct}/{withWorkProcess.Length}; " +
                         $"within correct main processes: correct={correct}/{inSelectedProcess.Length}, resolved={resolved}/{inSelectedProcess.Length}. Work processes are suggestions only.";
        }
        // The optional notes are built before this check, so they are still reported when no
        // labelled rows exist.
        if (rows.Count == 0)
            return prefix + "No usable golden labels matched. " + scoreNote;

        var autoMatched = rows.Where(row => row.Status == "AutoMatch").ToList();
        // AutoMatch precision compares the output ProcessKey, not SuggestedProcessKey, against the
        // golden key.
        var autoCorrect = autoMatched.Count(row => Labels.Equals(row.Process, row.Expected));
        // Macro-F1 averages an unweighted per-label F1 over the union of expected and predicted
        // labels, the sentinel included and empty labels excluded.
        var f1 = rows.Select(row => row.Expected)
            .Concat(rows.Select(row => row.PredictedLabel))
            .Where(label => !string.IsNullOrEmpty(label))
            .Distinct(Labels)
            .Select(label =>
            {
                var truePositives = rows.Count(row => Labels.Equals(row.Expected, label) && Labels.Equals(row.PredictedLabel, label));
                var expected = rows.Count(row => Labels.Equals(row.Expected, label));
                var predicted = rows.Count(row => Labels.Equals(row.PredictedLabel, label));
                // Per-label F1 as 2·TP/(expected+predicted): a label expected 2 times, predicted 3
                // times and right twice gives 4/5 = 0.8.
                return Ratio(2 * truePositives, expected + predicted);
            })
            .Average();
        // Reported as "n/a" rather than 0% when no labelled row was auto-matched.
        var autoMatchPrecision = autoMatched.Count == 0 ? "n/a" : Ratio(autoCorrect, autoMatched.Count).ToString("P1");

        return prefix +
               $"Labelled={rows.Count}; suggested correct (top-1)={rows.Count(row => row.Correct == true)}/{rows.Count} " +
               $"({Ratio(rows.Count(row => row.Correct == true), rows.Count):P1}); top-3={Ratio(rows.Count(row => row.TopThreeCorrect == true), rows.Count):P1}; " +
               $"macro-F1={f1:P1}; AutoMatch precision={autoMatchPrecision} ({autoCorrect}/{autoMatched.Count} labelled). " +
               scoreNote;
    }

    /// <summary>
    /// A zero denominator yields 0, so an empty batch shows 0.0% coverage instead of NaN.
    /// </summary>
    private static double Ratio(int numerator, int denominator) => denominator == 0 ? 0 : (double)numerator / denominator;
}
