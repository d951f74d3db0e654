using System.Xml;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    public interface ISettingsObject
    {
        Guid Id { get; }
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode node, bool optional);
    }

    public interface IGuidIdentified { Guid Id { get; } }

    /// <summary>Marker of objects whose stored paths are rewritten on migration.</summary>
    public interface IMigrate { }

    public interface IItemsFindReplace
    {
        bool HasDatabaseId(Guid id);
        void ReplaceDatabaseId(Guid oldId, Guid newId);
    }

    public interface IScriptObject { }

    public interface IValidate
    {
        List<ValidateResult> Validate(List<Guid> parentIds);
    }

    /// <summary>Copy/paste protocol: capture referenced items, drop them, re-register them for the paste mode.</summary>
    public interface IItemsCopyPaste
    {
        void StoreItems();
        void UnStoreItems();
        void UpdateFromStored(RulePasteLogic logic);
    }

    public class ValidateResult
    {
        public enum Weights { Information, Low, Medium, Warning, Error }

        public enum ObjectTypes { Field, Pattern, Locator, Database }

        public ValidateResult(string message, Weights weight = Weights.Error, ObjectTypes objectType = ObjectTypes.Field, List<Guid> parentIds = null)
        {
            Message = message;
            Weight = weight;
            ObjectType = objectType;
            ParentIds = parentIds ?? new List<Guid>();
        }

        public string Message { get; set; }
        public Weights Weight { get; set; }
        public ObjectTypes ObjectType { get; set; }
        public List<Guid> ParentIds { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectTypeString { get; set; }
        public string ObjectName { get; set; }

        public override string ToString() => $"{Weight}: {(ObjectName != null ? ObjectName + ": " : "")}{Message}";
    }

    public interface IExtractionSettings
    {
        Guid Id { get; }
        List<IExtractionField> ExtractionFields { get; }
        IExtractionSettings ParentProfile { get; }
        void StoreItems();
        void UnStoreItems();
        void UpdateFromStored(RulePasteLogic logic);
    }

    public interface IExtractionField
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
        bool IsRequired { get; }
        int MaxAlternatives { get; }
        int AlternativeIndex { get; }
        bool DistinctValues { get; }
        bool MergeAlternatives { get; }
        FieldTypes FieldType { get; }
        string FixedValue { get; }
        string DefaultValue { get; }
        TargetTypes TargetType { get; }
        FieldDataTypes FieldDataType { get; }
        SearchTypes SearchType { get; }
        ILocator Locator { get; }
        ILocatorField LocatorField { get; }
        Guid LocatorId { get; set; }
        bool CompareField(IExtractionField other);
        XmlElement SaveToXml(XmlDocument xml);
        List<ValidateResult> Validate(List<Guid> parentIds = null);
    }

    public interface IExtractionResult
    {
        IExtractionField ExtractionField { get; }
        string Value { get; set; }
        bool IsExtractionError { get; }
        List<IAlternative> Alternatives { get; set; }
    }

    public interface IAlternative
    {
        double Confidence { get; set; }
        string Value { get; set; }
        string DisplayValue { get; }
        string ErrDescription { get; }
        OcrLine Line { get; set; }
        int PageIndex { get; set; }
        int MediaIndex { get; set; }
        string SearchItemName { get; set; }
        string TrainingInitialTemplate { get; set; }
        bool IsValidationValid { get; }
        bool? IsValidationRuleValid { get; }
        bool IsValidationModified { get; set; }
        bool IsValidationForced { get; set; }
        bool IsValidationAlwaysValid { get; set; }
        bool IsValidationConfirmed { get; set; }
        bool IsValidationConfirmedInitial { get; set; }
        bool IsValidationFieldRequired { get; set; }
    }

    public interface IPattern { }

    public interface IImportInfo
    {
        List<WorkflowDocument> Children { get; }
        string Body { get; }
        string BodyHtml { get; }
        string Subject { get; }
    }

    /// <summary>The batch being processed; supplied by the host.</summary>
    public interface IDocumentProcess
    {
        List<WorkflowDocument> CurrentExportDocuments { get; }
        WorkflowDocument SelectedDocument { get; set; }
        ISelectedWorkflow ISelectedWorkflow { get; }
        List<WorkflowDocument> AllExportDocuments { get; }
        List<WorkflowDocument> AllExportDocumentsError { get; }
        List<WorkflowDocument> AllDocumentsAllLevels { get; }
        int ProcessId { get; }
        List<IAssignableDocumentType> CurrentAssignedDocumentTypes { get; }
        List<IAssignableDocumentType> AssignableDocumentTypes { get; }
        List<ImportField> ImportBatchFields { get; }
        IImportInfo Info { get; }
        List<WorkflowDocument> OriginalImportedFiles { get; }
        ExtractionResults ExtractionResults { get; set; }
        IAccount Account { get; }
        List<ILocator> StoredLocators { get; }
        IAlternative MergeAlternatives(List<IAlternative> alternatives, List<string> separators);
    }

    public interface IAssignableDocumentType
    {
        Guid Id { get; }
        string Name { get; }
        List<IExtractionField> AssignedFields { get; }
    }

    public interface ISelectedWorkflow { bool IgnoreErrorDocuments { get; } }

    public interface IAccount { bool PreventRuleStopOnFirst { get; } }

    public interface IFieldPopulator
    {
        string ConvertText(string text, IDocumentProcess docProcess);
    }

    /// <summary>Host activity contract.</summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator fieldPopulator);
    }

    public interface IValidationRule : IItemsCopyPaste
    {
        Guid Id { get; }
        IValidationRuleResult Execute(WorkflowDocument doc, IExtractionResult result, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications src, IDocumentProcess docProcess = null, IValidationRuleField field = null);
        IValidationRuleResult ValidateAlternatives(object arg1, object arg2, IAlternative alternative, object arg4, object arg5, object arg6, CancellationToken arg7, object arg8);
    }

    public interface IValidationRuleResult { bool IsValidAll { get; } }

    public interface IValidationRuleMulti { }

    public interface IValidationRuleLookup
    {
        IEnumerable<IValidationRuleField> Fields { get; }
    }

    public interface IValidationRuleField { Guid Id { get; } }

    public interface IFieldFormatter : IItemsCopyPaste
    {
        Guid Id { get; }
        void Execute(WorkflowDocument doc, IExtractionResult result, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications src);
        string FormatValue(string value);
    }

    public interface IDatabase { }

    public interface IDatabaseDictionary
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDatabaseLocal { }

    public interface IRelationalDataBaseSettings { }
}
