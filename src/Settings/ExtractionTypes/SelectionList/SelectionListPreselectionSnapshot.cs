using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/*
 * SelectionListPreselectionSnapshot.cs
 *
 * Purpose:
 *   Holds one immutable version of the deployed preselection catalog.
 */

/// <summary>
/// One catalog plus its deployed-file identity.
/// </summary>
public sealed class SelectionListPreselectionSnapshot
{
    /// <summary>Immutable catalog contents.</summary>
    public required SelectionListPreselectionCatalog Catalog { get; init; }

    /// <summary>Full source path.</summary>
    public required string Path { get; init; }

    /// <summary>Content hash of the deployed file.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Last write time of the deployed file.</summary>
    public required DateTime LastWriteTimeUtc { get; init; }

    /// <summary>Length of the deployed file.</summary>
    public required long Length { get; init; }
}
