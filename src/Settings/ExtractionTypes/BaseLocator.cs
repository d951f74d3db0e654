using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public abstract partial class BaseLocator : ILocator
    {
        public bool UseFirstAvailableOcrResult { get; set; } = false;
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public virtual string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Type of this locator
        /// </summary>
        public abstract LocatorTypes LocatorType { get; }

        /// <summary>
        /// Extraction rules for applying the pattern over the matching parts of a document
        /// </summary>
        public List<IExtractionPattern> Patterns { get; set; }

        /// <summary>
        /// Patterns used to exclude aspects of the result value
        /// Like arbitrary lines of random strings that are in the vicinity of the result value
        /// </summary>
        public List<IExtractionPattern> ExcludePatterns { get; set; }

        /// <summary>
        /// List of chars that should be ignored during anchor searches
        /// </summary>
        public string AnchorIgnoreChars { get; set; }

        /// <summary>
        /// List of rules relatatively describing the area that contains this locator's value
        /// </summary>
        public List<LocatorAnchor> Anchors { get; set; }

        /// <summary>
        /// Absolutely describes the area that contains this locator's value 
        /// or region where to look for it or where to exclude
        /// </summary>
        public Region Region { get; set; }

        /// <summary>
        /// When no alternatives are found, this locator will not add and empty but successful alternative to the result value
        /// This is needed when a locator needs to return a result that should be processed by another locator instead
        /// </summary>
        public bool IgnoreEmptyAlternatives { get; set; }

        /// <summary>
        /// Gets the extraction result a processed pattern
        /// </summary>
        public List<IAlternative> StoredAlternatives { get; set; }

        public virtual string RecogProfileName => null;

        /// <summary>
        /// Set to 0 to disable
        /// </summary>
        public int MinConfidence { get; set; }

        /// <summary>
        /// Experimental
        /// </summary>
        public bool AllowNegativeConfidence { get; set; }

        /// <summary>
        /// Sorting method to use on locator results
        /// </summary>
        public AlternativeSortTypes AlternativeSortType { get; set; }

        #region Children
        private Guid validationRuleId;
        private Guid validationRuleFieldId;
        private Guid formatterId;

        /// <summary>
        /// The Id of the validation rule to apply to this locator
        /// </summary>
        public Guid ValidationRuleId
        {
            get { return validationRuleId; }
            // An empty Guid is ignored rather than stored, so this setter can never clear the
            // link; only assigning null to ValidationRule resets it.
            set { if (!value.Equals(new Guid())) validationRuleId = value; }
        }

        /// <summary>
        /// The validation rule to apply to this locator
        /// </summary>
        public IValidationRule ValidationRule
        {
            get
            {
                // A rule stored for copy and paste wins over the Id lookup, so a pasted locator
                // still resolves its rule before that rule exists in the target configuration.
                if (StoredValidationRule != null)
                    return StoredValidationRule;

                if (validationRuleId.Equals(new Guid()))
                    return null;

                // Resolution goes through the static GetValidationRule event; with no handler
                // attached this call throws instead of returning null.
                return GetValidationRule(validationRuleId);
            }
            set
            {
                if (value == null)
                    validationRuleId = new Guid();
                else
                    validationRuleId = value.Id;
            }
        }

        /// <summary>
        /// The Id of the validation rule subfield to apply to this locator
        /// </summary>
        public Guid ValidationRuleFieldId
        {
            get { return validationRuleFieldId; }
            // As with ValidationRuleId, an empty Guid is dropped so a loaded or pasted empty value
            // keeps the current subfield.
            set { if (!value.Equals(new Guid())) validationRuleFieldId = value; }
        }

        /// <summary>
        /// The validation rule subfield to apply to this locator
        /// </summary>
        public IValidationRuleField ValidationRuleField
        {
            get
            {
                // The check is against IValidationRuleMulti but the cast is to
                // IValidationRuleLookup, so a multi rule that is not also a lookup rule makes this
                // line throw.
                if (ValidationRule is IValidationRuleMulti)
                    return (ValidationRule as IValidationRuleLookup).Fields.FirstOrDefault(p => p.Id == validationRuleFieldId);
                else
                    return null;
            }
            set
            {
                if (value == null)
                    validationRuleFieldId = new Guid();
                else
                    validationRuleFieldId = value.Id;
            }
        }

        /// <summary>
        /// The Id of the formatter to use for outputting the value
        /// </summary>
        public Guid FormatterId
        {
            get { return formatterId; }
            // An empty Guid is dropped; assign null to Formatter to unlink the formatter.
            set { if (!value.Equals(new Guid())) formatterId = value; }
        }

        /// <summary>
        /// The formatter to use for outputting the value
        /// </summary>
        public IFieldFormatter Formatter
        {
            get
            {
                // A formatter stored for copy and paste takes priority over resolving FormatterId.
                if (StoredFieldFormatter != null)
                    return StoredFieldFormatter;

                if (formatterId.Equals(new Guid()))
                    return null;

                // Resolved through the static GetFieldFormatter event, which must have a handler
                // once an Id is set.
                return GetFieldFormatter(formatterId);
            }
            set
            {
                if (value == null)
                    formatterId = new Guid();
                else
                    formatterId = value.Id;
            }
        }
        #endregion Children

        /// <summary>
        /// These static events are shared by every locator and connect it to the global rule and
        /// formatter collections; the paste methods invoke them without a null check.
        /// </summary>
        public static event Func<Guid, IValidationRule> GetValidationRule;
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;
        public static event Action<IValidationRule, bool> ValidationRuleAddItemGlobal;
        public static event Action<IValidationRule> ValidationRuleReplaceItemGlobal;
        public static event Action<IFieldFormatter, bool> FormatterAddItemGlobal;
        public static event Action<IFieldFormatter> FormatterReplaceItemGlobal;

        /// <summary>
        /// Constructor
        /// </summary>
        public BaseLocator()
        {
            // Generate the Id so creating and saving unused types retains the identity
            Id = Guid.NewGuid();

            Patterns = new List<IExtractionPattern>();
            // Every new locator starts with one pattern so that Validate does not report missing
            // enabled search formats; Pattern(true) is assumed to create it enabled.
            Patterns.Add(new Pattern(true));

            Anchors = new List<LocatorAnchor>();
            ExcludePatterns = new List<IExtractionPattern>();
            Region = new Region();
            IgnoreEmptyAlternatives = true;
            // Default characters ignored during anchor searches; Validate warns when a literal
            // anchor pattern contains any of them.
            AnchorIgnoreChars = "!/() -.:,;";
            // Alternatives below 10 are dropped by FilterAlternatives unless this is set to 0.
            MinConfidence = 10;

            StoredAlternatives = new List<IAlternative>();
        }
        /// <summary>
        /// Performs the location on the documents using this locator
        /// </summary>
        /// <param name="targetText">Text to search in</param>
        /// <param name="files">Documents to operate on</param>
        /// <returns>The found alternatives</returns>
        public abstract List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false);

        /// <summary>
        /// Saves the object to an XML fragment
        /// </summary>
        /// <param name="xml">The active XML document the new element will return to</param>
        /// <returns></returns>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the concrete runtime type, so derived locators save under
            // their own type name.
            XmlElement result = xml.CreateElement(this.GetType().FullName);
            XmlElement element = xml.CreateElement("Id");
            element.InnerText = Id.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("Name");
            element.InnerText = Name;
            result.AppendChild(element);

            element = xml.CreateElement("Description");
            element.InnerText = Description;
            result.AppendChild(element);

            element = xml.CreateElement("AnchorIgnoreChars");
            element.InnerText = AnchorIgnoreChars;
            result.AppendChild(element);

            element = xml.CreateElement("IgnoreEmptyAlternatives");
            element.InnerText = IgnoreEmptyAlternatives.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("MinConfidence");
            element.InnerText = MinConfidence.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("AllowNegativeConfidence");
            element.InnerText = AllowNegativeConfidence.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("ValidationRuleId");
            element.InnerText = ValidationRuleId.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("ValidationRuleFieldId");
            element.InnerText = ValidationRuleFieldId.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("FormatterId");
            element.InnerText = FormatterId.ToString();
            result.AppendChild(element);

            element = xml.CreateElement("AlternativeSortType");
            // The sort type is saved as its integer value, so renumbering the enum changes the
            // meaning of saved files.
            element.InnerText = ((int)AlternativeSortType).ToString();
            result.AppendChild(element);

            result.AppendChild(Region.SaveToXml(xml));

            XmlNode ePatterns = xml.CreateElement("Patterns");
            result.AppendChild(ePatterns);
            foreach (IExtractionPattern rule in Patterns)
                ePatterns.AppendChild(rule.SaveToXml(xml));

            XmlNode eAnchors = xml.CreateElement("Anchors");
            result.AppendChild(eAnchors);
            foreach (LocatorAnchor anchor in Anchors)
                eAnchors.AppendChild(anchor.SaveToXml(xml));

            XmlNode eExcludePatterns = xml.CreateElement("ExcludePatterns");
            result.AppendChild(eExcludePatterns);
            foreach (IExtractionPattern rule in ExcludePatterns)
                eExcludePatterns.AppendChild(rule.SaveToXml(xml));

            return result;
        }

        /// <summary>
        /// Loads properties of this object from an XML fragment
        /// </summary>
        /// <param name="xnMain">The XML fragment containing our settings to load</param>
        /// <param name="optional">Whether to throw an exception if xml settings do not exist</param>
        /// <returns>The object with requested settings populated</returns>
        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Setting order matters little, but Id is read first so the loaded identity replaces
            // the one generated in the constructor.
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            AnchorIgnoreChars = SettingsLoader.LoadString(xnMain, "AnchorIgnoreChars", optional);
            IgnoreEmptyAlternatives = SettingsLoader.LoadBoolean(xnMain, "IgnoreEmptyAlternatives", optional);
            MinConfidence = SettingsLoader.LoadInteger(xnMain, "MinConfidence", optional);
            AllowNegativeConfidence = SettingsLoader.LoadBoolean(xnMain, "AllowNegativeConfidence", optional);
            // Because the Id setters ignore empty Guids, loading an empty link leaves whatever
            // value the object already had.
            ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
            ValidationRuleFieldId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleFieldId", optional);
            FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            AlternativeSortType = (AlternativeSortTypes)SettingsLoader.LoadInteger(xnMain, "AlternativeSortType", optional);

            // The region reads its own child element from the same node rather than from a
            // separate fragment.
            Region.LoadFromXml(xnMain, optional);

            // The lists are rebuilt from scratch, which also drops the default pattern the
            // constructor added.
            Patterns = new List<IExtractionPattern>();
            foreach (XmlNode node in xnMain.SelectNodes("Patterns/Pattern"))
                Patterns.Add(new Pattern().LoadFromXml(node, optional));

            Anchors = new List<LocatorAnchor>();
            foreach (XmlNode node in xnMain.SelectNodes("Anchors/Anchor"))
                Anchors.Add(new LocatorAnchor().LoadFromXml(node, optional) as LocatorAnchor);

            ExcludePatterns = new List<IExtractionPattern>();
            foreach (XmlNode node in xnMain.SelectNodes("ExcludePatterns/Pattern"))
                ExcludePatterns.Add(new Pattern().LoadFromXml(node, optional));

            return this;
        }

        /// <summary>
        /// Validates the object has no errors that would cause it to crash
        /// </summary>
        /// <returns>List of failures</returns>
        public virtual List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();

            result.AddRange(Region.Validate());

            foreach (IExtractionPattern rule in Patterns)
                result.AddRange(rule.Validate(null));

            foreach (LocatorAnchor anchor in Anchors)
            {
                result.AddRange(anchor.Validate(null));

                // The ignored-character warning applies only to anchors that look literal; a
                // pattern with [, {, + or * is treated as a regular expression and skipped.
                if (!string.IsNullOrEmpty(AnchorIgnoreChars) &&
                    !anchor.SearchPattern.Contains('[') && !anchor.SearchPattern.Contains('{') &&
                    !anchor.SearchPattern.Contains('+') && !anchor.SearchPattern.Contains('*'))
                    foreach (char c in AnchorIgnoreChars)
                        if (anchor.SearchPattern.Contains(c))
                            result.Add(new ValidateResult($"Locator anchor '{anchor.SearchPattern}' contains ignored character: {c}", ValidateResult.Weights.Warning));
            }

            foreach (IExtractionPattern rule in ExcludePatterns)
                result.AddRange(rule.Validate(null));

            // Disabled patterns do not count, so a locator whose patterns are all disabled fails
            // here.
            if (Patterns.Count(p => p.Enabled == true) == 0)
                result.Add(new ValidateResult($"Locator has no enabled search formats"));

            if (!FormatterId.Equals(new Guid()) && Formatter == null)
                result.Add(new ValidateResult($"Extractionfield formatter was set but does not exist"));
            if (!ValidationRuleId.Equals(new Guid()) && ValidationRule == null)
                result.Add(new ValidateResult($"Filtering validation rule was set but does not exist"));
            // A multi-field rule needs a subfield picked; without one ValidationRuleField is null.
            if (ValidationRule != null && ValidationRule is IValidationRuleMulti && ValidationRuleField == null)
                result.Add(new ValidateResult($"Filtering validation rule subfield not set"));

            return result;
        }

        /// <summary>
        /// Filters and sorts alternative results
        /// </summary>
        /// <param name="alternatives">List of alternatives to filter/sort</param>
        /// <param name="progress">Progress indicator</param>
        /// <param name="processId">Parent process Id</param>
        /// <param name="ct">Token to cancel process</param>
        /// <param name="docProcess">IDocumentProcess instance we're running in</param>
        /// <returns>Filtered alternatives list</returns>
        protected List<IAlternative> FilterAlternatives(List<IAlternative> alternatives, IProgress<ProgressMessage> progress, int processId, CancellationToken ct, IDocumentProcess docProcess)
        {
            // With negative confidence allowed, values below zero are raised to 0 before the
            // MinConfidence filter, so they survive only when MinConfidence is 0 or lower.
            if (AllowNegativeConfidence == true)
            {
                foreach (IAlternative alt in alternatives)
                {
                    if (alt.Confidence < 0)
                        alt.Confidence = 0;
                }
            }

            // Filtering happens before sorting and formatting, so formatters and validation never
            // see dropped alternatives.
            alternatives.RemoveAll(p => p.Confidence < MinConfidence);

            // Set locator sorting method - Highest First
            if (AlternativeSortType == AlternativeSortTypes.HighestFirst)
                alternatives = alternatives.OrderByDescending(p => p.Confidence).ToList();

            // Set locator sort method - Lowest First
            if (AlternativeSortType == AlternativeSortTypes.LowestFirst)
                alternatives = alternatives.OrderBy(p => p.Confidence).ToList();

            ExtractionResult result = new ExtractionResult();
            result.Alternatives = alternatives;

            if (result.Alternatives != null && result.Alternatives.Any())
            {
                if (Formatter != null)
                    try
                    {
                        // Formatter errors are swallowed so a failing formatter still lets
                        // validation and the result through unformatted.
                        Formatter.Execute(null, result, processId, progress, ct, SrcApplications.CETypeExtraction);
                    }
                    catch (Exception)
                    {
                        // Continue even on fail
                    }

                if (ValidationRule != null)
                    ValidationRule.Execute(null, result, processId, progress, ct, SrcApplications.CETypeExtraction, docProcess, ValidationRuleField);
            }

            // Max confidence is 100
            foreach (var p in alternatives)
                if (p.Confidence > 100)
                    p.Confidence = 100;

            // Mark as Locator Invalid
            return alternatives.Where(p => p.IsValidationRuleValid != false).ToList();
        }
        protected SettingsProfile StoredProfile { get; set; }
        protected List<BaseDataset> StoredDatabases { get; set; }
        protected IValidationRule StoredValidationRule { get; set; }
        protected IFieldFormatter StoredFieldFormatter { get; set; }

        public virtual bool IsRecognitionAbbyy => false;

        /// <summary>
        /// Stores all the children items in temporary lists, for transferring to another config file
        /// </summary>
        public virtual void StoreItems()
        {
            StoredDatabases = new List<BaseDataset>();
            foreach (Pattern match in Patterns)
                if (match.Dictionary != null)
                    StoredDatabases.Add(match.Dictionary);
            foreach (LocatorAnchor anchor in Anchors)
                if (anchor.Dictionary != null)
                    StoredDatabases.Add(anchor.Dictionary as BaseDataset);
            foreach (Pattern match in ExcludePatterns)
                if (match.Dictionary != null)
                    StoredDatabases.Add(match.Dictionary);

            if (ValidationRule != null)
            {
                StoredValidationRule = ValidationRule;
                // The stored children keep their own linked items too, so the whole chain moves on
                // paste.
                StoredValidationRule.StoreItems();
            }

            if (Formatter != null)
            {
                StoredFieldFormatter = Formatter;
                StoredFieldFormatter.StoreItems();
            }
        }
        public virtual void UnStoreItems()
        {
            if (StoredProfile != null)
            {
                StoredProfile.UnStoreItems();
                StoredProfile = null;
            }

            StoredDatabases = null;
            if (StoredValidationRule != null)
            {
                StoredValidationRule.UnStoreItems();
                StoredValidationRule = null;
            }

            if (StoredFieldFormatter != null)
            {
                StoredFieldFormatter.UnStoreItems();
                StoredFieldFormatter = null;
            }
        }
        /// <summary>
        /// NewName and NewNumberedName add each stored dataset globally and then repoint every
        /// pattern and anchor whose DictionaryId matched the dataset's Id before the add; Overwrite
        /// overwrites existing items and keeps Ids.
        /// </summary>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
            if (StoredDatabases != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        foreach (BaseDataset ds in StoredDatabases.Where(p => p != null))
                        {
                            var oldId = ds.Id;
                            // The Id is captured first because adding the item globally may assign
                            // a new Id to ds.
                            DatabasesCollection.AddItemGlobal(ds, false);
                            foreach (Pattern match in Patterns)
                                if (match.DictionaryId.Equals(oldId))
                                    match.DictionaryId = ds.Id;
                            foreach (LocatorAnchor anchor in Anchors)
                                if (anchor.DictionaryId.Equals(oldId))
                                    anchor.DictionaryId = ds.Id;
                            foreach (IExtractionPattern match in ExcludePatterns)
                                if (match.DictionaryId.Equals(oldId))
                                    match.DictionaryId = ds.Id;
                        }
                        break;
                    case RulePasteLogic.NewNumberedName:
                        foreach (BaseDataset ds in StoredDatabases.Where(p => p != null))
                        {
                            var oldId = ds.Id;
                            DatabasesCollection.AddItemGlobal(ds, true);
                            foreach (Pattern match in Patterns)
                                if (match.DictionaryId.Equals(oldId))
                                    match.DictionaryId = ds.Id;
                            foreach (LocatorAnchor anchor in Anchors)
                                if (anchor.DictionaryId.Equals(oldId))
                                    anchor.DictionaryId = ds.Id;
                            foreach (IExtractionPattern match in ExcludePatterns)
                                if (match.DictionaryId.Equals(oldId))
                                    match.DictionaryId = ds.Id;
                        }
                        break;
                    case RulePasteLogic.Overwrite:
                        foreach (BaseDataset ds in StoredDatabases)
                        {
                            DatabasesCollection.ReplaceItemGlobal(ds);
                        }
                        break;
                }
            }

            if (StoredValidationRule != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        ValidationRuleAddItemGlobal(StoredValidationRule, false);
                        // The Id is set after adding because the add may give the rule a new Id;
                        // in Overwrite it stays unchanged.
                        ValidationRuleId = StoredValidationRule.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        ValidationRuleAddItemGlobal(StoredValidationRule, true);
                        ValidationRuleId = StoredValidationRule.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        ValidationRuleReplaceItemGlobal(StoredValidationRule);
                        break;
                }

                // Children are updated after their own registration so their nested items resolve
                // against the target collections.
                StoredValidationRule.UpdateFromStored(logic);
            }

            if (StoredFieldFormatter != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        // As with the validation rule, the add may give the formatter a new Id.
                        FormatterAddItemGlobal(StoredFieldFormatter, false);
                        FormatterId = StoredFieldFormatter.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        FormatterAddItemGlobal(StoredFieldFormatter, true);
                        FormatterId = StoredFieldFormatter.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        FormatterReplaceItemGlobal(StoredFieldFormatter);
                        break;
                }
                StoredFieldFormatter.UpdateFromStored(logic);
            }
        }
        public virtual bool HasProfileId(Guid id)
        {
            // This base type links no profiles or locators, so these lookups always answer false.
            return false;
        }
        public virtual bool HasLocatorId(Guid id)
        {
            return false;
        }
        public virtual bool HasDatabaseId(Guid id)
        {
            return Patterns.Any(p => p.HasDatabaseId(id))
                || Anchors.Any(p => p.HasDatabaseId(id))
                || ExcludePatterns.Any(p => p.HasDatabaseId(id));
        }
        public virtual bool HasFormatterId(Guid id)
        {
            return FormatterId.Equals(id);
        }
        public virtual bool HasValidationRuleId(Guid id)
        {
            return ValidationRuleId.Equals(id);
        }
        public virtual void ReplaceProfileId(Guid oldId, Guid newId)
        {
            // Can't have this type contain a profile id
        }
        public virtual void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            // Can't have this type contain a locator id
        }
        public virtual void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            // Database Ids live only in patterns, anchors and exclude patterns, so all three lists
            // are updated.
            Patterns.ForEach(p => p.ReplaceDatabaseId(oldId, newId));
            Anchors.ForEach(p => p.ReplaceDatabaseId(oldId, newId));
            ExcludePatterns.ForEach(p => p.ReplaceDatabaseId(oldId, newId));
        }
        public virtual void ReplaceValidationRuleId(Guid oldId, Guid newId)
        {
            if (ValidationRuleId.Equals(oldId))
                ValidationRuleId = newId;
        }
        public virtual void ReplaceFormatterId(Guid oldId, Guid newId)
        {
            if (FormatterId.Equals(oldId))
                FormatterId = newId;
        }
    }
}
