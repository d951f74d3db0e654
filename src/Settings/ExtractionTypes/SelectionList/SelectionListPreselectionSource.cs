using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/*
 * SelectionListPreselectionSource.cs
 *
 * Purpose:
 *   Records external evidence used to justify keywords, dates, statutes or rates.
 */

/// <summary>
/// External legislation, guidance or procedure used as documentary evidence.
/// </summary>
public sealed class SelectionListPreselectionSource
{
    /// <summary>Stable citation identifier referenced by one or more rules.</summary>
    public string? SourceId { get; set; }

    /// <summary>Administrative source title.</summary>
    public string? Title { get; set; }

    /// <summary>Version exactly as published.</summary>
    public string? Version { get; set; }

    /// <summary>SHA-256 of the stored copy of the source.</summary>
    public string? Sha256 { get; set; }

    /// <summary>Earliest date from which this source may be used. Free form by design.</summary>
    public string? EffectiveFrom { get; set; }

    /// <summary>Latest known applicability date; blank means not yet superseded.</summary>
    public string? EffectiveTo { get; set; }
}
