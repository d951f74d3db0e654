using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// Zone locator item expresses the field, which is being searched within main zone in the matching. 
    /// Field stores also results of the matching in Results object.
    /// This object must be inherited by a derived class, which finalizes the logic.
    /// </summary>
    /// <since>4.3.5</since>
    [Serializable]
    public abstract class ZoneLocatorItem : IZoneLocatorItem
    {
        /// <summary>
        /// Zone locator field constructor
        /// </summary>
        /// <since>4.3.5</since>
        public ZoneLocatorItem()
        {
            // Default 10 by 10 region at location 1,1; subclasses may replace it.
            this.Region = new RegionF() { Height = 10, Width = 10, LocX = 1, LocY = 1 };
            Results = new List<List<IAlternative>>();
            OffsetsX = new List<int>();
            OffsetsY = new List<int>();
            // A fresh identifier per instance; LoadFromXml overwrites it with the stored one.
            Id = Guid.NewGuid();
        }
        /// <summary>
        /// Zone locator type
        /// </summary>
        /// <since>4.3.5</since>
        public ZoneLocatorFieldTypes Type { get; set; }
        /// <summary>
        /// Regular expression matching alternatives found from the locator field matching.
        /// First level is list of alternatives results are found. For example, there are multiple barcodes, and the field expects to find match only for one of them. 
        /// Otherwise the system will state that multiple alternatives are found, so it's hard to decide which one to include (or to include multiple).
        /// Second level is list of alternatives, for example there may be multiple barcodes in the area.
        /// </summary>
        /// <since>4.3.5</since>
        public List<List<IAlternative>> Results { get; set; }
        /// <summary>
        /// Horizontal distances in pixels between zone position and actual location of the field. 
        /// </summary>
        /// <remarks>
        /// Only expected to set when multiple results are found, thus indicating the "correct" versus  "wrong" results.
        /// Index of the value in list points to corresponding result alternative
        /// </remarks>
        /// <since>4.3.5</since>
        public List<int> OffsetsX { get; set; }
        /// <summary>
        /// Vertical distances in pixels between zone position and actual location of the field. 
        /// </summary>
        /// <remarks>
        /// Only expected to set when multiple results are found, thus indicating the "correct" versus  "wrong" results.
        /// Index of the value in list points to corresponding result alternative
        /// </remarks>
        /// <since>4.3.5</since>
        public List<int> OffsetsY { get; set; }
        /// <summary>
        /// Identity for zone locator field
        /// </summary>
        /// <since>4.3.5</since>
        public Guid Id { get; set; }
        /// <summary>
        /// Name of the zone locator field
        /// </summary>
        /// <since>4.3.5</since>
        public String Name { get; set; }
        /// <summary>
        /// Relative distances and area for the zone locator field. In case there is area in the trainable zone
        /// </summary>
        /// <remarks>
        /// Measurements are relative to trainable zone location, so that, for example RelativeX is distance
        /// from LocX percent. If zone locator field is at 0.4 by xcoordinate, and RelativeX is 0.1, 
        /// the zone locator field matching is started from coordinates of 0.5 by x coordinate in the trainable zone. 
        /// </remarks>
        /// <since>4.3.5</since>
        public RegionF Region { get; set; }
        /// <summary>
        /// Save zone locator field contents to xml
        /// </summary>
        /// <since>4.3.5</since>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn;
            XmlElement xnField = xml.CreateElement("Field");

            xn = xml.CreateElement("Id");
            xn.InnerText = Id.ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("Type");
            // Type is written as its integer value and is not read back in LoadFromXml; each
            // subclass constructor sets it.
            xn.InnerText = ((int)Type).ToString();
            xnField.AppendChild(xn);
            xn = xml.CreateElement("Name");
            xn.InnerText = Name;
            xnField.AppendChild(xn);

            // The region writes its own child element inside the field.
            xnField.AppendChild(this.Region.SaveToXml(xml));

            return xnField;
        }
        /// <summary>
        /// Load locator field contents from xml
        /// </summary>
        /// <since>4.3.5</since>
        public virtual IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            // Loads into the existing Region instance, so the constructor's default must be
            // present before loading.
            Region.LoadFromXml(xnMain, optional);

            return this;
        }

        /// <summary>
        /// Validate zone locator field
        /// </summary>
        public virtual List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> res = new List<ValidateResult>();

            // Base items have nothing to check; subclasses add their own rules.
            return res;
        }
        /// <summary>
        /// Used for copy-paste interface, stores current profile item before copying
        /// </summary>
        /// <since>5.1.5</since>
        protected SettingsProfile StoredProfile { get; set; }
        /// <summary>
        /// Stores items in collections before copy-pasting
        /// </summary>
        /// <since>5.1.5</since>
        public virtual void StoreItems()
        {
            //nothing be default
        }
        /// <summary>
        /// Updated from items stored to collections. 
        /// Updates profile item to proper global collection based on the logic used in copy-paste
        /// </summary>
        /// <param name="logic">Logic used in copy-paste</param>
        /// <since>5.1.5</since>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
            //nothing be default
        }
        /// <summary>
        /// Clean up after copypaste is complete, to keep memory usage low.
        /// </summary>
        /// <since>5.1.5</since>
        public virtual void UnStoreItems()
        {
            if (StoredProfile != null) 
            { 
                // The stored profile releases its own items before the reference is dropped.
                StoredProfile.UnStoreItems(); 
                StoredProfile = null;
            }
        }

    }
}
