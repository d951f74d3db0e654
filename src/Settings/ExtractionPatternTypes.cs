/*
 * Pattern scopes, each with display text in its Description attribute; All, value 0, ignores
 * patterns entirely.
 */
using System.ComponentModel;

namespace CEActExtraction.Settings
{
    public enum ExtractionPatternTypes : int
    {
        [Description("All - Patterns are ignored")]
        All = 0,
        [Description("Locator")]
        Locator = 1,
        [Description("ExtractionField")]
        ExtractionField = 2,
        [Description("Original filename")]
        FileName = 3,
        [Description("Origin")]
        Origin = 4
    }
}
