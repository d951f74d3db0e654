using CECommon.Interfaces;
using CECommon.Structures;

namespace RunExtraction
{
    /// <summary>The host's batch: one document per file, one medium each, the mail text and batch import fields given, no document types.</summary>
    public class BatchProcess : IDocumentProcess, ISelectedWorkflow
    {
        public BatchProcess(IEnumerable<string> files, bool ignoreErrorDocuments)
        {
            IgnoreErrorDocuments = ignoreErrorDocuments;
            foreach (var file in files)
            {
                var doc = new WorkflowDocument(Path.GetFullPath(file), Path.GetFileName(file));
                doc.Media.Add(new Medium { FileName = doc.StoredFullName });
                AllExportDocuments.Add(doc);
            }
        }

        /// <summary>
        /// The batch of the command line after the settings file: its files, and what a mail import gives the
        /// batch (--subject TEXT, --body FILE, --body-html FILE, --import Name=Value, repeatable).
        /// </summary>
        public static BatchProcess FromArgs(IList<string> args)
        {
            var files = new List<string>();
            var info = new ImportInfo();
            var imports = new List<ImportField>();
            for (int i = 0; i < args.Count; i++)
                switch (args[i])
                {
                    case "--subject": info.Subject = args[++i]; break;
                    case "--body": info.Body = File.ReadAllText(args[++i]); break;
                    case "--body-html": info.BodyHtml = File.ReadAllText(args[++i]); break;
                    case "--import": var pair = args[++i].Split('=', 2); imports.Add(new ImportField { Name = pair[0], Value = pair.ElementAtOrDefault(1) }); break;
                    default: if (!args[i].StartsWith("--")) files.Add(args[i]); break;
                }
            var batch = new BatchProcess(files, args.Contains("--ignore-error-documents")) { Info = info };
            batch.ImportBatchFields.AddRange(imports);
            return batch;
        }

        public bool IgnoreErrorDocuments { get; }
        public List<WorkflowDocument> AllExportDocuments { get; } = new List<WorkflowDocument>();
        public List<WorkflowDocument> CurrentExportDocuments => AllExportDocuments;
        public List<WorkflowDocument> AllDocumentsAllLevels => AllExportDocuments;
        public List<WorkflowDocument> AllExportDocumentsError => AllExportDocuments.Where(d => d.DocumentState.State == DocumentState.DocumentStates.error).ToList();
        public WorkflowDocument SelectedDocument { get; set; }
        public ISelectedWorkflow ISelectedWorkflow => this;
        public int ProcessId => 1;
        public List<IAssignableDocumentType> CurrentAssignedDocumentTypes { get; } = new List<IAssignableDocumentType>();
        public List<IAssignableDocumentType> AssignableDocumentTypes { get; } = new List<IAssignableDocumentType>();
        public List<ImportField> ImportBatchFields { get; } = new List<ImportField>();
        public ImportInfo Info { get; private set; } = new ImportInfo();
        IImportInfo IDocumentProcess.Info => Info;
        public List<WorkflowDocument> OriginalImportedFiles => AllExportDocuments;
        public ExtractionResults ExtractionResults { get; set; } = new ExtractionResults();
        public IAccount Account => null;
        public List<ILocator> StoredLocators { get; } = new List<ILocator>();

        /// <summary>
        /// One alternative over the zone of the alternatives (the person locator's overlapping hits of a line): their
        /// words once each, left to right, joined with the first separator, with their average confidence.
        /// </summary>
        public IAlternative MergeAlternatives(List<IAlternative> alternatives, List<string> separators)
        {
            var line = new OcrLine { Words = alternatives.SelectMany(a => a.Line.Words).Distinct().OrderBy(w => w.Left).ToList() };
            return new Alternative { Value = string.Join(separators?.FirstOrDefault() ?? " ", line.Words.Select(w => w.Text)), Confidence = alternatives.Average(a => a.Confidence), Line = line };
        }
    }
}
