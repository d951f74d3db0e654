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

        /// <summary>The OCR and barcode profiles of the loaded settings file, by id.</summary>
        private static readonly Dictionary<Guid, OcrSettings> ocrProfiles = new Dictionary<Guid, OcrSettings>();
        private static readonly Dictionary<Guid, BarcodeSettings> barcodeProfiles = new Dictionary<Guid, BarcodeSettings>();

        static ExtractionHost()
        {
            FormatLocator.GetExtractionOcrSettings += id => id == Guid.Empty || id == defaultOcrProfile.Id ? defaultOcrProfile : ocrProfiles.GetValueOrDefault(id);
            BarcodeLocator.GetExtractionBarcodeSettings += id => barcodeProfiles.GetValueOrDefault(id);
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

            LoadProfiles(root, ocrProfiles);
            LoadProfiles(root, barcodeProfiles);
            DatabasesCollection.LoadFromXml(root, false, projectId, true);
            LocatorsCollection.LoadFromXml(root, false, projectId, true);
            var profile = (ExtractionSettings)new ExtractionSettings().LoadFromXml(root.SelectSingleNode("Profiles/" + typeof(ExtractionSettings).FullName), true);
            profile.ProjectId = projectId;
            return profile;
        }

        /// <summary>Replaces the profiles held with the settings file's profiles of that type.</summary>
        private static void LoadProfiles<T>(XmlElement root, Dictionary<Guid, T> profiles) where T : BaseRecognitionSettings, new()
        {
            profiles.Clear();
            foreach (XmlNode node in root.SelectNodes("Profiles/" + typeof(T).FullName))
            {
                var profile = (T)new T().LoadFromXml(node, true);
                profiles[profile.Id] = profile;
            }
        }

        /// <summary>What the databases, the locators and the profile report about their own settings.</summary>
        public static List<ValidateResult> Validate(ExtractionSettings profile) =>
            DatabasesCollection.ValidateAllItems(CancellationToken.None).Concat(LocatorsCollection.ValidateAllItems()).Concat(profile.Validate()).ToList();

        /// <summary>
        /// Runs the extraction on the batch; perDocument runs it document by document through the per-document
        /// entry, as a classification step does, which fills document fields only.
        /// </summary>
        public static void Run(ExtractionSettings profile, BatchProcess batch, IProgress<ProgressMessage> progress, bool perDocument = false)
        {
            var extractor = new Extractor(progress, batch.ProcessId, CancellationToken.None);
            if (!perDocument)
                extractor.Execute(batch, profile, null);
            else
            {
                // The service has the project's scripts loaded before a classification step runs
                // its documents (script locators and after-classify scripts look for them loaded).
                Scripting.GetCompilationAssembly(CancellationToken.None).GetAwaiter().GetResult();
                for (int i = 0; i < batch.CurrentExportDocuments.Count; i++)
                    extractor.ExecuteClassExtraction(batch.CurrentExportDocuments[i], batch, profile, null, i + 1);
            }
        }
    }
}
