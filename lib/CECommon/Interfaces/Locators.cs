/*
 * Declares the contracts that locators, their fields, groups, anchors, patterns and results
 * implement, with no behaviour of their own. A locator is run through Execute and returns
 * alternatives. Its fields, zone items and extraction patterns are each saved with SaveToXml and
 * read back with a LoadFromXml that returns the same interface, so a load call can be chained or
 * assigned directly. Settings profiles and dictionaries are reached through a settable id next to
 * a read-only object.
 */
using System.Xml;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    public interface ILocator : ISettingsObject, IItemsCopyPaste
    {
        /// <summary>
        /// The new modifier hides an Id inherited from a base interface, so code that holds an
        /// ILocator sees a get-only Guid.
        /// </summary>
        new Guid Id { get; }
        string Name { get; }
        LocatorTypes LocatorType { get; }
        Region Region { get; set; }
        /// <summary>
        /// Only the first five arguments are required; a caller that leaves out the rest gets
        /// ignorePageRestrictions and stopOnFirst false, fileCriteria ".*" and no document process.
        /// </summary>
        List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false);
    }

    public interface IClassificationLocator : ILocator { }
    /// <summary>
    /// These interfaces declare no members, and unlike IClassificationLocator they do not extend
    /// ILocator, so implementing one of them does not make a type an ILocator.
    /// </summary>
    public interface IClassLocator { }
    public interface IZoneLocator { }
    public interface ITableLocator { }
    public interface ITrainableLocator { }
    public interface ITrainable { }
    public interface IDatabaseLocator { }
    public interface IInvoiceLocator { }
    public interface IFunctionFileLocator { }
    public interface IMailHeaderLocator { }
    public interface INlpLocator { }

    /// <summary>A named output of a multi-field locator.</summary>
    public interface ILocatorField
    {
        Guid Id { get; set; }
        string Name { get; set; }
    }

    /// <summary>
    /// Table, trainable and invoice fields declare the same alternative, default, merge and locator
    /// members, but they share no base interface for them, so code that handles all three must
    /// treat each interface separately.
    /// </summary>
    public interface ITableLocatorField : ILocatorField, IValidate
    {
        int MaxAlternatives { get; set; }
        int AlternativeIndex { get; set; }
        string DefaultValue { get; set; }
        string MergeChars { get; set; }
        List<IAlternative> Results { get; set; }
        Guid LocatorId { get; set; }
        ILocator Locator { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        ITableLocatorField LoadFromXml(XmlNode node, bool optional);
    }

    /// <summary>
    /// This interface has the table field's members plus margins and the fixed-zone and auto-train
    /// flags.
    /// </summary>
    public interface ITrainableLocatorField : ILocatorField, IValidate
    {
        int MaxAlternatives { get; set; }
        int AlternativeIndex { get; set; }
        string DefaultValue { get; set; }
        string MergeChars { get; set; }
        List<IAlternative> Results { get; set; }
        Guid LocatorId { get; set; }
        ILocator Locator { get; set; }
        int MarginX { get; set; }
        int MarginY { get; set; }
        bool IsFixedZone { get; set; }
        bool IsAutoTrain { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        ITrainableLocatorField LoadFromXml(XmlNode node, bool optional);
    }

    /// <summary>
    /// Unlike the table and trainable fields, this interface does not extend IValidate.
    /// </summary>
    public interface IInvoiceLocatorField : ILocatorField
    {
        bool IsTrainable { get; set; }
        bool IsFixedField { get; set; }
        int MaxAlternatives { get; set; }
        int AlternativeIndex { get; set; }
        string DefaultValue { get; set; }
        string MergeChars { get; set; }
        List<IAlternative> Results { get; set; }
        Guid LocatorId { get; set; }
        ILocator Locator { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        IInvoiceLocatorField LoadFromXml(XmlNode node, bool optional);
    }

    public interface INlpLocatorField : ILocatorField
    {
        bool IsEnabled { get; set; }
        List<IAlternative> Results { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        INlpLocatorField LoadFromXml(XmlNode node, bool optional);
    }

    public interface IDatabaseLocatorField : ILocatorField, IItemsCopyPaste
    {
        double Weight { get; set; }
        bool IsSearch { get; set; }
        bool IsReplaceValue { get; set; }
        bool IsSingleLine { get; set; }
        bool IsWholeWord { get; set; }
        /// <summary>
        /// Only the ids are settable through this interface, while ValidationRule and Formatter are
        /// read-only, so a rule or formatter is changed by changing its id.
        /// </summary>
        Guid ValidationRuleId { get; set; }
        IValidationRule ValidationRule { get; }
        Guid FormatterId { get; set; }
        IFieldFormatter Formatter { get; }
        int GroupIndex { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        IDatabaseLocatorField LoadFromXml(XmlNode node, bool optional);
    }

    public interface IDatabaseLocatorGroup
    {
        int Index { get; set; }
        string Name { get; set; }
        int DistanceX { get; set; }
        int DistanceY { get; set; }
        int MinFieldsFound { get; set; }
    }

    public interface ILocalDatabaseField
    {
        string Name { get; set; }
        bool IsFuzzySearch { get; set; }
        bool IsIgnoreSpaces { get; set; }
        bool IsIgnoreCase { get; set; }
        string IgnoreChars { get; set; }
        List<KeyValuePair<string, string>> Substitutions { get; }
        XmlElement SaveToXml(XmlDocument xml);
        ILocalDatabaseField LoadFromXml(XmlNode node, bool optional);
    }

    /// <summary>
    /// Results is a list of lists of alternatives, one level deeper than the other fields' Results.
    /// Region is a RegionF here, not the Region that ILocator uses.
    /// </summary>
    public interface IZoneLocatorItem : ILocatorField, IValidate
    {
        ZoneLocatorFieldTypes Type { get; }
        List<List<IAlternative>> Results { get; set; }
        List<int> OffsetsX { get; set; }
        List<int> OffsetsY { get; set; }
        RegionF Region { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        IZoneLocatorItem LoadFromXml(XmlNode node, bool optional);
    }

    public interface IZoneLocatorGroupField : IZoneLocatorItem
    {
        string ConcatSeparator { get; set; }
        List<Guid> FieldIds { get; set; }
    }

    public interface IZoneLocatorOmrField : IZoneLocatorItem
    {
        /// <summary>
        /// The name FillTreshold is spelt this way in the interface, so implementations and callers
        /// must use the same spelling.
        /// </summary>
        int FillTreshold { get; set; }
        Guid OmrSettingsId { get; set; }
        /// <summary>
        /// The profile is typed as the base SettingsProfile, while OmrSettings in CEActRecognition
        /// derives from BaseRecognitionSettings, so reaching its Region takes a cast.
        /// </summary>
        SettingsProfile OmrSettings { get; }
        string ReturnValueTrue { get; set; }
        string ReturnValueFalse { get; set; }
    }

    public interface IZoneLocatorRegField : IZoneLocatorItem
    {
        double PositionX { get; set; }
        double PositionY { get; set; }
        string Pattern { get; set; }
        Guid OcrZoneSettingsId { get; set; }
        SettingsProfile OcrZoneSettings { get; }
    }

    public interface IZoneLocatorTextField : IZoneLocatorItem
    {
        string DefaultValue { get; set; }
        int CellCount { get; set; }
        /// <summary>
        /// A text field carries two profile ids, one for printed text and one for hand-printed
        /// text. Both OcrZoneSettings and IcrSettings derive from OcrSettings, which holds the
        /// language.
        /// </summary>
        Guid OcrZoneSettingsId { get; set; }
        SettingsProfile OcrZoneSettings { get; }
        Guid IcrSettingsId { get; set; }
        SettingsProfile IcrSettings { get; }
    }

    public interface IExtractionPattern : IValidate
    {
        bool Enabled { get; set; }
        string SearchPattern { get; set; }
        bool IsFixedText { get; set; }
        bool IgnoreCase { get; set; }
        string IgnoreChars { get; set; }
        bool IgnoreSpaces { get; set; }
        List<KeyValuePair<string, string>> Substitutions { get; set; }
        bool WholeWord { get; set; }
        bool IsFuzzySearch { get; set; }
        /// <summary>
        /// Weight is an int here, while IDatabaseLocatorField.Weight is a double.
        /// </summary>
        int Weight { get; set; }
        Guid DictionaryId { get; set; }
        XmlElement SaveToXml(XmlDocument xml);
        IExtractionPattern LoadFromXml(XmlNode node, bool optional);
        bool HasDatabaseId(Guid id);
        /// <summary>
        /// The method takes an old id and a new id, the same shape as the pairs held in
        /// Global.UpdatedStoredIds.
        /// </summary>
        void ReplaceDatabaseId(Guid oldId, Guid newId);
    }

    public interface ILocatorAnchor
    {
        bool Enabled { get; set; }
        int Weight { get; set; }
        double AnchorDistanceX { get; set; }
        double AnchorDistanceY { get; set; }
        /// <summary>
        /// The logic is stored as an int, and 0 (Soft) is what a new anchor gets.
        /// </summary>
        AnchorDistanceLogic AnchorDistanceLogic { get; set; }
        /// <summary>
        /// The positions are a list, so an anchor can accept several directions; Both and C are
        /// values of the same enum.
        /// </summary>
        List<AnchorPositions> AnchorPositions { get; set; }
        string SearchPattern { get; set; }
        Guid DictionaryId { get; set; }
        IDatabaseDictionary Dictionary { get; }
    }

    public interface IMailHeaderLocatorResult
    {
        IAlternative MailAddress { get; set; }
        IAlternative NamePart1 { get; set; }
        IAlternative NamePart2 { get; set; }
        IAlternative NamePart3 { get; set; }
        IAlternative NamePart4 { get; set; }
        IAlternative NamePart5 { get; set; }
    }

    public interface IFunctionFileLocatorResult
    {
        string Type { get; set; }
        string SubType { get; set; }
        string ConditionString { get; set; }
        string ActionSet { get; set; }
        List<IAlternative> MatchedWords { get; set; }
    }

    public interface IClassLocatorResult
    {
        string Type { get; set; }
        /// <summary>
        /// Confidence is an int, whereas ClassificationResultOnnx.Confidence is a fraction from 0
        /// to 1, so converting between them needs a scale that this interface does not fix.
        /// </summary>
        int Confidence { get; set; }
    }

    public interface IClassLocatorFieldResult : IClassLocatorResult
    {
        string GetValue(string name);
    }

    /// <summary>
    /// This interface and IInvoiceLocatorResult below declare no members.
    /// </summary>
    public interface IClassifierDecisionResult { }

    public interface IInvoiceLocatorResult { }
}
