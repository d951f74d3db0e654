/*
 * Holds a loaded catalog together with its file path, hash, last write time and length.
 */
using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public sealed class SelectionListCatalogSnapshot
{
    public required SelectionListCatalog Catalog { get; init; }
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public required DateTime LastWriteTimeUtc { get; init; }
    public required long Length { get; init; }
}
