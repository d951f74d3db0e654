/*
 * Holds the matching settings for one local database field and moves them to and from XML.
 * SaveToXml writes each setting as a child element of a LocalDatabaseField element. LoadFromXml
 * reads the same element names back through SettingsLoader, so the names in the two methods must
 * stay in step. Substitution pairs travel as one packed string, and Validate reports pairs whose
 * search key is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CECommon.Interfaces;
using CECommon;
using System.Xml;

namespace CEActExtraction.Settings.Databases
{
    [Serializable]
    public class LocalDatabaseField : ILocalDatabaseField, IValidate
    {
        public string IgnoreChars { get; set; } = string.Empty;

        /// <summary>
        /// Default constructor
        /// </summary>
        public LocalDatabaseField()
        {
            // Substitutions has no setter, so the list is created only here and every later
            // change, including LoadFromXml, edits this same instance.
            Substitutions = new List<KeyValuePair<string, string>>();
        }

        public string Name { get; set; }

        public bool IsFuzzySearch { get; set; }

        public bool IsIgnoreSpaces { get; set; }

        public bool IsIgnoreCase { get; set; }

        public List<KeyValuePair<string, string>> Substitutions { get; }

        #region persist methods

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = xml.CreateElement("LocalDatabaseField");
            XmlElement xnNode = xml.CreateElement("Name");
            xnNode.InnerText = Name;
            xn.AppendChild(xnNode);
            xnNode = xml.CreateElement("IsFuzzySearch");
            // bool.ToString writes "True" or "False", which LoadFromXml reads back through
            // SettingsLoader.LoadBoolean.
            xnNode.InnerText = IsFuzzySearch.ToString();
            xn.AppendChild(xnNode);
            xnNode = xml.CreateElement("IsIgnoreCase");
            xnNode.InnerText = IsIgnoreCase.ToString();
            xn.AppendChild(xnNode);
            xnNode = xml.CreateElement("IsIgnoreSpaces");
            xnNode.InnerText = IsIgnoreSpaces.ToString();
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("IgnoreChars");
            xnNode.InnerText = IgnoreChars;
            xn.AppendChild(xnNode);

            xnNode = xml.CreateElement("Substitutions");
            // Each pair becomes key|value and pairs are joined by ||, so (O,0) and (l,1) give
            // "O|0||l|1", which LoadFromXml splits back into the same two pairs.
            xnNode.InnerText = string.Join("||",
                Substitutions.Select(p => p.Key + "|" + p.Value));
            xn.AppendChild(xnNode);


            return xn;
        }

        public virtual ILocalDatabaseField LoadFromXml(XmlNode xnMain, bool optional)
        {
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            IsFuzzySearch = SettingsLoader.LoadBoolean(xnMain, "IsFuzzySearch", optional);
            IsIgnoreCase = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreCase", optional);
            IsIgnoreSpaces = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreSpaces", optional);
            IgnoreChars = SettingsLoader.LoadString(xnMain, "IgnoreChars", optional);

            // Clearing first means a load replaces the pairs already held instead of appending to
            // them.
            Substitutions.Clear();
            // Empty segments are dropped, so an empty saved string loads as no substitutions. An empty
            // value before the separator gives "|||", which becomes "|§§" so the value survives the
            // split: "O|||l|1" gives O→"" and l→1.
            foreach (string item in SettingsLoader.LoadString(xnMain, "Substitutions", optional)
                .Replace("|||", "|§§").Replace("||", "§§").Split(new[] { "§§" }, StringSplitOptions.RemoveEmptyEntries))
                Substitutions.Add(new KeyValuePair<string, string>(item.Split('|')[0], item.Split('|')[1]));

            return this;
        }

        #endregion

        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            var returnList = new List<ValidateResult>();

            // Only empty or null keys are reported; an empty value passes, and one result is added
            // for each offending pair.
            foreach (var item in Substitutions)
                if (string.IsNullOrEmpty(item.Key))
                    returnList.Add(new ValidateResult(
                        "Field '" + Name + "' has an invalid empty substitution search key"));

            return returnList;
        }
    }
}
