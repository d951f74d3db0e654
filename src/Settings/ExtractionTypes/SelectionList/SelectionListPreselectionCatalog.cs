namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>Preselection rules deployed beside a catalog, read from JSON.</summary>
public sealed class SelectionListPreselectionCatalog
{
    public List<SelectionListPreselectionRule> Rules { get; set; } = new();
    public SelectionListPreselectionScoring Scoring { get; set; } = new();
    /// <summary>Optional hashed calibration model.</summary>
    public SelectionListHashedCalibration Calibration { get; set; }
}
