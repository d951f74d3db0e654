/*
 * Holds the settings of one extraction field: its identity, how many results it keeps and how they
 * are shaped, and a link to a locator by Guid plus the Guid of one of that locator's fields. The
 * locator is never held as an object; every read of Locator resolves locatorId through the static
 * GetLocator hook, or through LocatorsCollection when nothing is subscribed, and LocatorField then
 * searches that locator's fields for locatorFieldId. The same settings are written to and read
 * from XML elements, compared property by property, and checked by Validate for search type and
 * locator combinations. For copy and paste, StoreItems captures the current locator, then
 * UpdateFromStored registers it globally and repoints the field, or UnStoreItems releases it.
 */
using CECommon;
using CECommon.Interfaces;
using CEActExtraction.Settings.ExtractionTypes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// Locator, LocatorField and TargetType are computed from stored ids on each read, so their
    /// values depend on what the locator lookup returns at that moment.
    /// </summary>
    [Serializable]
    public class ExtractionField : IExtractionField, IValidate, IItemsCopyPaste
    {
        private TargetTypes targetType;
        /// <summary>
        /// Empty Guid means no locator field is chosen; only the LocatorField setter with null can
        /// write the empty value back.
        /// </summary>
        private Guid locatorFieldId;
        /// <summary>
        /// Empty Guid means no locator; Locator returns null for it without consulting any lookup.
        /// </summary>
        private Guid locatorId;
        /// <summary>
        /// Static, so one subscription serves every field. When handlers are attached they replace
        /// LocatorsCollection as the source of locators; with several handlers the Func returns the
        /// last handler's result.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        /// <summary>
        /// MaxAlternatives stays 0, so a new field reports IsTable as true (0 != 1 and no merging)
        /// until MaxAlternatives is set to 1.
        /// </summary>
        public ExtractionField()
        {
            this.AlternativeIndex = 1;
            this.SearchType = SearchTypes.FixedValue;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// 1 means a single value; any other value without MergeAlternatives makes IsTable true,
        /// and a zone locator requires exactly 1.
        /// </summary>
        public int MaxAlternatives { get; set; }
        public int AlternativeIndex { get; set; }
        public bool DistinctValues { get; set; }
        public bool MergeAlternatives { get; set; }
        public FieldTypes FieldType { get; set; }
        public string FixedValue { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// A table locator runs only on the documents, so while the current locator is a table
        /// locator (or there is none) each read of the getter overwrites the stored targetType with
        /// Media; a value set before a table locator is assigned is lost on the first read.
        /// </summary>
        public TargetTypes TargetType
        {
            get
            {
                if (this.Locator == null || this.Locator.LocatorType == LocatorTypes.Table) { this.targetType = TargetTypes.Media; }
                return this.targetType;
            }
            set { this.targetType = value; }
        }
        public FieldDataTypes FieldDataType { get; set; }
        public SearchTypes SearchType { get; set; }

        /// <summary>
        /// Does nothing when the type is unchanged. Otherwise it drops the locator link and the
        /// fixed value. Switching to Table also forces single-index settings: MaxAlternatives 0,
        /// index 1, and no merging.
        /// </summary>
        public void SetSearchType(SearchTypes searchType)
        {
            // Reselecting the current type is a no-op, so an existing locator link and fixed value
            // survive.
            if (this.SearchType != searchType)
            {
                this.SearchType = searchType;
                // Clears locatorId only; locatorFieldId keeps its old value, so LocatorField
                // yields null until a locator is set and then matches again only if that locator
                // has a field with the same id.
                this.Locator = null;
                if(searchType == SearchTypes.Table)
                {
                    this.MaxAlternatives = 0;
                    this.AlternativeIndex = 1;
                    this.MergeAlternatives = false;
                }
                // For ImportedField the fixed value holds the import field name, which Validate
                // requires, so it must not carry over from another type.
                this.FixedValue = null;
            }
        }
        public Guid LocatorFieldId
        {
            get { return this.locatorFieldId; }
            // An empty Guid is ignored, so loading a blank id onto an existing instance keeps the
            // previous link.
            set { if (!value.Equals(new Guid())) { this.locatorFieldId = value; } }
        }
        /// <summary>
        /// Kept out of JSON; the link is carried by LocatorFieldId instead.
        /// </summary>
        [JsonIgnore]
        public ILocatorField LocatorField
        {
            get
            {
                // Dispatches on the locator's concrete type; the first matching test wins, and a
                // locator of any type not listed here yields null.
                if (this.Locator is TableLocator)
                {
                    // FirstOrDefault returns null when no field carries locatorFieldId, which is
                    // also the result when the id is empty and no field has an empty id.
                    return ((this.Locator as TableLocator).TableLocatorFields).FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is MailHeaderLocator)
                {
                    return ((this.Locator as MailHeaderLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is ZoneLocator)
                {
                    return ((this.Locator as ZoneLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is DatabaseLocator)
                {
                    return ((this.Locator as DatabaseLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is TrainableLocator)
                {
                    return ((this.Locator as TrainableLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is InvoiceLocator)
                {
                    return ((this.Locator as InvoiceLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is FunctionFileLocator)
                {
                    return ((this.Locator as FunctionFileLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is ClassLocator)
                {
                    return ((this.Locator as ClassLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is OnnxClassifierLocator onnxLoc)
                {
                    return ((onnxLoc).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is SelectionListModelLocator selModelLoc)
                {
                    return ((selModelLoc).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is SelectionListLocator)
                {
                    return ((this.Locator as SelectionListLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                else if (this.Locator is NlpLocator)
                {
                    return ((this.Locator as NlpLocator).Fields)?.FirstOrDefault(p => p.Id == locatorFieldId);
                }
                return null;
            }
            set
            {
                // Writes the backing field directly, bypassing the empty-Guid guard of
                // LocatorFieldId; this is the only path that clears the link.
                if (value == null)
                {
                    this.locatorFieldId = new Guid();
                }
                else
                {
                    this.locatorFieldId = value.Id;
                }
            }
        }
        public Guid LocatorId
        {
            get { return this.locatorId; }
            // An empty Guid is ignored here, so this property can never clear the link. Only the
            // Locator setter with null resets locatorId, as SetSearchType does.
            set { if (!value.Equals(new Guid())) { this.locatorId = value; } }
        }
        public ILocator Locator
        {
            get
            {
                // An unset link short-circuits here, so neither the hook nor the collection is
                // queried.
                if (this.locatorId.Equals(new Guid())) { return null; }
                else
                {
                    // A subscribed hook takes precedence; LocatorsCollection is used only when no
                    // handler is attached.
                    if (ExtractionField.GetLocator != null) { return ExtractionField.GetLocator(this.locatorId); }
                    return LocatorsCollection.GetItem(this.locatorId);
                }
            }
            set
            {
                // Null resets the id to empty, which is how SetSearchType drops the link.
                if (value == null) { this.locatorId = new Guid(); }
                else { this.locatorId = value.Id; }
            }
        }

        public bool IsTable
        {
            get
            {
                // Example: MaxAlternatives 0 with no merging gives true; MaxAlternatives 1 gives
                // false; MaxAlternatives 5 with merging on also gives false, because merged
                // alternatives form one value.
                return this.MaxAlternatives != 1 && this.MergeAlternatives == false;
            }
        }

        /// <summary>
        /// Strings count as equal when both are null. LocatorField and TargetType go through their
        /// getters, so both locators are resolved, and two table-locator fields compare equal on
        /// TargetType whatever was stored. StoredLocator takes no part in the comparison.
        /// </summary>
        public bool CompareField(IExtractionField fieldToCompare)
        {
            // string.Equals in its static form accepts null on either side, so Name needs no
            // explicit null check.
            return (string.Equals(fieldToCompare.Name, Name)
                && fieldToCompare.AlternativeIndex == AlternativeIndex
                && fieldToCompare.DistinctValues == DistinctValues
                && fieldToCompare.FieldDataType == FieldDataType
                && fieldToCompare.FieldType == FieldType
                && fieldToCompare.Id == Id
                && fieldToCompare.IsRequired == IsRequired
                && fieldToCompare.LocatorField?.Id == LocatorField?.Id
                && fieldToCompare.LocatorId == LocatorId
                && fieldToCompare.MaxAlternatives == MaxAlternatives
                && fieldToCompare.MergeAlternatives == MergeAlternatives
                && fieldToCompare.SearchType == SearchType
                && fieldToCompare.TargetType == TargetType
                && (fieldToCompare.DefaultValue == null && DefaultValue == null || (fieldToCompare.DefaultValue != null && fieldToCompare.DefaultValue.Equals(DefaultValue)))
                && (fieldToCompare.Description == null && Description == null || (fieldToCompare.Description != null && fieldToCompare.Description.Equals(Description)))
                && (fieldToCompare.FixedValue == null && FixedValue == null || (fieldToCompare.FixedValue != null && fieldToCompare.FixedValue.Equals(FixedValue))));
        }

        /// <summary>
        /// Enums are written as their integer values, so renumbering an enum changes the meaning of
        /// saved files. Booleans are written as True or False, and null strings produce empty
        /// elements. TargetType is written through its getter, so a table field is always saved as
        /// Media.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // Element names must match the ones LoadFromXml reads; renaming one here breaks
            // loading of files saved later.
            XmlElement xnField = xml.CreateElement("Field");

            XmlElement xnFieldItem = xml.CreateElement("Id");
            xnFieldItem.InnerText = this.Id.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("Description");
            xnFieldItem.InnerText = this.Description;
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("Name");
            xnFieldItem.InnerText = this.Name;
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("FixedValue");
            xnFieldItem.InnerText = this.FixedValue;
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("DefaultValue");
            xnFieldItem.InnerText = this.DefaultValue;
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("MaxAlternatives");
            xnFieldItem.InnerText = this.MaxAlternatives.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("AlternativeIndex");
            xnFieldItem.InnerText = this.AlternativeIndex.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("DistinctValues");
            xnFieldItem.InnerText = this.DistinctValues.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("LocatorId");
            // Written as the Guid's default string form; an unlinked field writes the empty Guid,
            // which LocatorId's setter ignores on load.
            xnFieldItem.InnerText = this.LocatorId.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("LocatorFieldId");
            xnFieldItem.InnerText = this.LocatorFieldId.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("IsRequired");
            xnFieldItem.InnerText = this.IsRequired.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("MergeAlternatives");
            xnFieldItem.InnerText = this.MergeAlternatives.ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("TargetType");
            // Written as an int, the same way LoadFromXml casts it back.
            xnFieldItem.InnerText = ((int)this.TargetType).ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("FieldType");
            xnFieldItem.InnerText = ((int)this.FieldType).ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("SearchType");
            xnFieldItem.InnerText = ((int)this.SearchType).ToString();
            xnField.AppendChild(xnFieldItem);

            xnFieldItem = xml.CreateElement("FieldDataType");
            xnFieldItem.InnerText = ((int)this.FieldDataType).ToString();
            xnField.AppendChild(xnFieldItem);

            return xnField;
        }

        /// <summary>
        /// Fills this instance rather than a new one and returns it so calls can be chained;
        /// optional is passed unchanged to every SettingsLoader call. SearchType is assigned
        /// directly, not through SetSearchType, so no locator or fixed value is cleared while
        /// loading.
        /// </summary>
        public virtual IExtractionField LoadFromXml(XmlNode xnMain, bool optional)
        {
            this.Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            this.Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            this.Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            this.DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
            this.IsRequired = SettingsLoader.LoadBoolean(xnMain, "IsRequired", optional);
            this.MaxAlternatives = SettingsLoader.LoadInteger(xnMain, "MaxAlternatives", optional);
            this.AlternativeIndex = SettingsLoader.LoadInteger(xnMain, "AlternativeIndex", optional);
            this.DistinctValues = SettingsLoader.LoadBoolean(xnMain, "DistinctValues", optional);
            this.MergeAlternatives = SettingsLoader.LoadBoolean(xnMain, "MergeAlternatives", optional);
            // The setter only stores the value; the Media rule applies when it is read, after
            // LocatorId below is set.
            this.TargetType = (TargetTypes)SettingsLoader.LoadInteger(xnMain, "TargetType", optional);
            this.FieldType = (FieldTypes)SettingsLoader.LoadInteger(xnMain, "FieldType", optional);
            this.SearchType = (SearchTypes)SettingsLoader.LoadInteger(xnMain, "SearchType", optional);
            this.FieldDataType = (FieldDataTypes)SettingsLoader.LoadInteger(xnMain, "FieldDataType", optional);
            this.FixedValue = SettingsLoader.LoadString(xnMain, "FixedValue", optional);
            // Loaded after the other properties; an empty saved id leaves any link already on this
            // instance in place because of the setters' guards.
            this.LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            this.LocatorFieldId = SettingsLoader.LoadGuid(xnMain, "LocatorFieldId", optional);

            return this;
        }

        //Export/Import/Copy/Paste 
        internal BaseLocator StoredLocator{ get; set; }

        /// <summary>
        /// Captures the locator only when one is resolved now; it is kept in StoredLocator until
        /// UpdateFromStored or UnStoreItems uses it.
        /// </summary>
        public void StoreItems() 
        {
            // Locator is resolved once here and again on the next line, so both reads must give
            // the same locator.
            if(this.Locator != null)
            {
                this.StoredLocator = this.Locator as BaseLocator;
                StoredLocator.StoreItems();
            }
        }
        /// <summary>
        /// Lets the stored locator release its own stored children first, then drops the reference
        /// so a later paste does nothing.
        /// </summary>
        public void UnStoreItems() 
        {
            if(this.StoredLocator != null)
            {
                StoredLocator.UnStoreItems();
                StoredLocator = null;
            }
        }
        /// <summary>
        /// Registers the stored locator before its own stored children are processed, so they can
        /// be resolved against it. NewName and NewNumberedName differ only in the flag passed
        /// to AddItemGlobal. Both repoint this field at the stored locator's id.
        /// </summary>
        public void UpdateFromStored(RulePasteLogic logic) 
        {
            if(this.StoredLocator != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        // The flag passed to AddItemGlobal is the only difference from
                        // NewNumberedName.
                        LocatorsCollection.AddItemGlobal(this.StoredLocator, false);
                        this.LocatorId = this.StoredLocator.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        LocatorsCollection.AddItemGlobal(this.StoredLocator, true);
                        this.LocatorId = this.StoredLocator.Id;
                        break;
                    // LocatorId is not reassigned; the field keeps pointing at the id it already
                    // had.
                    case RulePasteLogic.Overwrite:
                        LocatorsCollection.ReplaceItemGlobal(this.StoredLocator);
                        break;
                }
                // Runs after registration on purpose, so the locator's children are handled only
                // once the locator itself is in the collection.
                StoredLocator.UpdateFromStored(logic);
            }
        }

        //IValidate
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            // Every check runs, so one field can report several errors at once; an empty list
            // means the field passed.
            List<ValidateResult> listResults = new List<ValidateResult>();
            // Search types with a negative enum value are exempt from needing a locator; every
            // other type reports an error when Locator resolves to null.
            if ((int)this.SearchType > -1 && this.Locator == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has no valid locator set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.ImportedField && string.IsNullOrWhiteSpace(this.FixedValue)) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has no import field name set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.Table && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a table locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.Zone && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a zone locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            // Example: a zone field with MaxAlternatives 0 (the constructor's value) fails here
            // even if index and merging are correct; it needs MaxAlternatives 1, AlternativeIndex
            // 1, no merging and a field type other than BatchField.
            if (this.SearchType == SearchTypes.Zone && this.Locator != null) { if(this.MaxAlternatives != 1 || this.AlternativeIndex != 1 || this.MergeAlternatives != false || this.FieldType == FieldTypes.BatchField) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a zone locator selected and cannot be combined with a FromIndex - ToIndex range other then 1-1, merging or field type batch", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); } }
            if (this.SearchType == SearchTypes.Database && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a database locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.FunctionFile && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a functionfile locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            // Classification and OnnxClassifier share one check and one message, as do the two
            // selection list types below.
            if (this.SearchType == SearchTypes.Classification || this.SearchType == SearchTypes.OnnxClassifier) { if (this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a classification locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); } }
            if (this.SearchType == SearchTypes.SelectionList || this.SearchType == SearchTypes.SelectionListModel) { if (this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a selection list locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); } }
            if (this.SearchType == SearchTypes.Nlp && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a NLP locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.Invoice && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has an invoice locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.Trainable && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a trainable locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.MailHeader && this.Locator != null && this.LocatorField == null) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has a mailheader locator selected but no locator field", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            if (this.SearchType == SearchTypes.ImportedField && string.IsNullOrWhiteSpace(this.FixedValue)) { listResults.Add(new ValidateResult("Field '" + this.Name + "' has searchtype ImportField but no importfield specified", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Field, parentIds)); }
            return listResults;
        }
    }
}
