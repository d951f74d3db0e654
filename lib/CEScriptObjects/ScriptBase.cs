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
    }

    public class SCExtractionResult
    {
        public IExtractionResult BaseObject { get; private set; }

        public void Initialize(IExtractionResult r) => BaseObject = r;
    }

    public class SCImportInfo
    {
        public IImportInfo BaseObject { get; private set; }

        public void Initialize(IImportInfo info) => BaseObject = info;
    }

    public class SCAlternative
    {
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

    /// <summary>Selection-list classification as an after-classify script sees and changes it.</summary>
    public class SCSelectionListResult
    {
        public SCSelectionListResult(IReadOnlyDictionary<string, string> values, IEnumerable<SCSelectionListMainProcess> mainProcesses, IEnumerable<SCSelectionListWorkProcess> workProcesses) =>
            throw new NotImplementedException("Selection-list scripts are not joined yet");

        public static IReadOnlyList<string> FieldNames { get; } = Array.Empty<string>();
        public IReadOnlyDictionary<string, string> Original { get; }
        public bool ExplicitScriptAcceptance { get; }
        public IReadOnlyDictionary<string, string> ValidateAndSnapshot() => throw new NotImplementedException();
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
