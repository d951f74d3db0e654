using System.Collections;
using System.Reflection;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    /// <summary>Base of every settings profile (extraction, recognition, image cleanup).</summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject, IItemsCopyPaste
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public Guid ProjectId { get; set; }
        /// <summary>The built-in default profile; validation treats it as "no profile selected".</summary>
        public bool IsDefault { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml) => SaveBaseToXml(xml, xml.CreateElement(GetType().FullName));

        public virtual ISettingsObject LoadFromXml(XmlNode node, bool optional)
        {
            LoadBaseToXml(node);
            return this;
        }

        public virtual List<ValidateResult> Validate() => new List<ValidateResult>();

        public virtual void StoreItems() { }
        public virtual void UnStoreItems() { }
        public virtual void UpdateFromStored(RulePasteLogic logic) { }

        public virtual bool HasLocatorId(Guid id) => false;
        public virtual void ReplaceLocatorId(Guid oldId, Guid newId) { }
        public virtual bool HasProfileId(Guid id) => false;
        public virtual void ReplaceProfileId(Guid oldId, Guid newId) { }

        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement element)
        {
            element.AppendSetting("Id", Id);
            element.AppendSetting("Name", Name);
            element.AppendSetting("IsDefault", IsDefault);
            return element;
        }

        protected SettingsProfile LoadBaseToXml(XmlNode node)
        {
            Id = node.LoadGuid("Id", false);
            Name = node.LoadString("Name", false);
            IsDefault = node.LoadBoolean("IsDefault", true);
            return this;
        }
    }

    /// <summary>List persistence shared by the locator and database collections.</summary>
    public static class BaseItemsCollection
    {
        public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items) => items.FirstOrDefault(p => p.Id == id);

        /// <summary>Stores the item in place of the one with its id, or adds it; saved as new it first gets a new id.</summary>
        public static Guid SaveSettings<T>(ISettingsObject item, bool saveAsNew, IList items)
        {
            if (saveAsNew)
                item.GetType().GetProperty("Id").SetValue(item, Guid.NewGuid());
            var existing = items.Cast<ISettingsObject>().FirstOrDefault(p => p.Id == item.Id);
            if (existing != null)
                items[items.IndexOf(existing)] = (T)item;
            else
                items.Add((T)item);
            return item.Id;
        }

        /// <summary>Writes one element per list property (named like it) holding each item's XML; "All*" views are skipped.</summary>
        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode node, PropertyInfo[] props)
        {
            foreach (var prop in props.Where(p => !p.Name.StartsWith("All")))
            {
                if (prop.GetValue(null) is not IEnumerable list) continue;
                var xnList = xml.CreateElement(prop.Name);
                foreach (ISettingsObject item in list)
                    xnList.AppendChild(item.SaveToXml(xml));
                node.AppendChild(xnList);
            }
            return xml;
        }
    }
}
