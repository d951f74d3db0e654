/*
 * Describes one anchor rule: a regex SearchPattern, an optional dictionary link kept only as a
 * Guid, a weight, distances and allowed positions. SaveToXml and LoadFromXml use the same element
 * names, so an element written by one can be read back by the other. Validate checks the pattern,
 * and checks its '§' placeholder count against whether a dictionary currently resolves.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using CECommon.Interfaces;
using CECommon;
using System.Xml;
using System.Text.RegularExpressions;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public class LocatorAnchor : ILocatorAnchor
    {
        #region Containers
        /// <summary>
        /// The only store behind both Dictionary and DictionaryId; Guid.Empty means no dictionary
        /// is linked.
        /// </summary>
        private Guid dictionaryId;
        #endregion
        #region Properties

        public bool Enabled { get; set; }

        public string SearchPattern { get; set; }

        public List<AnchorPositions> AnchorPositions { get; set; }

        public double AnchorDistanceX { get; set; }

        public double AnchorDistanceY { get; set; }

        public AnchorDistanceLogic AnchorDistanceLogic { get; set; }

        public IDatabaseDictionary Dictionary
        {
            get
            {
                // The lookup runs on every read, through an attached GetDatabase handler first and
                // DatabasesCollection otherwise; the "as Dictionary" cast yields null when the
                // result is some other IDatabase type.
                if (dictionaryId.Equals(Guid.Empty))
                    return null;
                else if (GetDatabase != null)
                    return GetDatabase.Invoke(dictionaryId) as Dictionary;
                else return DatabasesCollection.GetItem(dictionaryId) as Dictionary;
            }
            set
            {
                // Assigning null is the only way to clear the link, because the DictionaryId
                // setter ignores Guid.Empty.
                if (value == null)
                    dictionaryId = Guid.Empty;
                else dictionaryId = value.Id;
            }
        }

        public int Weight { get; set; }

        /// <summary>
        /// Guid.Empty is ignored rather than stored, so assigning it keeps the previous id; this
        /// also applies when LoadFromXml reads an empty id.
        /// </summary>
        public Guid DictionaryId { get { return dictionaryId; } set { if (!value.Equals(Guid.Empty)) { dictionaryId = value; } } }

        #endregion

        #region Functions
        /// <summary>
        /// Static, so one handler serves every anchor instance; with several handlers attached, the
        /// invocation returns the last handler's result.
        /// </summary>
        public static event Func<Guid, IDatabase> GetDatabase;

        /// <summary>
        /// The pattern ".+" matches any non-empty run of characters; AnchorDistanceY and
        /// AnchorDistanceLogic keep their type defaults.
        /// </summary>
        public LocatorAnchor()
        {
            Enabled = true;
            SearchPattern = ".+";
            Weight = 100;
            AnchorPositions = new List<AnchorPositions>() { CECommon.Interfaces.AnchorPositions.Both };
            AnchorDistanceX = 10;
        }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement returnElement = xml.CreateElement("Anchor");
            XmlElement subElement;

            subElement = xml.CreateElement("Enabled");
            subElement.InnerText = Enabled.ToString();
            returnElement.AppendChild(subElement);

            subElement = xml.CreateElement("Weight");
            subElement.InnerText = Weight.ToString();
            returnElement.AppendChild(subElement);

            subElement = xml.CreateElement("AnchorDistanceX");
            // Doubles are written with the invariant culture so the saved text does not depend on
            // the machine's locale.
            subElement.InnerText = AnchorDistanceX.ToString(CultureInfo.InvariantCulture);
            returnElement.AppendChild(subElement);

            subElement = xml.CreateElement("AnchorDistanceY");
            subElement.InnerText = AnchorDistanceY.ToString(CultureInfo.InvariantCulture);
            returnElement.AppendChild(subElement);

            subElement = xml.CreateElement("AnchorDistanceLogic");
            subElement.InnerText = ((int)AnchorDistanceLogic).ToString();
            returnElement.AppendChild(subElement);

            subElement = xml.CreateElement("AnchorPositions");
            // Positions are stored as their integer values joined by ';', so two positions with
            // values 1 and 2 become "1;2", and an empty list becomes "".
            subElement.InnerText = string.Join(";", this.AnchorPositions.Select(p => ((int)p)));
            returnElement.AppendChild(subElement);

            subElement = xml.CreateElement("SearchPattern");
            subElement.InnerText = SearchPattern;
            returnElement.AppendChild(subElement);

            subElement = xml.CreateElement("DictionaryId");
            subElement.InnerText = DictionaryId.ToString();
            returnElement.AppendChild(subElement);

            return returnElement;
        }

        /// <summary>
        /// Returns this same instance so the call can be chained; what optional changes is decided
        /// by SettingsLoader.
        /// </summary>
        public virtual ILocatorAnchor LoadFromXml(XmlNode xnMain, bool optional)
        {
            Enabled = SettingsLoader.LoadBoolean(xnMain, "Enabled", optional);

            Weight = SettingsLoader.LoadInteger(xnMain, "Weight", optional);

            AnchorDistanceX = SettingsLoader.LoadDouble(xnMain, "AnchorDistanceX", optional);

            AnchorDistanceY = SettingsLoader.LoadDouble(xnMain, "AnchorDistanceY", optional);

            AnchorDistanceLogic = (AnchorDistanceLogic)SettingsLoader.LoadInteger(xnMain, "AnchorDistanceLogic", optional);

            SearchPattern = SettingsLoader.LoadString(xnMain, "SearchPattern", optional);

            DictionaryId = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);

            // Clearing first makes the loaded positions replace the constructor default instead of
            // adding to it; empty entries are dropped, so "1;;2" gives two positions, while a
            // non-numeric entry makes int.Parse throw.
            AnchorPositions.Clear();
            foreach (string position in SettingsLoader.LoadString(xnMain, "AnchorPositions", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                AnchorPositions.Add((AnchorPositions)int.Parse(position));
            }

            return this;
        }

        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> returnValue = new List<ValidateResult>();

            // An empty or null pattern yields only this one result; the placeholder and regex
            // checks are skipped.
            if (String.IsNullOrEmpty(SearchPattern))
                returnValue.Add(new ValidateResult("Pattern cannot be empty"));
            else
            {
                //char § mag uitsluitend in aanwezigheid van één enkele dictionary
                if (Dictionary == null)
                {
                    if (SearchPattern.Count(p => p == '§') > 0)
                    {
                        returnValue.Add(new ValidateResult("Invalid occurences of char '§'. This character is reserved as dictionary placeholder"));
                    }
                }
                if (Dictionary != null)
                {
                    // With a dictionary, exactly two '§' characters are required; none, one or
                    // three fail.
                    if (SearchPattern.Count(p => p == '§') != 2)
                    {
                        returnValue.Add(new ValidateResult("A dictionary is still linked to this pattern, please remove it"));
                    }
                }

                try
                {
                    // The '§§' pair is swapped for literal text before compiling, so only the rest
                    // of the syntax is checked; for example "Nr§§\d+" is tested as "NrTT\d+", and
                    // matching against "" just forces the pattern to be parsed.
                    Regex.Match("", SearchPattern.Replace("§§", "TT"));
                }
                catch (ArgumentException ex)
                {
                    returnValue.Add(new ValidateResult(String.Format("Invalid pattern: {0}", ex.Message)));
                }
            }

            return returnValue;
        }

        public virtual bool HasDatabaseId(Guid id)
        {
            return DictionaryId.Equals(id);
        }

        /// <summary>
        /// Leaves the id unchanged when it differs from oldId, and also when newId is Guid.Empty
        /// because the setter ignores it.
        /// </summary>
        public virtual void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            if (DictionaryId.Equals(oldId))
                DictionaryId = newId;
        }


        #endregion
    }
}
