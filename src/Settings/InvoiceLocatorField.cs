/*
 * Describes an invoice field linked by Id to a locator, with a default value, merge characters,
 * and limits on how many alternatives are kept and which one is used. The locator is resolved on
 * demand, first through the static GetLocator event if anything has subscribed, and otherwise from
 * the static LocatorsCollection. Id, Name, DefaultValue, MaxAlternatives, AlternativeIndex,
 * LocatorId and MergeChars are saved as children of a Field node and read back by the same names.
 * For copy-paste, StoreItems caches the locator, UpdateFromStored adds it to or replaces it in
 * LocatorsCollection and relinks, and UnStoreItems drops the cache.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon;
using CECommon.Interfaces;

namespace CEActExtraction.Settings
{
    [Serializable]
    
    
    public class InvoiceLocatorField : IInvoiceLocatorField, ILocatorField, IValidate, IItemsCopyPaste
    {
        /// <summary>
        /// An optional override for locator lookup. When it is null, the getter uses
        /// LocatorsCollection.GetItem.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;
        public InvoiceLocatorField()
        {
            // Results starts empty, so alternatives can be added without a null check.
            Results = new List<IAlternative>();
        }

        public bool IsTrainable { get; set; }
        public bool IsFixedField { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int MaxAlternatives { get; set; }
        public int AlternativeIndex { get; set; }
        public string DefaultValue { get; set; }
        public string MergeChars { get; set; }

        public List<IAlternative> Results { get; set; }

        private Guid locatorId = new Guid();
        /// <summary>
        /// An empty Guid is ignored, so clearing the link requires Locator = null.
        /// </summary>
        public Guid LocatorId { get { return locatorId; } set { if (!value.Equals(default(Guid))) locatorId = value; } }
        public ILocator Locator
        {
            get
            {
                // Unlike DatabaseLocatorField, this getter does not consult the stored copy, so
                // during a paste it still resolves the locator through the global lookup.
                if (locatorId.Equals(default(Guid))) return null;
                else if (GetLocator != null) return GetLocator(locatorId);
                else return LocatorsCollection.GetItem(locatorId);
            }
            set { if (value == null) locatorId = default(Guid); else locatorId = value.Id; }
        }

        #region IXmlSerialization

        /// <summary>
        /// IsTrainable, IsFixedField and Results are not written, so LoadFromXml does not restore
        /// them.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = xml.CreateElement("Field");
            XmlElement xnNode = xml.CreateElement("Id");
            xnNode.InnerText = Id.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("Name");
            xnNode.InnerText = Name;
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("DefaultValue");
            xnNode.InnerText = DefaultValue;
            xn.AppendChild(xnNode);


            xnNode = xml.CreateElement("MaxAlternatives");
            xnNode.InnerText = MaxAlternatives.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("AlternativeIndex");
            xnNode.InnerText = AlternativeIndex.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("LocatorId");
            xnNode.InnerText = LocatorId.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("MergeChars");
            xnNode.InnerText = MergeChars;
            xn.AppendChild(xnNode);

            return xn;
        }

        public virtual IInvoiceLocatorField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);

            MaxAlternatives = SettingsLoader.LoadInteger(xnMain, "MaxAlternatives", optional);
            AlternativeIndex = SettingsLoader.LoadInteger(xnMain, "AlternativeIndex", optional);
            MergeChars = SettingsLoader.LoadString(xnMain, "MergeChars", optional);
            // LocatorId is read last. An empty value leaves any existing link in place because of
            // the setter.
            LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            return this;
        }
        #endregion

        internal BaseLocator StoredLocator { get; set; }

        public void StoreItems()
        {
            if (Locator != null)
            {
                // The resolved locator is kept as a BaseLocator, the type that UpdateFromStored
                // passes to LocatorsCollection.
                StoredLocator = Locator as BaseLocator;
                StoredLocator.StoreItems();
            }
               
        }

        /// <summary>
        /// Lets the locator release its own cache first, then drops this field's reference to it.
        /// </summary>
        public void UnStoreItems()
        {
            if (StoredLocator != null)
            {
                StoredLocator.UnStoreItems();
                StoredLocator = null;
            }
        }

        /// <summary>
        /// NewName and NewNumberedName add the stored locator globally and relink to its Id; Overwrite
        /// replaces the global locator and keeps the current Id. Nested items are then updated
        /// with the same logic.
        /// </summary>
        public void UpdateFromStored(RulePasteLogic logic)
        {
            if(StoredLocator != null)
            {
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

                StoredLocator.UpdateFromStored(logic);
            }
        }

        /// <summary>
        /// Always reports no problems; the locator link is not checked here.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> lstValidateResult = new List<ValidateResult>();
            return lstValidateResult;
        }
    }
}
