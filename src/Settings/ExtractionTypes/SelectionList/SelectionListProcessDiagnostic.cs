/*
 * Diagnostics for one candidate process: its key, stage, optional rank and score, and init-only
 * rule, calibration and signal details that stay null when unset.
 */
namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>Diagnostic details for one Selectielijst process candidate.</summary>
public sealed record SelectionListProcessDiagnostic(string ProcessKey, string Stage, int? Rank = null, double? Score = null)
{
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<SelectionListContextDiagnostic> ContextDiagnostics { get; init; } = [];
    public double? RuleRawScore { get; init; }
    public double? CalibrationScore { get; init; }
    public int? RuleDistinctPositiveSignals { get; init; }
    public int? RuleUniquePositiveSignals { get; init; }
    public int? ContentPositiveSignals { get; init; }
    public bool? RequiredSignalGroupsPresent { get; init; }
}
