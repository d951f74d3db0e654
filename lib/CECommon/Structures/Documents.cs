using CECommon.Interfaces;

namespace CECommon.Structures
{
    /// <summary>One document of the batch.</summary>
    [Serializable]
    public class WorkflowDocument
    {
        public WorkflowDocument() : this("", "") { }

        public WorkflowDocument(string storedFullName, string originalFileName)
        {
            StoredFullName = storedFullName;
            OriginalFileName = originalFileName;
        }

        public string OriginalFileName { get; set; }
        /// <summary>Path of the stored file; the extension ".none" means skip.</summary>
        public string StoredFullName { get; set; }
        public OriginTypes OriginType { get; set; }
        public List<Medium> Media { get; set; } = new List<Medium>();
        public ExtractionResults ExtractionResults { get; set; } = new ExtractionResults();
        public List<ImportField> ImportFields { get; set; }
        public DocumentState DocumentState { get; set; } = new DocumentState();
        public List<ILocator> ExecutedLocators { get; set; } = new List<ILocator>();
    }

    /// <summary>A page image or file of a document with its recognition results.</summary>
    [Serializable]
    public class Medium
    {
        public string FileName { get; set; }
        public bool IsGenerated { get; set; }
        /// <summary>ProfileId Guid.Empty marks text read from the file itself.</summary>
        public List<OcrResult> OcrResults { get; set; } = new List<OcrResult>();
        public List<ClassifierResult> ClassifierResults { get; set; }
    }

    [Serializable]
    public class ClassifierResult
    {
        public Guid LocatorId { get; set; }
        public string MediaFileName { get; set; }
        public string DocumentType { get; set; }
        /// <summary>Fraction 0..1.</summary>
        public double Confidence { get; set; }
    }

    [Serializable]
    public class ExtractionResults
    {
        public List<IExtractionResult> Results { get; set; } = new List<IExtractionResult>();
    }

    [Serializable]
    public class DocumentState
    {
        public enum DocumentStates { none, error }

        public DocumentStates State { get; set; }
        public string Note { get; set; }
    }

    [Serializable]
    public class ImportField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Mail or batch import data.</summary>
    [Serializable]
    public class ImportInfo : IImportInfo
    {
        public List<WorkflowDocument> Children { get; set; } = new List<WorkflowDocument>();
        public string Body { get; set; } = "";
        public string BodyHtml { get; set; } = "";
        public string Subject { get; set; } = "";
        public object MatchedContainer { get; set; }
        public List<KeyValuePair<string, string>> RuleLocatorPatternMatches { get; set; }
    }
}
