using CECommon.Interfaces;
using CECommon.Structures;

namespace RunExtraction
{
    /// <summary>The host's batch: one document per file, one medium each, no mail, import fields or document types.</summary>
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
        public IImportInfo Info { get; } = new ImportInfo();
        public List<WorkflowDocument> OriginalImportedFiles => AllExportDocuments;
        public ExtractionResults ExtractionResults { get; set; } = new ExtractionResults();
        public IAccount Account => null;
        public List<ILocator> StoredLocators { get; } = new List<ILocator>();

        /// <summary>Joins the alternatives' values with the first separator, on the first alternative's page.</summary>
        public IAlternative MergeAlternatives(List<IAlternative> alternatives, List<string> separators) => new Alternative
        {
            Value = string.Join(separators?.FirstOrDefault() ?? " ", alternatives.Select(a => a.Value)),
            Confidence = alternatives.Average(a => a.Confidence),
            Line = alternatives.First().Line,
        };
    }
}
