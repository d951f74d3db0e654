namespace CECommon
{
    /// <summary>Process-wide state set by the host.</summary>
    public static class Global
    {
        public static ExecutingAssembly ExecutingAssembly { get; set; }
        public static bool IsDesignerModeAdvanced { get; set; }
        public static bool IsSpacyInitialized { get; set; }
        /// <summary>Old id to new id, filled while pasting; the host clears it between pastes.</summary>
        public static Dictionary<Guid, Guid> UpdatedStoredIds { get; } = new Dictionary<Guid, Guid>();
    }

    /// <summary>The host program that runs the code.</summary>
    public enum ExecutingAssembly
    {
        Service,
        Builder,
        CEManager,
        Designer,
        DocumentWorker,
        Job,
        OcrServer,
        IntellisortProcessPdfsIpe,
        Recognition,
        ActRoute,
    }

    public enum MigrationProperties { Value, Path, AppPath }

    /// <summary>
    /// Rewrites stored paths and values when a project is migrated: a value that equals an old value, or a path
    /// (the default) that is an old root or lies under it, gets the new one.
    /// </summary>
    public class ConfigMigration
    {
        public Dictionary<string, string> Replacements { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Migrate(string value, MigrationProperties property = MigrationProperties.Path)
        {
            if (string.IsNullOrEmpty(value)) return value;
            foreach (var pair in Replacements)
            {
                if (property == MigrationProperties.Value ? value.Equals(pair.Key, StringComparison.OrdinalIgnoreCase) : value.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase)
                    && (value.Length == pair.Key.Length || Path.EndsInDirectorySeparator(pair.Key) || value[pair.Key.Length] is '/' or '\\'))
                    return pair.Value + value.Substring(pair.Key.Length);
            }
            return value;
        }
    }

    /// <summary>
    /// Paste mode handed down the copy/paste chain. Each class names the three actions its own
    /// way: the first group adds and reuses a same-named item, the second adds under a new
    /// (numbered) name, the third replaces the existing item.
    /// </summary>
    public enum RulePasteLogic
    {
        NewName = 0, PasteAsNew = 0, Add = 0, Ignore = 0, Complete = 0, NewItemIdAdd = 0, ReusePattern = 0, New = 0,
        UseExistingOrCreateNew = 0, None = 0, RulePasteIntoDuplicate = 0, Default = 0, Keep = 0, KeepBothIds = 0,
        OverwriteWithNew = 0, OverwriteOrAddID = 0, AddDuplicate = 0,

        NewNumberedName = 1, MergeMissingItems = 1, Create = 1, AddNew = 1, UpdateReferences = 1, NewItemIdAddUnique = 1,
        AppendNewPatterns = 1, Copy = 1, AlwaysCreateNew = 1, CopyIncludingReferences = 1, RulePasteAsReference = 1,
        DuplicateIdOnToo = 1, RenameNewIds = 1, KeepExisting = 1, NewId = 1, AssignNewName = 1, AddPasteToNew = 1,
        CopyNew = 1, CreateNew = 1,

        Overwrite = 2, MergeReplaceItems = 2, Replace = 2, SameItemIdReplace = 2, OverwritePatterns = 2, OverwriteExisting = 2,
        ReplaceDatabase = 2, RulePasteOverride = 2, UpdateData = 2, OnlyWhenNone = 2, ReplaceOriginalIds = 2, OverwriteSource = 2,
    }
}
