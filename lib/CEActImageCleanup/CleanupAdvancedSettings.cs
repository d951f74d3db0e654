using CECommon.Settings;

namespace CEActImageCleanup.Settings
{
    /// <summary>Image-cleanup profile applied before zone recognition.</summary>
    [Serializable]
    public class CleanupAdvancedSettings : SettingsProfile { }
}
