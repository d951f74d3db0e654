/*
 * Computes a fingerprint of selection-list text normalization settings by normalizing stop words
 * and synonyms, serializing them to JSON and hashing the UTF-8 bytes with SHA-256. It also defines
 * a plain row of expected extraction results for one file. Settings that differ only in stop-word
 * order or duplicates yield the same fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public static class SelectionListFeatureNormalization
{
    public static string Fingerprint(SelectionListNormalization normalization)
    {
        // Stop words drop empty results, are deduplicated ignoring case and sorted ordinally, so
        // list order does not matter. Synonyms keep input order, so reordering them changes the
        // fingerprint. The version text is hashed too, so changing it changes every fingerprint.
        var normalized = new
        {
            version = "selectionlist-text-normalization-v1",
            stopWords = normalization.StopWords
                .Select(SelectionListMatcher.Normalize)
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.Ordinal),
            synonyms = normalization.Synonyms
                .Select(synonym => new { from = SelectionListMatcher.Normalize(synonym.From), to = SelectionListMatcher.Normalize(synonym.To) })
                .Where(synonym => synonym.from.Length > 0 && synonym.to.Length > 0)
        };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(normalized));
        // The 32-byte hash becomes a 64-character lowercase hex string.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}

public sealed class SelectionListGoldenRow
{
    public int LineNumber { get; init; }
    public string FileName { get; init; }
    public string RelativePath { get; init; }
    public string ExpectedProcessKey { get; init; }
    public string ExpectedWorkProcessKey { get; init; }
    public string ExpectedWorkProcessId { get; init; }
    /// <summary>
    /// Defaults to empty so a row without subprocess keys never holds null.
    /// </summary>
    public IReadOnlyList<string> ExpectedSubprocessKeys { get; init; } = Array.Empty<string>();
    public string ExpectedSelectionList { get; init; }
    public string ExpectedMainProcess { get; init; }
    public string ExpectedWorkProcess { get; init; }
    public string ExpectedValuationRuleId { get; init; }
    public SelectionListDecisionStatus? ExpectedDecisionStatus { get; init; }
    public bool Ignore { get; init; }
    public string Comment { get; init; }
    public string GroupId { get; init; }
}
