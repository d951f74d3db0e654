using CECommon.Interfaces;
using CECommon.Structures;

namespace CEScriptObjects
{
    public enum SourceApplications { Extraction, CEManager, SelectionList }

    public enum SCClaimTypesGeneral { }

    /// <summary>Members shared by the script base classes that user scripts derive from.</summary>
    public abstract class ScriptBase
    {
        public SourceApplications SourceApplication { get; set; }
        public Action<string> LogInfo { get; set; }
        public Action<string> LogMsg { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public SCProcess Batch { get; set; }
    }

    /// <summary>Extraction profile script; the class is named like the profile.</summary>
    public abstract class ExtractionScriptBase : ScriptBase
    {
        public virtual void Batch_Loaded(SCProcess batch) { }
        public virtual void Batch_Closed(SCProcess batch) { }
        public virtual void Document_BeforeExtract(SCDocument doc) { }
        public virtual void Document_AfterExtract(SCDocument doc) { }
        public virtual void Field_AfterExtract(SCDocument doc, SCExtractionResult result) { }
    }

    public abstract class RulePatternScriptBase : ScriptBase
    {
        public abstract bool IsMatch(SCImportInfo info);
    }

    public abstract class LocatorScriptBase : ScriptBase
    {
        public abstract List<SCAlternative> Execute(List<string> targetText, List<SCDocument> docs, bool ignorePageRestrictions, string fileCriteria);
    }

    public abstract class SelectionListScriptBase : ScriptBase
    {
        public string CurrentUser { get; set; }
        public Func<SCClaimTypesGeneral, bool> HasGeneralClaim { get; set; }
        public virtual void Document_AfterClassify(SCDocument document, SCSelectionListResult result) { }
    }

    /// <summary>Script view of the batch.</summary>
    public class SCProcess
    {
        public IDocumentProcess BaseObject { get; private set; }

        public void Initialize(IDocumentProcess p) => BaseObject = p;
    }

    /// <summary>Script view of a document; null for batch-level events.</summary>
    public class SCDocument
    {
        public SCDocument(WorkflowDocument d) => BaseObject = d;

        public WorkflowDocument BaseObject { get; }

        public string FileName => BaseObject?.OriginalFileName;

        /// <summary>
        /// Text of each page as read so far (by recognition or an earlier locator of the profile):
        /// the first result of each medium; empty when nothing was read yet.
        /// </summary>
        public List<string> Pages => BaseObject?.Media.Select(m => m.OcrResults.FirstOrDefault()).Where(r => r != null)
            .SelectMany(r => r.Pages).Select(p => p.PlainText ?? string.Join(Environment.NewLine, p.Lines.Select(l => l.Text))).ToList() ?? new List<string>();

        /// <summary>The document's result of a field, by name ignoring case; null when it has none.</summary>
        public SCExtractionResult GetField(string name)
        {
            var result = BaseObject?.ExtractionResults?.Results.FirstOrDefault(r => r.ExtractionField.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (result == null) return null;
            var field = new SCExtractionResult();
            field.Initialize(result);
            return field;
        }
    }

    public class SCExtractionResult
    {
        public IExtractionResult BaseObject { get; private set; }

        public void Initialize(IExtractionResult r) => BaseObject = r;

        public string Name => BaseObject.ExtractionField.Name;

        public string Value { get => BaseObject.Value; set => BaseObject.Value = value; }
    }

    public class SCImportInfo
    {
        public IImportInfo BaseObject { get; private set; }

        public void Initialize(IImportInfo info) => BaseObject = info;

        public string Subject => BaseObject.Subject;

        public string Body => BaseObject.Body;
    }

    public class SCAlternative
    {
        /// <summary>A new alternative; confidence 0..100, page 0-based.</summary>
        public SCAlternative(string value, double confidence, int pageIndex = 0) =>
            BaseObject = new Alternative { Value = value, Confidence = confidence, PageIndex = pageIndex };

        public IAlternative BaseObject { get; set; }
    }

    public class SCSelectionListMainProcess
    {
        public SCSelectionListMainProcess(string processKey, string code, string title, string selectionListTitle) =>
            (ProcessKey, Code, Title, SelectionListTitle) = (processKey, code, title, selectionListTitle);

        public string ProcessKey { get; }
        public string Code { get; }
        public string Title { get; }
        public string SelectionListTitle { get; }
    }

    public class SCSelectionListWorkProcess
    {
        public SCSelectionListWorkProcess(string subprocessKey, string sourceRecordId, string name, string parentProcessKey) =>
            (SubprocessKey, SourceRecordId, Name, ParentProcessKey) = (subprocessKey, sourceRecordId, name, parentProcessKey);

        public string SubprocessKey { get; }
        public string SourceRecordId { get; }
        public string Name { get; }
        public string ParentProcessKey { get; }
    }

    /// <summary>
    /// Selection-list classification as an after-classify script sees and changes it: the values
    /// by name and the catalog's main and work processes.
    /// </summary>
    public class SCSelectionListResult
    {
        private readonly Dictionary<string, string> values;

        public SCSelectionListResult(IReadOnlyDictionary<string, string> values, IEnumerable<SCSelectionListMainProcess> mainProcesses, IEnumerable<SCSelectionListWorkProcess> workProcesses)
        {
            this.values = new Dictionary<string, string>(values);
            Original = new Dictionary<string, string>(values);
            MainProcesses = mainProcesses.ToList();
            WorkProcesses = workProcesses.ToList();
        }

        /// <summary>Every value name of a selection-list model result; a script's result holds these and no others.</summary>
        public static IReadOnlyList<string> FieldNames { get; } = new[]
        {
            "CatalogId", "CatalogVersion", "ModelId", "ModelVersion", "ProcessKey", "ProcessCode", "ProcessTitle",
            "SuggestedProcessKey", "SuggestedProcessKey2", "SuggestedProcessKey3", "SuggestedProcessTitle", "SuggestedProcessTitle2",
            "SuggestedProcessTitle3", "DecisionScore", "ScoreMargin", "DecisionStatus", "DecisionReason", "PredictionMethod",
            "SelectionList", "MainProcess", "SuggestedSelectionList", "SuggestedMainProcess", "SuggestedWorkProcess",
            "SuggestedWorkProcessId", "SuggestedWorkProcessKey", "WorkProcessStatus", "WorkProcessAlternatives", "WorkProcessScore",
            "WorkProcessMargin", "WorkProcessReason", "WorkProcessMethod", "WorkProcessTopThree", "BaseSuggestedProcessKey",
            "ClassifierSuggestedProcessKey", "ClassifierConfidence", "ClassifierAgreement", "FusionPairId",
            "CandidateTypeFilterApplied", "CandidateTypeValueCount", "CandidateTypeCatalogMatchCount", "CandidateTypeModelMatchCount",
            "SuggestedScore2", "SuggestedScore3", "RawScores",
        };

        public IReadOnlyDictionary<string, string> Original { get; }
        public IReadOnlyList<SCSelectionListMainProcess> MainProcesses { get; }
        public IReadOnlyList<SCSelectionListWorkProcess> WorkProcesses { get; }

        /// <summary>A value by name; a name the result does not hold throws.</summary>
        public string this[string name]
        {
            get => values.TryGetValue(name, out var value) ? value : throw new KeyNotFoundException("Unknown selection-list value: " + name);
            set => values[values.ContainsKey(name) ? name : throw new KeyNotFoundException("Unknown selection-list value: " + name)] = value;
        }

        /// <summary>Whether the script decided an AutoMatch that the classification had not.</summary>
        public bool ExplicitScriptAcceptance => values["DecisionStatus"] == "AutoMatch" && Original["DecisionStatus"] != "AutoMatch";

        /// <summary>
        /// The script's values, once the decision is one the result knows (AutoMatch, Review,
        /// Unmatched) and an AutoMatch names a main process of the catalog.
        /// </summary>
        public IReadOnlyDictionary<string, string> ValidateAndSnapshot()
        {
            var status = values["DecisionStatus"];
            if (status is not ("AutoMatch" or "Review" or "Unmatched"))
                throw new InvalidOperationException("Unknown decision status: " + status);
            if (status == "AutoMatch" && !MainProcesses.Any(p => p.ProcessKey == values["ProcessKey"]))
                throw new InvalidOperationException("AutoMatch needs a process key of the catalog, not: " + values["ProcessKey"]);
            return new Dictionary<string, string>(values);
        }
    }

    /// <summary>Lets scripts reach the project's locators and datasets.</summary>
    public static class SCProjectCollections
    {
        public static event Func<List<ILocator>> GetLocatorCollection;
        public static event Func<string, ILocator> GetLocaterByNameEvent;
        public static event Func<List<IDatabase>> GetDatabaseCollection;
        public static event Func<string, IDatabase> GetDatabaseByNameEvent;
    }
}
