using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// A trainable locator field points to a trainable locator in the tables storage.
    /// It inherits the locator field, and brings also a zone to the table, where fields are expected to be found.
    /// </summary>
    /// <remarks>
    /// This field keeps reference to a locator object. This object is stored to locator profile object collection.
    /// Locator object itself is stored inside, so the object itself cannot be compared, due to obviously different identifier.
    /// Using GUIDs allows referencing to a global table object, to prevent infinite loop by storing back stores of the inside table object.
    /// </remarks>
    /// <since>4.0.1</since>
    [Serializable]
    public class TrainableLocatorField : ITrainableLocatorField
    {
        /// <summary>
        /// Empty constructor for trainable locator field
        /// </summary>
        public TrainableLocatorField()
        {

            // Same defaults as a table locator field, plus a 2 mm margin on each axis.
            MaxAlternatives = 1;
            AlternativeIndex = 1;
            MergeChars = ";";
            MarginX = 2;
            MarginY = 2;
            Results = new List<IAlternative>();
            // A fresh identifier per instance; LoadFromXml overwrites it with the stored one.
            Id = Guid.NewGuid();
        }
        /// <summary>
        /// Locator field identifier
        /// </summary>
        /// <since>4.0.1</since>
        public Guid Id { get; set; }
        /// <summary>
        /// Locator field name
        /// </summary>
        /// <since>4.0.1</since>
        public String Name { get; set; }
        /// <summary>
        /// Maximum alternatives eligible to export
        /// </summary>
        /// <remarks>
        /// If there is more than one results found, only include max alternatives, usually 1 for field wise exports
        /// </remarks>
        /// <since>4.0.1</since>
        public int MaxAlternatives { get; set; }
        /// <summary>
        /// Alternative index in matched alternatives
        /// </summary>
        /// <remarks>
        /// During matching, table contains alternatives. 
        /// Field hold instruction, which alternative(s) to export.
        /// If index is set to 0, all alternatives are included.
        /// When user sets -1, all alternatives will be concatenated to fit the field.
        /// If index is set to value, only single alternative is included.
        /// </remarks>
        /// <since>4.0.1</since>
        public int AlternativeIndex { get; set; }
        /// <summary>
        /// Default value, in case nothing was found
        /// </summary>
        /// <since>4.0.1</since>
        public String DefaultValue { get; set; }
        /// <summary>
        /// Merge chars
        /// </summary>
        /// <remarks>
        /// If there are multiple values to be returned, merge them using merge chars. Only needed when alternative is set to "concatenate alternatives" i.e -1
        /// </remarks>
        /// <since>4.0.1</since>
        public String MergeChars { get; set; }

        /// <summary>
        /// Margin in millimeters inside zone for extractor to search for the table.
        /// Example: margin of 2mm means that table can be matched "outside the zone", if there is something inside the zone.
        /// Lover the value, the more accurate table search performs, for the exact zone, but also fails more often.
        /// </summary>
        /// <since>4.0.1</since>
        public int MarginX { get; set; }
        /// <summary>
        /// Vertical margin, defined in <see cref="MarginX"/>
        /// </summary>
        /// <since>4.0.1</since>
        public int MarginY {get; set;}
        /// <summary>
        /// Zone area not used in matching locator tables, but can be referenced, if only inside zone is matched
        /// </summary>
        /// <since>4.0.1</since>
        public bool IsFixedZone {get;set;}
        /// <summary>
        /// Either used from zone locator, or automatically found during matching.
        /// Field cannot reference to Fixed zone fields and regular table fields at the same time
        /// </summary>
        /// <since>4.0.1</since>
        public bool IsAutoTrain {get;set;}
        /// <summary>
        /// Found results are stored in this object
        /// </summary>
        /// <since>4.0.1</since>
        public List<IAlternative> Results { get; set; }
        /// <summary>
        /// Locator storage identifier
        /// </summary>
        /// <since>4.0.1</since>
        private Guid locatorId;
        /// <summary>
        /// Locator identifier, which is stored to locator settings
        /// </summary>
        /// <since>4.0.1</since>
        public Guid LocatorId
        {
            get
            {
                return locatorId;
            }
            set
            {
                // An empty Guid is ignored, so this setter can never clear the reference; only
                // assigning null to Locator does that.
                if (!value.Equals(new Guid()))
                {
                    locatorId = value;
                }
            }
        }
        /// <summary>
        /// Locator settings object
        /// </summary>
        /// <remarks>
        /// Objets are stored to collection, this points to the object
        /// </remarks>
        /// <since>4.0.1</since>
        public ILocator Locator
        {
            get
            {
                // No locator assigned, so neither the event nor the collection is asked.
                if (locatorId.Equals(new Guid())) return null;
                // A subscriber to GetLocator takes precedence; LocatorsCollection is only the
                // fallback.
                if (GetLocator != null)
                {
                    // With several subscribers, only the last handler's return value is seen.
                    return GetLocator(locatorId);
                }
                else
                {
                    return LocatorsCollection.GetItem(locatorId);
                }
            }
            set
            {
                if (value == null)
                {
                    // Setting Locator to null is the one way to reset the reference to empty.
                    locatorId = new Guid();
                }
                else
                {
                    // Only the identifier is kept; the object is looked up again on each read.
                    locatorId = value.Id;
                }
            }
        }
        /// <summary>
        /// Save locator field contents to xml
        /// </summary>
        /// <since>4.0.1</since>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn;
            XmlElement xnField = xml.CreateElement("Field");
            xn = xml.CreateElement("Id");
            xn.InnerText = Id.ToString();
            xnField.AppendChild(xn);

            xn = xml.CreateElement("Name");
            xn.InnerText = Name;
            xnField.AppendChild(xn);
            xn = xml.CreateElement("DefaultValue");
            xn.InnerText = DefaultValue;
            xnField.AppendChild(xn);
            xn = xml.CreateElement("MaxAlternatives");
            xn.InnerText = MaxAlternatives.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("AlternativeIndex");
            xn.InnerText = AlternativeIndex.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("LocatorId");
            xn.InnerText = LocatorId.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("MergeChars");
            // MergeChars must not be null here, or ToString throws.
            xn.InnerText = MergeChars.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("MarginX");
            xn.InnerText = MarginX.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("MarginY");
            xn.InnerText = MarginY.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("IsFixedZone");
            // Booleans are written as "True"/"False" by bool.ToString.
            xn.InnerText = IsFixedZone.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("IsAutoTrain");
            xn.InnerText = IsAutoTrain.ToString();
            xnField.AppendChild(xn);

            return xnField;
        }
        /// <summary>
        /// Load locator field contents from xml
        /// </summary>
        /// <since>4.0.1</since>
        public virtual ITrainableLocatorField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
            MaxAlternatives = SettingsLoader.LoadInteger(xnMain, "MaxAlternatives", optional);
            AlternativeIndex = SettingsLoader.LoadInteger(xnMain, "AlternativeIndex", optional);
            MergeChars = SettingsLoader.LoadString(xnMain, "MergeChars", optional);
            // An empty LocatorId in the XML leaves any existing reference in place.
            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            MarginX = SettingsLoader.LoadInteger(xnMain, "MarginX", optional);
            MarginY = SettingsLoader.LoadInteger(xnMain, "MarginY", optional);
            IsFixedZone = SettingsLoader.LoadBoolean(xnMain, "IsFixedZone", optional);
            IsAutoTrain = SettingsLoader.LoadBoolean(xnMain, "IsAutoTrain", optional);
            return this;
        }
        /// <summary>
        /// Used for copy-paste interface, stores items before copying
        /// </summary>
        /// <since>5.1.5</since>
        internal ExtractionTypes.BaseLocator StoredLocator { get; set; }
        /// <summary>
        /// Event to request a locator setting object from global collection
        /// </summary>
        /// <since>5.1.0</since>
        public static event Func<Guid, ILocator> GetLocator;
        /// <summary>
        /// Stores items in collections before copy-pasting
        /// </summary>
        /// <since>5.1.5</since>
        public void StoreItems()
        {
            if (Locator != null)
            {
                // The cast yields null for a locator that is not a BaseLocator, and the next call
                // then throws.
                StoredLocator = Locator as ExtractionTypes.BaseLocator;
                StoredLocator.StoreItems();
            }
        }
        /// <summary>
        /// Clean up after copypaste is complete, to keep memory usage low.
        /// </summary>
        /// <since>5.1.5</since>
        public void UnStoreItems()
        {
            if (StoredLocator != null)
            {
                StoredLocator.UnStoreItems();
                // Dropping the reference lets the stored copy be collected after paste.
                StoredLocator = null;
            }
        }
        /// <summary>
        /// Updated from items stored to collections. 
        /// Updates locator item to proper global collection based on the logic used in copy-paste
        /// </summary>
        /// <param name="logic">Logic used in copy-paste</param>
        /// <since>5.1.5</since>
        public void UpdateFromStored(RulePasteLogic logic)
        {
            if (StoredLocator != null)
            {
                // NewName and NewNumberedName add the locator and re-point this field at its
                // identifier; Overwrite replaces the global entry in place and keeps the current
                // identifier.
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        LocatorsCollection.AddItemGlobal(StoredLocator, false);
                        LocatorId = StoredLocator.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        LocatorsCollection.AddItemGlobal(StoredLocator, true);
                        LocatorId = StoredLocator.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        LocatorsCollection.ReplaceItemGlobal(StoredLocator);
                        break;
                }
                // Nested items are updated only after the locator itself is in the global
                // collection.
                StoredLocator.UpdateFromStored(logic);
            }
        }
        /// <summary>
        /// Validate locator field
        /// </summary>
        /// <since>5.1.9</since>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> res = new List<ValidateResult>();
            // Unlike a table locator field, a trainable field without a resolvable locator is
            // reported; this also covers an identifier missing from the collection.
            if (Locator == null)
            {
                res.Add(new ValidateResult("Field '" + Name + "' has no valid locator set"));
            }
            return res;
        }
    }
}
