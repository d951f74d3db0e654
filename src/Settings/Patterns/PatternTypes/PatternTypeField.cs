/*
 * Matches a document by one of its extraction results. The named field's value is optionally
 * reformatted and then checked by a validation rule, and the rule's verdict becomes the match. The
 * rule and the formatter are held only as ids and are resolved on each access through static
 * events, whose handlers decide what an id refers to; similar static events add or replace them
 * globally during paste. Copy-paste runs StoreItems, then UpdateFromStored, then UnStoreItems,
 * because UpdateFromStored only acts on the items that StoreItems captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;

namespace CEActExtraction.Settings.Patterns.PatternTypes
{
    [Serializable]
    public class PatternTypeField : PatternTypeSimple
    {
        /// <summary>
        /// Guid.Empty in either id field means none is set; the ValidationRule and Formatter
        /// getters then return null without raising the lookup events.
        /// </summary>
        private Guid validationRuleId;
        private Guid formatterId;
        /// <summary>
        /// These are static, so one set of handlers serves every instance. The two lookup events
        /// return the item for an id, and the others add or replace items globally during paste.
        /// </summary>
        public static event Func<Guid, IValidationRule> GetValidationRule;
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;
        public static event Action<IValidationRule, bool> ValidationRuleAddItemGlobal;
        public static event Action<IValidationRule> ValidationRuleReplaceItemGlobal;
        public static event Action<IFieldFormatter, bool> FormatterAddItemGlobal;
        public static event Action<IFieldFormatter> FormatterReplaceItemGlobal;


        public string ExtractionFieldName { get; set; }

        /// <summary>
        /// Setting Guid.Empty is ignored, so this property cannot clear the id; only assigning null
        /// to ValidationRule clears it. Loading an empty id from XML therefore keeps any earlier
        /// value.
        /// </summary>
        public Guid ValidationRuleId { get => validationRuleId; set { if (!value.Equals(default)) { validationRuleId = value; } } }

        /// <summary>
        /// Resolved anew on every get through GetValidationRule, so each use in IsMatch, Validate
        /// and StoreItems triggers a new lookup.
        /// </summary>
        public IValidationRule ValidationRule { get { if (validationRuleId.Equals(default)) { return null; } return GetValidationRule(validationRuleId); } set {
                if (value is null) { validationRuleId = default;  }
                else
                {
                    validationRuleId = value.Id;
                }
            } }

        /// <summary>
        /// Same rule as ValidationRuleId: Guid.Empty is ignored, and only Formatter = null clears
        /// the id.
        /// </summary>
        public Guid FormatterId { get => formatterId; set { if (!value.Equals(default)) { formatterId = value; } } }

        public IFieldFormatter Formatter { get { if (formatterId.Equals(default)) { return null; } return GetFieldFormatter(formatterId); } set
            {
                if (value is null) { formatterId = default; }
                else
                {
                    formatterId = value.Id;
                }
            }
        }



        /// <summary>
        /// Only the first child document is examined. Returns false when the field is missing
        /// (after a progress report), when its value is blank, when the formatter throws, or when
        /// no validation rule is set; otherwise it returns the rule's IsValidAll. Throws when the
        /// document has no extraction results.
        /// </summary>
        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType,
            MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, 
            CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            WorkflowDocument wd = info.Children[0];

            if (wd.ExtractionResults != null)
            {
                // Field names are compared without regard to case, and the first result with that
                // name wins.
                CECommon.Interfaces.IExtractionResult extractionResult = wd.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.ToLower().Equals(ExtractionFieldName.ToLower()));
                CECommon.Interfaces.IExtractionResult formattedResult = extractionResult;

                if (extractionResult != null)
                {
                    if (!string.IsNullOrWhiteSpace(extractionResult.Value))
                    {
                        if (this.Formatter != null)
                        {
                            try
                            {
                                // The rule below validates this formatted copy, or the original
                                // result when no formatter is set.
                                formattedResult = ObjectCopier.Clone(extractionResult); //Make clone because of format it would otherwise change this one
                                this.Formatter.Execute(wd, formattedResult, 0, progress, ct, SrcApplications.CETypeExtraction);
                            }
                            catch (Exception) { return false; }
                        }

                        if (this.ValidationRule != null)
                        {
                            // This is the only path that can return true.
                            return this.ValidationRule.Execute(wd, formattedResult, 0, progress, ct, SrcApplications.CETypeExtraction, docProcess).IsValidAll;
                        }
                    }
                    else { return false; } //Extraction field empty so no match
                }
                else 
                {
                    // A missing field is only reported; the method then falls through to false.
                    progress.Report(new ProgressMessage("Extractionfield " + this.ExtractionFieldName + " does not exist and will be ignored"));
                }
            }
            else { throw new Exception("Extraction results do not exist, please perform extraction before this process step."); }

            return false;
        }

        /// <summary>
        /// Both ids are written even when unset, as the string form of Guid.Empty.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xePatternType = base.SaveToXml(xml);

            XmlElement xmlChild = xml.CreateElement("ExtractionFieldName");
            xmlChild.InnerText = this.ExtractionFieldName;
            xePatternType.AppendChild(xmlChild);

            xmlChild = xml.CreateElement("ValidationRuleId");
            xmlChild.InnerText = this.ValidationRuleId.ToString();
            xePatternType.AppendChild(xmlChild);

            xmlChild = xml.CreateElement("FormatterId");
            xmlChild.InnerText = this.FormatterId.ToString();
            xePatternType.AppendChild(xmlChild);

            return xePatternType;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            this.ExtractionFieldName = SettingsLoader.LoadString(xnMain, "ExtractionFieldName", optional);
            // The ids are loaded through the setters, which ignore Guid.Empty, so an absent or
            // empty id does not reset one that was set earlier.
            this.ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
            this.FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            return this;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first. The field name must be set, and
        /// the validation rule must be set and must resolve; a formatter is optional but must
        /// resolve when set. For example, a blank name with no rule gives two messages.
        /// </summary>
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> valres = new List<ValidateResult>();
            if (string.IsNullOrWhiteSpace(this.ExtractionFieldName)) { valres.Add(new ValidateResult("Extractionfield pattern has no valid field set")); }
            if (!this.FormatterId.Equals(Guid.Empty))
            {
                if (this.Formatter is null)
                {
                    valres.Add(new ValidateResult("Extractionfield pattern formatter was set but does not exist"));
                }
            }
            if (!this.ValidationRuleId.Equals(Guid.Empty))
            {
                if (this.ValidationRule is null)
                {
                    valres.Add(new ValidateResult("Extractionfield pattern validation rule was set but does not exist"));
                }
            }
            else
            {
                valres.Add(new ValidateResult("Extractionfield pattern validation rule must be set"));
            }

            return valres;
        }

        /// <summary>
        /// Snapshots taken by StoreItems and read by UpdateFromStored; null when nothing was
        /// stored.
        /// </summary>
        protected IValidationRule StoredValidationRule { get; set; }
        protected IFieldFormatter StoredFieldFormatter { get; set; }

        /// <summary>
        /// Captures the currently resolved rule and formatter and lets each store its own nested
        /// items; an unset or unresolvable id stores nothing.
        /// </summary>
        public override void StoreItems()
        {
            if (this.ValidationRule != null) 
            { 
                this.StoredValidationRule = this.ValidationRule;
                this.StoredValidationRule.StoreItems();
            }
            if (this.Formatter != null) 
            { 
                this.StoredFieldFormatter = this.Formatter;
                this.StoredFieldFormatter.StoreItems();
            }
        }

        /// <summary>
        /// Lets each snapshot release its nested items before dropping it, reversing StoreItems.
        /// </summary>
        public override void UnStoreItems()
        {
            if (this.StoredValidationRule != null) 
            { 
                this.StoredValidationRule.UnStoreItems(); 
                this.StoredValidationRule = null;
            }
            if (this.StoredFieldFormatter != null) 
            { 
                this.StoredFieldFormatter.UnStoreItems();
                this.StoredFieldFormatter = null;
            }
        }
        /// <summary>
        /// Paste step. With NewName and NewNumberedName the global item is added first, and the id
        /// is then taken from the stored item, which the add may have given a new id. Overwrite keeps the
        /// current id. The nested UpdateFromStored call always comes last.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // For any logic value that the switch does not handle, no global call is made and the
            // id is kept, but the nested update still runs.
            if (this.StoredValidationRule != null) 
            { 
                switch(logic)
                {
                    case RulePasteLogic.NewName:
                        ValidationRuleAddItemGlobal.Invoke(this.StoredValidationRule, false);
                        this.ValidationRuleId = this.StoredValidationRule.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        ValidationRuleAddItemGlobal.Invoke(this.StoredValidationRule, true);
                        this.ValidationRuleId = this.StoredValidationRule.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        ValidationRuleReplaceItemGlobal.Invoke(this.StoredValidationRule);
                        break;
                }
                this.StoredValidationRule.UpdateFromStored(logic); 
            }
            if (this.StoredFieldFormatter != null) 
            { 
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        FormatterAddItemGlobal.Invoke(this.StoredFieldFormatter, false);
                        this.FormatterId = this.StoredFieldFormatter.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        FormatterAddItemGlobal.Invoke(this.StoredFieldFormatter, true);
                        this.FormatterId = this.StoredFieldFormatter.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        FormatterReplaceItemGlobal.Invoke(this.StoredFieldFormatter);
                        break;
                }
                this.StoredFieldFormatter.UpdateFromStored(logic); 
            }
        }
    }
}
