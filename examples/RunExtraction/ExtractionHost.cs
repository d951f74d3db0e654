using System.Xml;
using CEActExtraction;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActRecognition.Settings;
using CEActRouting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScripting;

namespace RunExtraction
{
    /// <summary>The workflow host's part: load a project's settings, check them, run the extraction activity on a batch.</summary>
    public static class ExtractionHost
    {
        /// <summary>The OCR profile of a locator that names none; as the built-in default it is rejected where a locator needs OCR.</summary>
        private static readonly OcrSettings defaultOcrProfile = new OcrSettings { Id = new Guid("0C0C0C0C-0000-0000-0000-000000000001"), Name = "Default", IsDefault = true };

        static ExtractionHost()
        {
            FormatLocator.GetExtractionOcrSettings += id => defaultOcrProfile;
            // The workflow service: scripts run from the project's compiled scripting assembly.
            Global.ExecutingAssembly = ExecutingAssembly.Service;
            Global.IsDesignerModeAdvanced = false;
        }

        /// <summary>
        /// Loads the databases, locators and the extraction profile of a project settings file, and
        /// opens its scripts: the folder named like the settings file without its extension.
        /// </summary>
        public static ExtractionSettings LoadProject(string settingsFile)
        {
            var xml = new XmlDocument();
            xml.Load(settingsFile);
            var root = xml.DocumentElement;
            var projectId = root.LoadGuid("ProjectId", true);
            ProjectsCollection.ProjectFolders[projectId] = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
            Scripting.Open(Path.ChangeExtension(Path.GetFullPath(settingsFile), null), projectId);

            DatabasesCollection.LoadFromXml(root, false, projectId, true);
            LocatorsCollection.LoadFromXml(root, false, projectId, true);
            var profile = (ExtractionSettings)new ExtractionSettings().LoadFromXml(root.SelectSingleNode("Profiles/" + typeof(ExtractionSettings).FullName), true);
            profile.ProjectId = projectId;
            return profile;
        }

        /// <summary>What the locators and the profile report about their own settings.</summary>
        public static List<ValidateResult> Validate(ExtractionSettings profile) =>
            LocatorsCollection.ValidateAllItems().Concat(profile.Validate()).ToList();

        public static void Run(ExtractionSettings profile, BatchProcess batch, IProgress<ProgressMessage> progress) =>
            new Extractor(progress, batch.ProcessId, CancellationToken.None).Execute(batch, profile, null);
    }
}
