using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>
/// Source-derived value matched inside named channels.
/// </summary>
public sealed class SelectionListPreselectionSignal
{
    /// <summary>Stable signal identifier.</summary>
    public string? SignalId { get; set; }

    /// <summary>Keyword, short phrase or date pattern.</summary>
    public string? Value { get; set; }

    /// <summary>OCR channels that may satisfy this signal.</summary>
    public List<string> Channels { get; set; } = new();

    /// <summary>How Value is matched.</summary>
    public string MatchMode { get; set; } = "exactPhrase";
}

/// <summary>
/// Score contribution for a selection list or process.
/// </summary>
public sealed class SelectionListPreselectionTarget
{
    /// <summary>Selection-list identifier.</summary>
    public string? SelectionListId { get; set; }

    /// <summary>Optional process key.</summary>
    public string? ProcessKey { get; set; }

    /// <summary>Evidence weight.</summary>
    public double Weight { get; set; } = 1.0;
}
