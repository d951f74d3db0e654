/*
 * Pairs each chosen file with a golden-set row, reads its text and builds a preview of importable
 * documents, skip notes and errors. A file is matched by its path relative to the document root,
 * or else by a filename that is unique among both the rows and the chosen files. Each row may
 * claim one document only. Identical texts are then checked for conflicting labels, and rows that
 * were never claimed are reported as skipped.
 */
using CESelectionListBuilder;
using CESelectionListModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;

namespace CEActExtraction.Settings.ExtractionTypes;

public sealed class SelectionListModelImportPreview
{
    public List<ImportDocument> Documents { get; } = new();
    public List<string> Skipped { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Any error blocks the import, even when other documents were read.
    /// </summary>
    public bool CanImport => Documents.Count > 0 && Errors.Count == 0;
    /// <summary>
    /// Number of documents per label.
    /// </summary>
    public Dictionary<string, int> Counts => Documents.GroupBy(d => d.Label).ToDictionary(g => g.Key, g => g.Count());
}

public static class SelectionListModelImport
{
    public static SelectionListModelImportPreview Prepare(IEnumerable<string> files,
        string documentRoot, SelectionListGoldenSet golden, string role,
        Func<string, string> readText, CancellationToken ct,
        Func<string, IReadOnlyDictionary<int, string>>? readPages = null)
    {
        // The role must be one of the dataset store's roles before anything is read.
        if (!DatasetStore.Roles.Contains(role)) throw new ArgumentException("Invalid dataset role.");
        var preview = new SelectionListModelImportPreview();
        foreach (var duplicate in golden.DuplicateRows)
            preview.Skipped.Add($"Identical duplicate CSV row {duplicate.Key} merged with row {duplicate.Value}; document exported once.");
        // Full paths are deduplicated and sorted case-insensitively, so the order is stable and
        // decides which file reaches a shared row first.
        var paths = files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        // Counts how often each filename appears among the chosen files, for the ambiguity test
        // below.
        var nameCounts = paths.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var matches = new HashSet<int>();
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            // Without a document root this stays null, so no row can match by relative path and
            // only filename matching is tried.
            string? relative = string.IsNullOrWhiteSpace(documentRoot) ? null : Path.GetRelativePath(documentRoot, path).Replace('\\', '/');
            var row = golden.Rows.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.RelativePath) && string.Equals(r.RelativePath.Replace('\\', '/').TrimStart('/'), relative, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                var rows = golden.Rows.Where(r => string.IsNullOrWhiteSpace(r.RelativePath) && string.Equals(r.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)).ToList();
                // For example, with a/x.pdf and b/x.pdf both chosen and one path-less row x.pdf,
                // the count is 2, so both files fail rather than guess.
                if (rows.Count > 0 && (rows.Count != 1 || nameCounts[Path.GetFileName(path)] != 1)) { preview.Errors.Add("Ambiguous filename; provide RelativePath: " + Path.GetFileName(path)); continue; }
                row = rows.SingleOrDefault();
            }
            if (row == null || row.Ignore) { preview.Skipped.Add("No usable golden label: " + (relative ?? Path.GetFileName(path))); continue; }
            // The row's line number is recorded when it matches. A second file that reaches the
            // same row is an error.
            if (!matches.Add(row.LineNumber)) { preview.Errors.Add("Golden row matches multiple documents: " + row.LineNumber); continue; }
            // Rows skipped here are still recorded as matched, so they are not reported again as
            // missing.
            if (role == "training" && row.ExpectedProcessKey == "__SELECTIONLIST_UNMATCHED__") { preview.Skipped.Add("Unmatched excluded from training (negative examples are only used for calibration or test): " + (relative ?? path)); continue; }
            try
            {
                var pages = readPages?.Invoke(path);
                // Per-page text, when the reader returns it, is joined and kept with the document.
                // Otherwise the plain text reader is used.
                string text = pages != null ? ModelCatalogMatcher.Text(pages) : readText(path);
                if (string.IsNullOrWhiteSpace(text)) { preview.Skipped.Add("No readable text: " + row.FileName); continue; }
                preview.Documents.Add(new ImportDocument(text, row.ExpectedProcessKey, relative ?? path,
                    row.GroupId, pages, row.ExpectedWorkProcessKey));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { preview.Errors.Add("Could not extract " + row.FileName + ": " + ex.Message); }
        }
        foreach (var conflict in preview.Documents.GroupBy(d => DatasetStore.Fingerprint(d.Text)))
        {
            // Identical texts pass when they share one label and at most one non-empty work key.
            // Work keys W1 and empty pass, but W1 and W2 fail.
            if (conflict.Select(d => d.Label).Distinct().Count() <= 1)
            {
                var nonEmptyWorkKeys = conflict.Select(d => d.WorkProcessKey).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
                if (nonEmptyWorkKeys.Count <= 1)
                    continue;
            }
            preview.Errors.Add("Identical document text has conflicting golden labels: " + string.Join("; ", conflict.Select(d => "'" + d.Source + "' => " + d.Label)) + ". Correct the golden labels or exclude the conflicting documents from this export.");
        }
        foreach (var row in golden.Rows.Where(r => !r.Ignore && !matches.Contains(r.LineNumber))) preview.Skipped.Add("Golden document not found: " + row.FileName);
        return preview;
    }
}
