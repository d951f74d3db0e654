namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/*
 * SelectionListPreselectionResult.cs
 *
 * Purpose:
 *   Transient, in-memory result of applying recognition guidance.
 */

/// <summary>
/// Scores and restrictions produced before ordinary selection-list scoring.
/// </summary>
public sealed class SelectionListPreselectionResult
{
    /// <summary>True when a hard filter was applied.</summary>
    public bool HardFilterApplied { get; init; }

    /// <summary>Allowed selection-list identifiers when hard filtering is applied.</summary>
    public HashSet<string> AllowedSelectionListIds { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Boosts for selection lists.</summary>
    public Dictionary<string, double> SelectionListScores { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Boosts for processes.</summary>
    public Dictionary<string, double> ProcessScores { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Matched rules.</summary>
    public List<SelectionListPreselectionMatch> MatchedRules { get; init; } = new();

    /// <summary>Per-rule effects retained for tracing.</summary>
    public List<SelectionListPreselectionContribution> Contributions { get; init; } = new();
}

/// <summary>One rule that matched.</summary>
public sealed class SelectionListPreselectionMatch
{
    /// <summary>Stable rule identifier from the deployment catalog.</summary>
    public string? RuleId { get; init; }

    /// <summary>Evidence group of the rule.</summary>
    public string? Group { get; init; }

    /// <summary>True when the matching rule was eligible for process restriction.</summary>
    public bool AllowHardFilter { get; init; }

    /// <summary>Signal identifiers that matched for this rule.</summary>
    public List<string> MatchedSignalIds { get; init; } = new();

    /// <summary>OCR channels where the matching indicators appeared.</summary>
    public List<string> Channels { get; init; } = new();
}

/// <summary>One target affected by one rule match.</summary>
public sealed class SelectionListPreselectionContribution
{
    /// <summary>Rule that contributed this effect.</summary>
    public string? RuleId { get; init; }

    /// <summary>Evidence group of the contributing rule.</summary>
    public string? Group { get; init; }

    /// <summary>Selection-list key to boost.</summary>
    public string? SelectionListId { get; init; }

    /// <summary>Process key to boost or use for hard filtering.</summary>
    public string? ProcessKey { get; init; }

    /// <summary>Configured evidence weight before caps are applied.</summary>
    public double Weight { get; init; }
}
