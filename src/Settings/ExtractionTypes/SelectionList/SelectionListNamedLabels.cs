/*
 * Matches free-text labels to catalog entries by comparing normalized text, ignoring case. Resolve
 * first finds the single main process whose selection-list title and official title both match. It
 * then looks for an optional work process only among that process's subprocesses. When no entry
 * matches, or more than one does, the code throws InvalidDataException naming the source line.
 */
using System.Text.RegularExpressions;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>
/// Resolves a named label to a main process and, optionally, one of its work processes.
/// </summary>
public static class SelectionListNamedLabels
{
    /// <summary>
    /// Null becomes empty, text is put into compatibility form KC, whitespace runs collapse to one
    /// space, and the ends are trimmed, so " Foo\t\n Bar " becomes "Foo Bar".
    /// </summary>
    public static string Normalize(string value) => Regex.Replace((value ?? "").Normalize(System.Text.NormalizationForm.FormKC), "\\s+", " ").Trim();
    private static bool Same(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    public static (SelectionListProcess Process, SelectionListSubprocess? Work) Resolve(SelectionListCatalog catalog, string selectionList, string mainProcess, string? workProcess, int line)
    {
        var process = ResolveMainProcess(catalog, selectionList, mainProcess, line);
        return (process, ResolveWorkProcess(process, workProcess, line));
    }

    public static SelectionListProcess ResolveMainProcess(SelectionListCatalog catalog, string selectionList, string mainProcess, int line)
    {
        if (string.IsNullOrWhiteSpace(selectionList) || string.IsNullOrWhiteSpace(mainProcess))
            throw new InvalidDataException($"Line {line}: Selectielijst and Hoofdproces are required.");
        // Both titles must match, so the same main-process title can appear under different
        // selection lists.
        var matches = catalog.Processes.Where(p => Same(p.SelectionListTitle, selectionList) && Same(p.Official.Title, mainProcess)).ToArray();
        // Zero matches report unknown and several report ambiguous, so the result is always
        // exactly one process.
        if (matches.Length != 1) throw new InvalidDataException($"Line {line}: {(matches.Length == 0 ? "unknown" : "ambiguous")} Selectielijst/Hoofdproces '{selectionList}' / '{mainProcess}'.");
        return matches[0];
    }

    public static SelectionListSubprocess? ResolveWorkProcess(SelectionListProcess parent, string? workProcess, int line)
    {
        // A blank work process means a main-process-only label, so it returns null instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(workProcess)) return null;
        var matches = parent.Subprocesses.Where(p => Same(p.Name, workProcess)).ToArray();
        if (matches.Length != 1) throw new InvalidDataException($"Line {line}: {(matches.Length == 0 ? "unknown" : "ambiguous")} Werkproces '{workProcess}' within '{parent.SelectionListTitle}' / '{parent.Official.Title}'. Use an exact catalog work-process name, or leave Werkproces empty for a main-process-only label.");
        return matches[0];
    }
}
