using System.Collections.Generic;

namespace CEActExtraction.Settings.ExtractionTypes;

/// <summary>
/// Immutable record of a single selection-list script run.
/// </summary>
public sealed record SelectionListScriptAudit(
    string              Fingerprint,
    string[]            ChangedFields,
    IReadOnlyDictionary<string, string> Before,
    IReadOnlyDictionary<string, string> After,
    bool                ScriptAcceptance
);
