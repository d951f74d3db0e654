using System.Xml;
using CEActExtraction;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CEActRouting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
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

        /// <summary>
        /// The zone profiles of the loaded settings file, by id, and the built-in default of each kind, given for an
        /// empty id and under the default ids a new text field holds; validation treats them as no profile set.
        /// </summary>
        private static readonly Dictionary<Guid, OcrZoneSettings> ocrZoneProfiles = new Dictionary<Guid, OcrZoneSettings>();
        private static readonly Dictionary<Guid, IcrSettings> icrProfiles = new Dictionary<Guid, IcrSettings>();
        private static readonly Dictionary<Guid, OmrSettings> omrProfiles = new Dictionary<Guid, OmrSettings>();
        private static readonly Dictionary<Guid, BarcodeZoneSettings> barcodeZoneProfiles = new Dictionary<Guid, BarcodeZoneSettings>();
        private static readonly Dictionary<Guid, CleanupAdvancedSettings> cleanupProfiles = new Dictionary<Guid, CleanupAdvancedSettings>();
        private static readonly OcrZoneSettings defaultOcrZoneProfile = new OcrZoneSettings { Id = new Guid("B25B2770-5A14-492B-B0C4-92ACA84EC563"), Name = "Default", IsDefault = true };
        private static readonly IcrSettings defaultIcrProfile = new IcrSettings { Id = new Guid("FE2CC44D-5D29-4D7D-8939-45C0E4C73760"), Name = "Default", IsDefault = true };
        private static readonly OmrSettings defaultOmrProfile = new OmrSettings { Id = new Guid("0C0C0C0C-0000-0000-0000-000000000002"), Name = "Default", IsDefault = true };
        private static readonly BarcodeZoneSettings defaultBarcodeZoneProfile = new BarcodeZoneSettings { Id = new Guid("0C0C0C0C-0000-0000-0000-000000000003"), Name = "Default", IsDefault = true };
        private static readonly CleanupAdvancedSettings defaultCleanupProfile = new CleanupAdvancedSettings { Id = new Guid("0C0C0C0C-0000-0000-0000-000000000004"), Name = "Default", IsDefault = true };

        static ExtractionHost()
        {
            FormatLocator.GetExtractionOcrSettings += id => id == Guid.Empty || id == defaultOcrProfile.Id ? defaultOcrProfile : ocrProfiles.GetValueOrDefault(id);
            BarcodeLocator.GetExtractionBarcodeSettings += id => barcodeProfiles.GetValueOrDefault(id);
            RecognitionProfileSet.GetOcrZoneSettings += id => Profile(ocrZoneProfiles, defaultOcrZoneProfile, id);
            ZoneLocatorRegField.GetOcrZoneSettings += id => Profile(ocrZoneProfiles, defaultOcrZoneProfile, id);
            RecognitionProfileSet.GetIcrSettings += id => Profile(icrProfiles, defaultIcrProfile, id);
            ZoneLocatorOmrField.GetOmrSettings += id => Profile(omrProfiles, defaultOmrProfile, id);
            ZoneLocatorBarcodeField.GetBarcodeZoneSettings += id => Profile(barcodeZoneProfiles, defaultBarcodeZoneProfile, id);
            ZoneLocator.GetImageCleanupAdvancedSettings += id => Profile(cleanupProfiles, defaultCleanupProfile, id);
            // The workflow service: scripts run from the project's compiled scripting assembly.
            Global.ExecutingAssembly = ExecutingAssembly.Service;
            Global.IsDesignerModeAdvanced = false;
        }

        /// <summary>The profile of that id; the default for an empty id or the default's id.</summary>
        private static T Profile<T>(Dictionary<Guid, T> profiles, T defaultProfile, Guid id) where T : SettingsProfile =>
            id == Guid.Empty || id == defaultProfile.Id ? defaultProfile : profiles.GetValueOrDefault(id);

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
            LoadProfiles(root, ocrZoneProfiles);
            LoadProfiles(root, icrProfiles);
            LoadProfiles(root, omrProfiles);
            LoadProfiles(root, barcodeZoneProfiles);
            LoadProfiles(root, cleanupProfiles);
            DatabasesCollection.LoadFromXml(root, false, projectId, true);
            LocatorsCollection.LoadFromXml(root, false, projectId, true);
            var profile = (ExtractionSettings)new ExtractionSettings().LoadFromXml(root.SelectSingleNode("Profiles/" + typeof(ExtractionSettings).FullName), true);
            profile.ProjectId = projectId;
            return profile;
        }

        /// <summary>Replaces the profiles held with the settings file's profiles of that type.</summary>
        private static void LoadProfiles<T>(XmlElement root, Dictionary<Guid, T> profiles) where T : SettingsProfile, new()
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
            AddMailHeaderTexts(batch);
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

        /// <summary>
        /// A mail-header locator reads the text result that the workflow's recognition step left on a medium for
        /// the locator's OCR profile; here that result is the text layer of a PDF.
        /// </summary>
        private static void AddMailHeaderTexts(BatchProcess batch)
        {
            foreach (var profileId in LocatorsCollection.MailHeaderLocators.Cast<MailHeaderLocator>().Select(l => l.OcrSettingsId).Distinct())
                foreach (var medium in batch.AllExportDocuments.SelectMany(d => d.Media).Where(m => !m.OcrResults.Any(r => r.ProfileId == profileId) && new PdfReader().IsPdfImageAndText(m.FileName)))
                {
                    var text = new PdfReader().ExtractWords(medium.FileName, true);
                    text.ProfileId = profileId;
                    medium.OcrResults.Add(text);
                }
        }
    }
}
