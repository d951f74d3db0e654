/*
 * Holds one configurable search pattern, made of regex or fixed text, matching options, key/value
 * substitutions and an optional dictionary link, and reads and writes it as XML. The dictionary is
 * kept only as an id. The Dictionary property resolves that id through the static
 * GetDictionarySettings event, so a handler must be subscribed before Dictionary is read with a
 * non-empty id. Validate collects messages about an empty or invalid regex, misplaced '§'
 * placeholders, ignored characters and spaces appearing in the pattern, and options that disagree
 * with the linked dictionary. HasDatabaseId and ReplaceDatabaseId let callers find and remap the
 * dictionary reference.
 */
namespace CEActExtraction.Settings.ExtractionTypes;

using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// A piece of regex
/// </summary>
[Serializable]
public class Pattern : IExtractionPattern, IValidate, IMigrate, IItemsFindReplace
{
    public Pattern()
    {
        // Creates the list up front so that SaveToXml and LoadFromXml can use it directly.
        Substitutions = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Passing true produces an enabled pattern that matches anything (".*") while ignoring case
    /// and spaces. Passing false behaves like the parameterless constructor.
    /// </summary>
    public Pattern(bool initializeDefault) : this()
    {
        if (initializeDefault)
        {
            Enabled = true;
            SearchPattern = ".*";
            IgnoreCase = true;
            IgnoreSpaces = true;
        }
    }

    public bool Enabled { get; set; }
    public string Description { get; set; }
    public bool IgnoreCase { get; set; }
    public bool IgnoreSpaces { get; set; }
    public string IgnoreChars { get; set; } = "";
    public bool IsFixedText { get; set; }
    public bool WholeWord { get; set; }
    public bool IsFuzzySearch { get; set; }
    public string SearchPattern { get; set; } = "";
    public List<KeyValuePair<string, string>> Substitutions { get; set; }
    public int Weight { get; set; }

    /// <summary>
    /// Get or set the dictionary id of this pattern.
    /// </summary>
    public Guid DictionaryId
    {
        get { return dictionaryId; }
        // Assigning Guid.Empty is ignored, so this setter cannot unlink a dictionary; only setting
        // Dictionary to null clears the id.
        set { if (!value.Equals(new Guid())) dictionaryId = value; }
    }
    private Guid dictionaryId;

    /// <summary>
    /// Get the dictionary settings
    /// </summary>
    public Dictionary Dictionary
    {
        // An empty id returns null without raising the event. Otherwise the event is invoked, and
        // a returned dataset that is not a Dictionary also becomes null through the "as" cast.
        get { return ((dictionaryId.Equals(new Guid())) ? null : GetDictionarySettings.Invoke(dictionaryId)) as Dictionary; }
        set { if (value == null) dictionaryId = new Guid(); else dictionaryId = value.Id; }
    }
    public static event Func<Guid, BaseDataset> GetDictionarySettings;

    public LocatorAnchor Anchor { get; set; }

    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xn = xml.CreateElement("Pattern");

        XmlElement element = xml.CreateElement("Description");
        element.InnerText = Description;
        xn.AppendChild(element);

        element = xml.CreateElement("Enabled");
        element.InnerText = Enabled.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("IgnoreCase");
        element.InnerText = IgnoreCase.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("IgnoreSpaces");
        element.InnerText = IgnoreSpaces.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("IsFixedText");
        element.InnerText = IsFixedText.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("WholeWord");
        element.InnerText = WholeWord.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("IgnoreChars");
        element.InnerText = IgnoreChars;
        xn.AppendChild(element);

        element = xml.CreateElement("SearchPattern");
        element.InnerText = SearchPattern;
        xn.AppendChild(element);

        element = xml.CreateElement("IsFuzzySearch");
        element.InnerText = IsFuzzySearch.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("DictionaryId");
        element.InnerText = DictionaryId.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("Weight");
        element.InnerText = Weight.ToString();
        xn.AppendChild(element);

        element = xml.CreateElement("Substitutions");
        // Writes each pair as key|value and joins pairs with "||". For example, ("a","b") and
        // ("c","d") give "a|b||c|d".
        element.InnerText = string.Join("||", Substitutions.Select(p => p.Key + "|" + p.Value));
        xn.AppendChild(element);

        return xn;
    }

    public virtual IExtractionPattern LoadFromXml(XmlNode xnMain, bool optional)
    {
        Description = xnMain.LoadString("Description", optional);
        Enabled = xnMain.LoadBoolean("Enabled", optional);
        IgnoreCase = xnMain.LoadBoolean("IgnoreCase", optional);
        IgnoreSpaces = xnMain.LoadBoolean("IgnoreSpaces", optional);
        IgnoreChars = xnMain.LoadString("IgnoreChars", optional);
        IsFixedText = xnMain.LoadBoolean("IsFixedText", optional);
        WholeWord = xnMain.LoadBoolean("WholeWord", optional);
        IsFuzzySearch = xnMain.LoadBoolean("IsFuzzySearch", optional);
        SearchPattern = xnMain.LoadString("SearchPattern", optional);

        // Clears the list first so that loading replaces the existing substitutions instead of
        // appending to them.
        Substitutions.Clear();
        // Replacing "|||" before "||" keeps pairs with an empty value intact. ("a","") followed by
        // ("c","d") is saved as "a|||c|d", which becomes "a|§§c|d" and splits into "a|" and "c|d".
        // Without that first step it would split into "a" and "|c|d". Empty entries are dropped,
        // so an empty element yields no substitutions.
        foreach (string searchValue in xnMain.LoadString("Substitutions", optional).Replace("|||", "|§§").Replace("||", "§§").Split(new string[] { "§§" }, StringSplitOptions.RemoveEmptyEntries))
        {
            Substitutions.Add(new KeyValuePair<string, string>(searchValue.Split('|')[0], searchValue.Split('|')[1]));
        }

        // Because the setter ignores Guid.Empty, loading an empty id keeps whatever dictionary id
        // the object already had.
        DictionaryId = xnMain.LoadGuid("DictionaryId", optional);
        Weight = xnMain.LoadInteger("Weight", optional);

        return this;
    }

    public List<ValidateResult> Validate(List<Guid> parentIds)
    {
        List<ValidateResult> result = new List<ValidateResult>();
        if (string.IsNullOrEmpty(SearchPattern))
        {
            result.Add(new ValidateResult("Pattern cannot be empty"));
        }
        else
        {
            if (Dictionary == null)
            {
                // With no dictionary linked, any '§' is reported, because that character is
                // reserved for the dictionary placeholder.
                if (SearchPattern.Count(p => p == '§') > 0)
                    result.Add(new ValidateResult("Invalid occurences of char '§'. This character is reserved as dictionary placeholder"));
            }
            // Check if the regex is valid
            try
            {
                // "§§" is replaced with plain letters so the syntax check sees the placeholder as
                // ordinary text. Only building the regex matters here; an invalid pattern throws
                // ArgumentException, which is turned into a message.
                Regex.Match("", SearchPattern.Replace("§§", "TT"));
            }
            catch (ArgumentException ex)
            {
                result.Add(new ValidateResult("Invalid pattern: " + ex.Message));
            }
        }
        // Check the wildcard character
        if (Dictionary != null)
        {
            // With a dictionary linked, the pattern must contain exactly two '§' characters, i.e.
            // one "§§" placeholder. Any other count adds the message.
            if (SearchPattern.Count(p => p == '§') != 2)
            {
                result.Add(new ValidateResult("A dictionary is still linked to this pattern, please remove it"));
            }
        }
        if (!String.IsNullOrEmpty(IgnoreChars))
        {
            // This check is skipped when the pattern contains '[', '{', '+' or '*', and commas and
            // hyphens are exempt. For example, IgnoreChars "./" with pattern "12.34" adds a
            // medium-weight message for '.'.
            if (!SearchPattern.Contains('[') && !SearchPattern.Contains('{') && !SearchPattern.Contains('+') && !SearchPattern.Contains('*'))
            {
                foreach (char ignoreChar in IgnoreChars)
                {
                    if (!ignoreChar.Equals(',') && !ignoreChar.Equals('-') && SearchPattern.Contains(ignoreChar))
                    {
                        result.Add(new ValidateResult("Search format '" + SearchPattern + "' contains ignored character: " + ignoreChar, ValidateResult.Weights.Medium));
                    }
                }
            }
        }
        if (IgnoreSpaces)
        {
            if (SearchPattern.Contains(" "))
            {
                result.Add(new ValidateResult("Search format '" + SearchPattern + "' contains spaces while spaces are ignored"));
            }
        }
        // Compare with dictionary settings
        if (Dictionary != null && !String.IsNullOrEmpty(SearchPattern))
        {
            // Each access to Dictionary in this block raises the event again. The ignored
            // characters are compared only when at least one side has non-whitespace content. A
            // null dictionary value against a non-empty pattern value counts as a mismatch.
            if (!String.IsNullOrWhiteSpace(Dictionary.IgnoreChars) || !String.IsNullOrWhiteSpace(IgnoreChars))
            {
                if (Dictionary.IgnoreChars != IgnoreChars)
                {
                    if (!(Dictionary.IgnoreChars?.Equals(IgnoreChars) ?? false))
                    {
                        result.Add(new ValidateResult("Search format '" + SearchPattern + "' does not match its dictionary ignored chars: " + Dictionary.IgnoreChars + " and can never be matched", ValidateResult.Weights.Low));
                    }
                }
            }
            if (Dictionary.IsIgnoreCase != IgnoreCase)
            {
                result.Add(new ValidateResult("Search format '" + SearchPattern + "' does not match its dictionary ignore case and can never be matched", ValidateResult.Weights.Low));
            }
            if (Dictionary.IsIgnoreSpaces != IgnoreSpaces)
            {
                result.Add(new ValidateResult("Search format '" + SearchPattern + "' does not match its dictionary ignore spaces and can never be matched", ValidateResult.Weights.Low));
            }
        }
        // Each substitution with a null or empty key adds its own low-weight message.
        foreach (KeyValuePair<string, string> kvp in Substitutions)
        {
            if (string.IsNullOrEmpty(kvp.Key))
            {
                result.Add(new ValidateResult("Search format '" + SearchPattern + "' has an invalid empty substitution search key", ValidateResult.Weights.Low));
            }
        }
        return result;
    }


    /// <summary>
    /// When no dictionary is linked, the id is Guid.Empty, so this returns true for Guid.Empty.
    /// </summary>
    public virtual bool HasDatabaseId(Guid id)
    {
        return DictionaryId.Equals(id);
    }
    /// <summary>
    /// A newId of Guid.Empty has no effect, because the DictionaryId setter ignores it.
    /// </summary>
    public void ReplaceDatabaseId(Guid oldId, Guid newId)
    {
        if (DictionaryId.Equals(oldId))
        {
            DictionaryId = newId;
        }
    }
}
