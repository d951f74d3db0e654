/*
 * Diagnostic output choices: disabled, CSV, JSON Lines, or both formats.
 */
namespace CEActExtraction.Settings.ExtractionTypes.SelectionList
{
    public enum SelectionListDiagnosticOutputMode : int
    {
        Disabled,
        Csv,
        JsonLines,
        Both
    }
}
