using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Rule-based selection-list classifier over the SelectionList folder's catalog, preselection
    /// and matcher; its results are SelectionListLocatorResults. Running it and reading model pages
    /// are not joined yet (see README).
    /// </summary>
    [Serializable]
    public class SelectionListLocator : FormatLocator
    {
        public override LocatorTypes LocatorType => LocatorTypes.SelectionList;

        public List<ILocatorField> Fields { get; set; } = new List<ILocatorField>();
        public List<IClassLocatorResult> Results { get; set; } = new List<IClassLocatorResult>();
        public string CatalogPath { get; set; }
        public string PreselectionPath { get; set; }
        public string GoldenSetPath { get; set; }
        public string DiagnosticOutputDirectory { get; set; }

        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false) =>
            throw new NotImplementedException("The selection-list locator is not joined yet");

        /// <summary>1-based page number to page text of the document.</summary>
        public Dictionary<int, string> ReadModelPages(WorkflowDocument document, IReadOnlyList<string> targetText, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, IDocumentProcess docProcess, bool ignorePageRestrictions) =>
            throw new NotImplementedException("Reading model pages is not joined yet");
    }
}
