namespace CEActRouting.Settings
{
    public static class ProjectsCollection
    {
        /// <summary>Folder of each loaded project, set by the host; relative paths are resolved against it.</summary>
        public static Dictionary<Guid, string> ProjectFolders { get; } = new Dictionary<Guid, string>();

        /// <summary>Full path of a project-relative path (dictionary files, model folders, templates).</summary>
        public static string ParseRelativePath(string path, Guid projectId)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            if (Path.IsPathRooted(path)) return path;
            return Path.GetFullPath(Path.Combine(ProjectFolders.TryGetValue(projectId, out var folder) ? folder : Directory.GetCurrentDirectory(), path));
        }
    }
}
