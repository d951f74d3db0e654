using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>
/// One reviewable set of textual indicators declared by a source.
/// </summary>
public sealed class SelectionListPreselectionRule
{
    /// <summary>Stable administrative rule identifier for audits and confidential logs.</summary>
    public string? RuleId { get; set; }

    /// <summary>Human explanation of the rule.</summary>
    public string? Description { get; set; }

    /// <summary>Independent evidence group, such as law, guidance or structured evidence.</summary>
    public string? Group { get; set; }

    /// <summary>External sources that justify this rule.</summary>
    public List<string> SourceIds { get; set; } = new();

    /// <summary>Indicators checked for this rule.</summary>
    public List<SelectionListPreselectionSignal> Signals { get; set; } = new();

    /// <summary>List or process scoring adjustments emitted by this rule.</summary>
    public List<SelectionListPreselectionTarget> Targets { get; set; } = new();

    /// <summary>Minimum count of signal matches needed for a match.</summary>
    public int MinimumSignalMatches { get; set; }

    /// <summary>Permit this rule to narrow lists or processes.</summary>
    public bool AllowHardFilter { get; set; }

    /// <summary>Require all co-occurring indicators to come from the same OCR page.</summary>
    public bool RequireSamePage { get; set; }

    /// <summary>Maximum token distance between matched indicators.</summary>
    public int MaximumSignalSpan { get; set; }
}
