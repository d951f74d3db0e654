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
    /// Paste mode handed down the copy/paste chain: NewName adds and reuses a same-named item,
    /// NewNumberedName adds under a new (numbered) name, Overwrite replaces the existing item.
    /// </summary>
    public enum RulePasteLogic
    {
        NewName = 0,
        NewNumberedName = 1,
        Overwrite = 2,
    }
}
