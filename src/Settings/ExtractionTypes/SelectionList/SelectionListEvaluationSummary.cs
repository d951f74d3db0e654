/*
 * Computes evaluation metrics for selection-list process matching from rows that pair a golden
 * expectation with an actual locator result. Calculate drops ignored rows, then derives overall
 * ratios, per-label precision, recall and F1, and a confusion matrix. SafeDivide turns empty
 * groups into 0. Labels are compared case-insensitively through Equals, and ActualLabel folds
 * unmatched or keyless results into a sentinel key so they form their own class.
 */
namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public sealed class SelectionListEvaluationSummary
{
   public int        Count                { get; init; }
   public int        ProcessCorrectCount  { get; init; }
   public double     ProcessAccuracy      { get; init; }
   public int        CorrectAutoMatchCount { get; init; }
   public double     CorrectAutoMatchRate { get; init; }
   public int        AutoMatchCount       { get; init; }
   public double     AutoMatchPrecision   { get; init; }
   public double     AutoMatchCoverage    { get; init; }
   public double     TopOneAccuracy       { get; init; }
   public double     TopThreeAccuracy     { get; init; }
   public int        ValuationCount       { get; init; }
   public double     ValuationAccuracy    { get; init; }
   public int        SubprocessCount      { get; init; }
   public int        SubprocessCorrectCount { get; init; }
   public double     SubprocessAccuracy   { get; init; }
   public double     MacroF1              { get; init; }
   public IReadOnlyList<SelectionListConfusionCell> ConfusionMatrix { get; init; } = Array.Empty<SelectionListConfusionCell>();
   public IReadOnlyList<SelectionListClassMetrics>  PerClass        { get; init; } = Array.Empty<SelectionListClassMetrics>();

   public static SelectionListEvaluationSummary Calculate(IEnumerable<SelectionListEvaluationRow> values)
   {
      // Ignored golden rows are excluded from every metric, so all overall rates use the remaining
      // row count as denominator.
      var rows = values.Where(row => !row.Golden.Ignore).ToList();
      var auto = rows.Where(row => row.Actual.DecisionStatus == SelectionListDecisionStatus.AutoMatch).ToList();
      var valuationRows = rows.Where(row => !string.IsNullOrWhiteSpace(row.Golden.ExpectedValuationRuleId)).ToList();
      var subprocessRows = rows.Where(row => row.Golden.ExpectedSubprocessKeys.Count > 0).ToList();
      // Grouping uses the tuple's default string equality, so keys differing only in case land in
      // separate cells; the ordinal tie-breaks keep the order stable among cells with equal
      // counts.
      var confusion = rows
                         .GroupBy(row => (Expected: row.Golden.ExpectedProcessKey, Actual: ActualLabel(row.Actual)))
                         .Select(group => new SelectionListConfusionCell(group.Key.Expected, group.Key.Actual, group.Count()))
                         .OrderByDescending(cell => cell.Count)
                         .ThenBy(cell => cell.ExpectedProcessKey, StringComparer.Ordinal)
                         .ThenBy(cell => cell.ActualProcessKey, StringComparer.Ordinal)
                         .ToList();

      // Distinct is case-insensitive and keeps the first spelling seen, then the ordinal sort
      // fixes the order; the unmatched sentinel becomes a label whenever it appears as expected or
      // actual.
      var labels = rows.Select(row => row.Golden.ExpectedProcessKey)
                       .Concat(rows.Select(row => ActualLabel(row.Actual)))
                       .Where(label => !string.IsNullOrWhiteSpace(label))
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .ToArray()
                       .OrderBy(label => label, StringComparer.Ordinal);

      var perClass = labels.Select(label =>
      {
         // Counts go through ActualLabel, so a suggested key counts as a prediction even without
         // an auto-match; a row expecting A but labelled B adds one false positive to B and one
         // false negative to A.
         var tp = rows.Count(row => Equals(row.Golden.ExpectedProcessKey, label) && Equals(ActualLabel(row.Actual), label));
         var fp = rows.Count(row => !Equals(row.Golden.ExpectedProcessKey, label) && Equals(ActualLabel(row.Actual), label));
         var fn = rows.Count(row => Equals(row.Golden.ExpectedProcessKey, label) && !Equals(ActualLabel(row.Actual), label));
         var precision = SafeDivide(tp, tp + fp);
         var recall = SafeDivide(tp, tp + fn);
         var support = rows.Where(row => Equals(row.Golden.ExpectedProcessKey, label)).ToList();
         // Unlike the counts above, this uses only auto-matched rows and the raw ProcessKey, so
         // suggested keys and the sentinel are ignored here.
         var predictions = auto.Where(row => Equals(row.Actual.ProcessKey, label)).ToList();
         return new SelectionListClassMetrics(
            label,
            support.Count,
            support.Count(row => row.ProcessCorrect),
            precision,
            recall,
            precision + recall == 0 ? 0 : 2 * precision * recall / (precision + recall),
            predictions.Count,
            SafeDivide(predictions.Count(row => row.ProcessCorrect), predictions.Count),
            SafeDivide(support.Count(row => row.Actual.DecisionStatus == SelectionListDecisionStatus.AutoMatch), support.Count));
      }).ToList();

      // Unweighted mean over labels, so a rare label weighs as much as a frequent one.
      var macroF1 = perClass.Count == 0 ? 0 : perClass.Average(item => item.F1);

      return new SelectionListEvaluationSummary
      {
         Count = rows.Count,
         ProcessCorrectCount = rows.Count(row => row.ProcessCorrect),
         ProcessAccuracy = SafeDivide(rows.Count(row => row.ProcessCorrect), rows.Count),
         CorrectAutoMatchCount = auto.Count(row => row.ProcessCorrect),
         CorrectAutoMatchRate = SafeDivide(auto.Count(row => row.ProcessCorrect), rows.Count),
         AutoMatchCount = auto.Count,
         AutoMatchPrecision = SafeDivide(auto.Count(row => row.ProcessCorrect), auto.Count),
         AutoMatchCoverage = SafeDivide(auto.Count, rows.Count),
         TopOneAccuracy = SafeDivide(rows.Count(row => row.ProcessCorrect), rows.Count),
         TopThreeAccuracy = SafeDivide(rows.Count(row => Equals(row.Golden.ExpectedProcessKey, "__SELECTIONLIST_UNMATCHED__")
            ? row.Actual.DecisionStatus == SelectionListDecisionStatus.Unmatched
            : row.Actual.TopThreeProcessKeys.Contains(row.Golden.ExpectedProcessKey, StringComparer.OrdinalIgnoreCase)), rows.Count),
         ValuationCount = valuationRows.Count,
         ValuationAccuracy = SafeDivide(valuationRows.Count(row => row.ValuationCorrect), valuationRows.Count),
         SubprocessCount = subprocessRows.Count,
         SubprocessCorrectCount = subprocessRows.Count(row => row.SubprocessCorrect),
         SubprocessAccuracy = SafeDivide(subprocessRows.Count(row => row.SubprocessCorrect), subprocessRows.Count),
         MacroF1 = macroF1,
         ConfusionMatrix = confusion,
         PerClass = perClass
      };
   }

   /// <summary>
   /// Returns 0 instead of NaN or infinity when the denominator is 0; otherwise a plain ratio, e.g.
   /// 3 and 4 give 0.75.
   /// </summary>
   internal static double SafeDivide(int numerator, int denominator)
      => denominator == 0 ? 0 : numerator / (double)denominator;

   /// <summary>
   /// The Unmatched status always wins; otherwise the confirmed key, then the suggested key, then
   /// the sentinel when both are null.
   /// </summary>
   internal static string ActualLabel(SelectionListLocatorResult actual)
      => actual.DecisionStatus == SelectionListDecisionStatus.Unmatched
         ? "__SELECTIONLIST_UNMATCHED__"
         : actual.ProcessKey ?? actual.SuggestedProcessKey ?? "__SELECTIONLIST_UNMATCHED__";

   /// <summary>
   /// Ordinal and case-insensitive; two nulls compare equal, and null never equals a non-null
   /// string.
   /// </summary>
   internal static bool Equals(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}

public sealed record SelectionListConfusionCell(string ExpectedProcessKey, string ActualProcessKey, int Count);
/// <summary>
/// AutoMatchCoverage is the share of the label's supported rows that were auto-matched, and
/// AutoMatchPrecision the share of its auto-match predictions that were process-correct.
/// </summary>
public sealed record SelectionListClassMetrics(string ProcessKey, int Support, int TopOneCorrect, double Precision, double Recall, double F1, int AutoMatchPredictions, double AutoMatchPrecision, double AutoMatchCoverage);
