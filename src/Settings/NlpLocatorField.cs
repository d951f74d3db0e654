/*
 * Describes an Nlp locator field with an Id, a Name and an IsEnabled flag, and saves and loads
 * those three values as children of a Field node. Results collects alternatives and is not
 * persisted. Validation always passes and the copy-paste steps do nothing.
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
    
    
    public class NlpLocatorField : INlpLocatorField, ILocatorField, IValidate, IItemsCopyPaste
    {
        public NlpLocatorField()
        {
            // Results starts as an empty list, so alternatives can be added without a null check.
            Results = new List<IAlternative>();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }   

        public List<IAlternative> Results { get; set; }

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

            xnNode = xml.CreateElement("IsEnabled");
            xnNode.InnerText = IsEnabled.ToString();
            xn.AppendChild(xnNode);
            return xn;
        }

        /// <summary>
        /// Reads the same three element names that SaveToXml writes and returns this instance.
        /// </summary>
        public virtual INlpLocatorField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
         
            IsEnabled = SettingsLoader.LoadBoolean(xnMain, "IsEnabled", optional);
            return this;
        }
        #endregion

       


        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> lstValidateResult = new List<ValidateResult>();
            return lstValidateResult;
        }

        internal BaseLocator StoredLocator { get; set; }
        /// <summary>
        /// Store, unstore and update are empty, so a paste copies no linked items for this field.
        /// </summary>
        public void StoreItems()
        {
        }

        public void UnStoreItems()
        {
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }
    }
}
