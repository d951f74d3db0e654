using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/*
 * SelectionListPreselectionScoring.cs
 *
 * Purpose:
 *   Holds the caps and guards applied to evidence matched against OCR text.
 */

/// <summary>
/// Deployment-controlled influence around the denominator scorer.
/// </summary>
public sealed class SelectionListPreselectionScoring
{
    /// <summary>Maximum cumulative boost for individual selection lists.</summary>
    public double SelectionListBoostCap { get; set; } = 6.0;

    /// <summary>Maximum cumulative boost for individual processes.</summary>
    public double ProcessBoostCap { get; set; } = 12.0;

    /// <summary>Need at least this raw denominator score before evidence can restrict processes.</summary>
    public double HardFilterThreshold { get; set; }

    /// <summary>Need at least this top-two denominator margin before evidence can restrict processes.</summary>
    public double HardFilterMinimumMargin { get; set; } = 0.25;

    /// <summary>Minimum number of distinct evidence groups before restricting processes.</summary>
    public int HardFilterMinimumDistinctGroups { get; set; } = 1;

    /// <summary>Minimum number of matching rules before restricting processes.</summary>
    public int HardFilterMinimumRules { get; set; } = 1;
}
