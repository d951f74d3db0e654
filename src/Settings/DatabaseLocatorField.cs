/*
 * Describes a database lookup field: search and matching flags, a weight, and links by Id to a
 * validation rule and a formatter, which are resolved through static events supplied by
 * subscribers. The Ids are what gets persisted, as child elements of a Field node, while the
 * ValidationRule and Formatter properties turn them into objects on demand. For copy-paste,
 * StoreItems caches the resolved objects, UpdateFromStored registers or replaces them globally and
 * relinks the Ids, and UnStoreItems drops the cache. While a cache is set, the properties return
 * it instead of looking the item up.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon;
using CECommon.Interfaces;

namespace CEActExtraction.Settings
{
    [Serializable]
    
    
    public class DatabaseLocatorField : IDatabaseLocatorField, ILocatorField, IValidate, IItemsCopyPaste
    {
        /// <summary>
        /// Backing field for IsSearch, so that its setter can reset Weight.
        /// </summary>
        private bool isSearch = false;

        /// <summary>
        /// The ValidationRule and Formatter getters call these lookups directly, so a handler has
        /// to be attached before a nonempty Id is resolved.
        /// </summary>
        public static event Func<Guid, IValidationRule> GetValidationRule;
        public static event Func<Guid, IFieldFormatter> GetFieldFormatter;

        /// <summary>
        /// UpdateFromStored raises these. The bool is false for NewName and true for
        /// NewNumberedName, and the Replace events serve Overwrite.
        /// </summary>
        public static event Action<IValidationRule, bool> ValidationRuleAddItemGlobal;
        public static event Action<IValidationRule> ValidationRuleReplaceItemGlobal;

        public static event Action<IFieldFormatter, bool> FormatterAddItemGlobal;
        public static event Action<IFieldFormatter> FormatterReplaceItemGlobal;


        public DatabaseLocatorField() { }

        /// <summary>
        /// With true, a new field starts as searchable and replacing its value, with a fresh Id and
        /// Weight still 0. With false it matches the parameterless constructor.
        /// </summary>
        public DatabaseLocatorField(bool initializeDefaults)
        {
            if (initializeDefaults)
            {
                IsSearch = true;
                IsReplaceValue = true;
                Id = Guid.NewGuid();
            }
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public double Weight { get; set; }
        /// <summary>
        /// Turning search off forces Weight to 0. For example, Weight 2.5 followed by IsSearch =
        /// false leaves 0, and turning search back on does not restore 2.5.
        /// </summary>
        public bool IsSearch { get { return isSearch; } set { isSearch = value; if (!isSearch) Weight = 0; } }
        public bool IsReplaceValue { get; set; }
        public bool IsSingleLine { get; set; }
        public bool IsWholeWord { get; set; }


        private Guid validationRuleId = new Guid();
        /// <summary>
        /// An empty Guid is ignored, so this setter can never clear a link. Clearing goes through
        /// ValidationRule = null, which writes the field directly.
        /// </summary>
        public Guid ValidationRuleId { get { return validationRuleId; } set { if (!value.Equals(default(Guid))) validationRuleId = value; } }
        public IValidationRule ValidationRule
        {
            // A cached StoredValidationRule takes precedence over the Id, so during a paste the
            // field sees the copied rule even before it is registered globally.
            get { if (StoredValidationRule != null) return StoredValidationRule; else if (validationRuleId.Equals(default(Guid))) return null; else return GetValidationRule(validationRuleId); }
            set { if (value == null) validationRuleId = default(Guid); else validationRuleId = value.Id; }

        }

        private Guid formatterId = new Guid();
        /// <summary>
        /// Same rules as ValidationRuleId: an empty Guid is ignored, and assigning Formatter = null
        /// is the way to clear the link.
        /// </summary>
        public Guid FormatterId { get { return formatterId; } set { if (!value.Equals(default(Guid))) formatterId = value; } }
        public IFieldFormatter Formatter
        {
            get { if (StoredFieldFormatter != null) return StoredFieldFormatter; else if (formatterId.Equals(default(Guid))) return null; else return GetFieldFormatter(formatterId); }
            set { if (value == null) formatterId = default(Guid); else formatterId = value.Id; }
        }

        public int GroupIndex { get; set; }


        #region IXmlSerialization
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {

            XmlElement xn = xml.CreateElement("Field");

            XmlElement xnNode = xml.CreateElement("Id");
            xnNode.InnerText = Id.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("Name");
            xnNode.InnerText = Name;
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("IsReplaceValue");
            xnNode.InnerText = IsReplaceValue.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("IsSearch");
            xnNode.InnerText = IsSearch.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("IsSingleLine");
            xnNode.InnerText = IsSingleLine.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("IsWholeWord");
            xnNode.InnerText = IsWholeWord.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("Weight");
            // Weight uses the invariant culture, so 2.5 is written as 2.5 whatever the current
            // culture is.
            xnNode.InnerText = Weight.ToString(CultureInfo.InvariantCulture);
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("ValidationRuleId");
            // The Id is written even when no rule is linked.
            xnNode.InnerText = ValidationRuleId.ToString();
            xn.AppendChild(xnNode);


            xnNode = xml.CreateElement("FormatterId");
            xnNode.InnerText = FormatterId.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("GroupIndex");
            xnNode.InnerText = GroupIndex.ToString();
            xn.AppendChild(xnNode);

            return xn;
        }

        /// <summary>
        /// Reads the same element names that SaveToXml writes and returns this instance so the call
        /// can be chained. The optional flag is passed through to each SettingsLoader call.
        /// </summary>
        public virtual IDatabaseLocatorField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            IsReplaceValue = SettingsLoader.LoadBoolean(xnMain, "IsReplaceValue", optional);
            // IsSearch is assigned before Weight, so the loaded Weight replaces the zero that a
            // false IsSearch would set.
            IsSearch = SettingsLoader.LoadBoolean(xnMain, "IsSearch", optional);
            IsSingleLine = SettingsLoader.LoadBoolean(xnMain, "IsSingleLine", optional);
            IsWholeWord = SettingsLoader.LoadBoolean(xnMain, "IsWholeWord", optional);
            Weight = SettingsLoader.LoadDouble(xnMain, "Weight", optional);
            // An empty Guid read here is ignored by the setter, so loading into an instance that
            // already had a link keeps that link.
            ValidationRuleId = SettingsLoader.LoadGuid(xnMain, "ValidationRuleId", optional);
            FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            GroupIndex = SettingsLoader.LoadInteger(xnMain, "GroupIndex", optional);
            return this;
        }
        #endregion


        #region IExtractionLocatorField Members


        /// <summary>
        /// Flags a dangling link, where the Id is set but the cached item or the lookup gives null.
        /// An unset Id is not an error.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> lstValidateResult = new List<ValidateResult>();
            if (!FormatterId.Equals(default(Guid)) && this.Formatter == null) lstValidateResult.Add(new ValidateResult("Extractionfield formatter was set but does not exist"));
            if (!ValidationRuleId.Equals(default(Guid)) && this.ValidationRule == null) lstValidateResult.Add(new ValidateResult("Filtering validation rule was set but does not exist"));


            return lstValidateResult;
        }


        #endregion


        protected IValidationRule StoredValidationRule { get; set; }
        protected IFieldFormatter StoredFieldFormatter { get; set; }

        /// <summary>
        /// Resolves each linked item once, caches it and lets it cache its own children, so this
        /// field holds the whole chain until UnStoreItems. Unset or missing links are skipped.
        /// </summary>
        public virtual void StoreItems()
        {
            if (ValidationRule != null)
            {
                StoredValidationRule = ValidationRule;
                StoredValidationRule.StoreItems();
            }
            if (Formatter != null)
            {
                StoredFieldFormatter = Formatter;
                StoredFieldFormatter.StoreItems();
            }
        }

        /// <summary>
        /// Each cached item releases its own children before the reference is dropped. After that,
        /// the getters fall back to the Id lookup.
        /// </summary>
        public virtual void UnStoreItems()
        {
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
        /// NewName and NewNumberedName register the stored item globally and relink to its Id, which may
        /// differ from before; Overwrite replaces the global item and keeps the current Id. The
        /// stored item then processes its own children with the same logic.
        /// </summary>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
            if (StoredValidationRule != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        ValidationRuleAddItemGlobal(StoredValidationRule, false);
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
                // Runs after the switch for any logic value, including one that matches no case.
                StoredValidationRule.UpdateFromStored(logic);
            }

            // The formatter is handled independently of the rule, so a field with only a formatter
            // still gets it processed.
            if (StoredFieldFormatter != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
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

        /// <summary>
        /// A plain Id comparison, so passing an empty Guid matches a field with no formatter
        /// linked.
        /// </summary>
        public virtual bool HasFormatterId(Guid id)
        {
            return FormatterId.Equals(id);
        }
        public virtual bool HasValidationRuleId(Guid id)
        {
            return ValidationRuleId.Equals(id);
        }
        /// <summary>
        /// A newId that is the empty Guid is ignored by the setter, so this cannot unlink a rule.
        /// For example, replacing X with the empty Guid leaves X.
        /// </summary>
        public virtual void ReplaceValidationRuleId(Guid oldId, Guid newId)
        {
            if (ValidationRuleId.Equals(oldId))
                ValidationRuleId = newId;
        }
        /// <summary>
        /// Same as ReplaceValidationRuleId: an empty newId leaves the old formatter link in place.
        /// </summary>
        public virtual void ReplaceFormatterId(Guid oldId, Guid newId)
        {
            if (FormatterId.Equals(oldId))
                FormatterId = newId;
        }
    }
}
