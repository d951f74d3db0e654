/*
 * Reads a catalog or preselection JSON file into a snapshot. The snapshot pairs the parsed object
 * with the file's full path, the lowercase SHA-256 of its bytes, its last write time and its
 * length. Each method reads the bytes once, so the hash and length describe exactly what was
 * parsed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public static class SelectionListCatalogLoader
{
    /// <summary>
    /// Property names match in any case, and JSON comments are skipped when parsing. Comments still
    /// change the hash, because it is taken over the raw bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    /// <summary>Reads a catalog JSON file together with its path, content hash, write time and length.</summary>
    public static SelectionListCatalogSnapshot Load(string path)
    {
        var file = new FileInfo(path);
        // A missing file throws here. Because the hash covers the bytes, a change to whitespace or
        // comments alone also changes the hash.
        var bytes = File.ReadAllBytes(file.FullName);
        return new SelectionListCatalogSnapshot
        {
            Catalog = JsonSerializer.Deserialize<SelectionListCatalog>(bytes, Options),
            Path = file.FullName,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            LastWriteTimeUtc = file.LastWriteTimeUtc,
            Length = bytes.LongLength,
        };
    }

    /// <summary>Reads a preselection JSON file the same way.</summary>
    public static SelectionListPreselectionSnapshot LoadPreselection(string path)
    {
        var file = new FileInfo(path);
        var bytes = File.ReadAllBytes(file.FullName);
        return new SelectionListPreselectionSnapshot
        {
            Catalog = JsonSerializer.Deserialize<SelectionListPreselectionCatalog>(bytes, Options),
            Path = file.FullName,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            LastWriteTimeUtc = file.LastWriteTimeUtc,
            Length = bytes.LongLength,
        };
    }
}
