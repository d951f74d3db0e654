using System.Xml;
using CEActExtraction;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActRecognition.Settings;
using CEActRouting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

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
        }

        /// <summary>Loads the databases, locators and the extraction profile of a project settings file.</summary>
        public static ExtractionSettings LoadProject(string settingsFile)
        {
            var xml = new XmlDocument();
            xml.Load(settingsFile);
            var root = xml.DocumentElement;
            var projectId = root.LoadGuid("ProjectId", true);
            ProjectsCollection.ProjectFolders[projectId] = Path.GetDirectoryName(Path.GetFullPath(settingsFile));

            DatabasesCollection.LoadFromXml(root, false, projectId, true);
            LocatorsCollection.LoadFromXml(root, false, projectId, true);
            var profile = (ExtractionSettings)new ExtractionSettings().LoadFromXml(root.SelectSingleNode("Profiles/" + typeof(ExtractionSettings).FullName), true);
            profile.ProjectId = projectId;
            return profile;
        }

        /// <summary>What the locators, the databases and the profile report about their own settings.</summary>
        public static List<ValidateResult> Validate(ExtractionSettings profile) =>
            LocatorsCollection.ValidateAllItems().Concat(DatabasesCollection.ValidateAllItems(CancellationToken.None)).Concat(profile.Validate()).ToList();

        public static void Run(ExtractionSettings profile, BatchProcess batch, IProgress<ProgressMessage> progress)
        {
            AddMailHeaderTexts(batch);
            new Extractor(progress, batch.ProcessId, CancellationToken.None) { IgnoreScripts = true }.Execute(batch, profile, null);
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
