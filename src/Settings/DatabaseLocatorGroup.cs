/*
 * Groups database locator fields under an Index and a Name, with horizontal and vertical distances
 * and a minimum number of fields found. These values are saved and loaded as child elements of a
 * Group node.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using CECommon;
using CECommon.Interfaces;

namespace CEActExtraction.Settings
{
    [Serializable]
    public class DatabaseLocatorGroup : IDatabaseLocatorGroup
    {        
        /// <summary>
        /// The defaults of 10, 10 and 2 hold for a new group only until LoadFromXml assigns every
        /// property.
        /// </summary>
        public DatabaseLocatorGroup()
        {            
            DistanceX = 10;
            DistanceY = 10;
            MinFieldsFound = 2;
        }


        public int Index { get; set; }
        public string Name { get; set; }
        public int DistanceX { get; set; }
        public int DistanceY { get; set; }
        public int MinFieldsFound { get; set; }
       

        #region IXmlSerialization
        /// <summary>
        /// Writes the five values in a fixed order, under the same element names that LoadFromXml
        /// looks up. The integers use the current culture's ToString.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = xml.CreateElement("Group");

            XmlElement xnNode = xml.CreateElement("Index");
            xnNode.InnerText = Index.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("Name");
            xnNode.InnerText = Name;
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("DistanceX");
            xnNode.InnerText = DistanceX.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("DistanceY");
            xnNode.InnerText = DistanceY.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("MinFieldsFound");
            xnNode.InnerText = MinFieldsFound.ToString();
            xn.AppendChild(xnNode);     
       

            return xn;
        }

        /// <summary>
        /// Returns this concrete type rather than the interface, so a caller can use the loaded
        /// group directly.
        /// </summary>
        public virtual DatabaseLocatorGroup LoadFromXml(XmlNode xnMain, bool optional)
        {            
            Index = SettingsLoader.LoadInteger(xnMain, "Index", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            DistanceX = SettingsLoader.LoadInteger(xnMain, "DistanceX", optional);
            DistanceY = SettingsLoader.LoadInteger(xnMain, "DistanceY", optional);
            MinFieldsFound = SettingsLoader.LoadInteger(xnMain, "MinFieldsFound", optional);
            

            return this;
        }
        #endregion
      
    }
}
