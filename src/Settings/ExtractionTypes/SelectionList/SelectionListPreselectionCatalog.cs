namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>Preselection rules deployed beside a catalog, read from JSON.</summary>
public sealed class SelectionListPreselectionCatalog
{
    /// <summary>Identity of the deployed rule set, copied to every result.</summary>
    public string PreselectionId { get; set; }
    public string PreselectionVersion { get; set; }
    /// <summary>External sources the rules cite by SourceId.</summary>
    public List<SelectionListPreselectionSource> Sources { get; set; } = new();
    public List<SelectionListPreselectionRule> Rules { get; set; } = new();
    public SelectionListPreselectionScoring Scoring { get; set; } = new();
    /// <summary>Optional hashed calibration model.</summary>
    public SelectionListHashedCalibration Calibration { get; set; }
}
