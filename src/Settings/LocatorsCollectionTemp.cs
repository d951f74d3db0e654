/*
 * Loads locator lists from a Locators XML node, which has one child node per list. The lists go
 * into the public static List<BaseLocator> properties of LocatorsCollection, found by reflection;
 * the instance lists declared here are not filled by this method. For each property whose name
 * does not start with All, the list is cleared and refilled from the child node of the same name,
 * and the first child decides the concrete locator type. A list node that names a resolvable type
 * but yields no locators raises an exception.
 */
using CEActExtraction.Settings.ExtractionTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace CEActExtraction.Settings
{
    public class LocatorsCollectionTemp
    {
        public List<BaseLocator> FormatLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> BarcodeLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> TableLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> MailHeaderLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> ZoneLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> DatabaseLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> ScriptLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> ComboLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> TrainableLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> InvoiceLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> FunctionFileLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> ClassLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> SelectionListLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> SelectionListModelLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> OnnxClassifierLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> NlpLocators { get; set; } = new List<BaseLocator>();
        public List<BaseLocator> PersonLocators { get; set; } = new List<BaseLocator>();

        public void LoadFromXml(XmlNode xnMain)
        {
            // Static public properties are matched to XML nodes by name, so renaming a property
            // changes which node it loads from.
            PropertyInfo[] lstProperties = typeof(LocatorsCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);
            string mainNodeName = "Locators";
            // Properties whose names start with All are neither cleared nor loaded.
            foreach (PropertyInfo piLocatorList in lstProperties.Where(p => !p.Name.StartsWith("All")))
            {
                bool bIsLocatorInSettings = false;
                List<BaseLocator> locators = piLocatorList.GetValue(null, null) as List<BaseLocator>;
                // Each list is cleared even when its node is absent, so a missing node leaves an
                // empty list.
                locators.Clear();
                XmlNode xnLocatorList = xnMain.SelectSingleNode(string.Format("{0}/{1}", mainNodeName, piLocatorList.Name));
                if (xnLocatorList != null)
                {
                    if (xnLocatorList.ChildNodes.Count > 0)
                    {
                        // The type comes from the first child's AssemblyQualifiedName attribute
                        // when that child has any attributes, and otherwise from its element name.
                        // All siblings are then selected by that type's FullName, so children of
                        // another type are not loaded.
                        Type type = xnLocatorList.FirstChild.Attributes.Count > 0 ? Type.GetType(xnLocatorList.FirstChild.Attributes["AssemblyQualifiedName"].Value) : Type.GetType(xnLocatorList.FirstChild.Name);
                        if (type != null)
                        {
                            bIsLocatorInSettings = true;
                            foreach (XmlNode xnLocator in xnMain.SelectNodes(string.Format("{0}/{1}/{2}", mainNodeName, piLocatorList.Name, type.FullName)))
                            {
                                BaseLocator locator = (BaseLocator)Activator.CreateInstance(type);
                                // A locator whose Id is already in the list is dropped, so
                                // duplicate Ids keep the first occurrence.
                                if (!locators.Any(p => p.Id.Equals(locator.LoadFromXml(xnLocator, false).Id)))
                                {
                                    locators.Add((BaseLocator)locator.LoadFromXml(xnLocator, false));
                                }
                            }
                        }
                    }
                    // Throws only when a type was resolved but the list is still empty. An empty
                    // list node or a type that cannot be resolved passes without error.
                    if (!locators.Any() & bIsLocatorInSettings)
                    {
                        throw new Exception(mainNodeName + " list was not filled correctly");
                    }
                }
            }
        }
    }
}
