/*
 * Builds and evaluates a tree of match conditions. Each node is an AND, OR or NOT over its child
 * Patterns, or a MATCH leaf whose test is handed to PatternTypeObject. IsMatch and the validity
 * checks walk this tree recursively. SaveToXml and LoadFromXml write and read one node's fields,
 * but only SaveToXml writes the children; reading them back is left to subclasses. For copy and
 * paste, StoreItems snapshots referenced items, UpdateFromStored registers or replaces them
 * globally, and UnStoreItems drops the snapshots. The Dictionary is looked up through the static
 * GetDictionarySettings event, which needs a handler attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Settings;
using CEActRouting.Settings;
using CEActRecognition.Settings;
using System.Linq.Expressions;
using CEActExtraction.Settings.Patterns.PatternTypes;

namespace CEActExtraction.Settings
{
  [Serializable]
  public abstract class BasePattern : IPattern
  {
    #region Constructor
    /// <summary>
    /// The parameterless form gives the pattern a fresh id and the catch-all regex ".*".
    /// </summary>
    public BasePattern()
      : this(Guid.NewGuid(), ".*", true)
    { }
    public BasePattern(string regExpString)
      : this(Guid.NewGuid(), regExpString, true)
    { }
    /// <summary>
    /// Starts with an empty child list and a PatternTypeSimple. MatchLogic, MatchObjectType and
    /// MatchComparator stay at their enum defaults until they are set.
    /// </summary>
    public BasePattern(Guid id, string regExpString, bool enabled)
    {
      MatchObject = regExpString;
      Id = id;
      Patterns = new List<BasePattern>();
      PatternTypeObject = new PatternTypeSimple();
    }
    #endregion

    #region Properties

    public PatternTypeSimple PatternTypeObject { get; set; }
    public Guid Id { get; set; }
    public string MatchObject { get; set; }

    private Guid dictionaryId;
    /// <summary>
    /// The setter ignores Guid.Empty. Once an id X is set, assigning Guid.Empty leaves X in place,
    /// so only Dictionary = null clears it.
    /// </summary>
    public Guid DictionaryId
    {
      get
      {
        return dictionaryId;
      }
      set
      {
        if (!value.Equals(Guid.Empty))
          dictionaryId = value;
      }
    }
    /// <summary>
    /// Resolved on every read through the GetDictionarySettings event, never cached. It yields null
    /// when no id is set, or when the returned dataset is not a Dictionary.
    /// </summary>
    public Dictionary Dictionary
    {
      get
      {
        if (dictionaryId.Equals(Guid.Empty))
          return null;

        return GetDictionarySettings(dictionaryId) as Dictionary;
      }
      set
      {
        if (value == null)
          dictionaryId = Guid.Empty;
        else
          dictionaryId = value.Id;
      }
    }
    public MatchObjectTypes MatchObjectType { get; set; }
    public MatchComparators MatchComparator { get; set; }
    public MatchLogic MatchLogic { get; set; }
    /// <summary>
    /// Checks rules that the plain MatchLogic setter skips. LoadFromXml assigns MatchLogic
    /// directly, so IsValid repeats these checks. Example: asking for NOT on a node with two
    /// children throws.
    /// </summary>
    public void SetMatchLogic(MatchLogic logic)
    {
      // A NOT with zero children passes here; IsValid reports it later.
      if (logic == Settings.MatchLogic.NOT && Patterns.Count > 1)
        throw new Exception("NOT condition can only contain 1 child");

      if (logic == Settings.MatchLogic.MATCH)
        if (Patterns.Any(p => p.MatchLogic == Settings.MatchLogic.MATCH))
          throw new Exception("A 'Match' cannot contain another 'Match'");

      MatchLogic = logic;
    }
    public List<BasePattern> Patterns { get; set; }

    /// <summary>
    /// Returns the literal "Valid" or an error message. Every caller compares against that exact
    /// string.
    /// </summary>
    public string IsValid
    {
      get
      {
        switch (MatchLogic)
        {
          case MatchLogic.AND:
          case MatchLogic.OR:
            if (Patterns.Count == 0)
              return "AND or OR conditions must contain atleast 1 child";
            break;

          case MatchLogic.NOT:
            if (Patterns.Count != 1)
              return "NOT condition must always contain 1 child";
            break;

          case MatchLogic.MATCH:
            // new Regex throws on a malformed expression. The catch turns that, or any failure
            // while resolving the dictionary, into a message prefixed with PatternTypeString.
            try
            {
              if (MatchObjectType == MatchObjectTypes.REGEX)
                new Regex(MatchObject); //this is to validate it works

              if (MatchObjectType == MatchObjectTypes.DICTIONARY)
              {
                if (Dictionary == null)
                  return "No dictionary selected";

                // The dictionary's connection string is resolved relative to its project before
                // the file check.
                string path = ProjectsCollection.ParseRelativePath(Dictionary.ConnectionString, Dictionary.ProjectId);
                if (!File.Exists(path))
                  return "Dictionary file does not exist";
              }

              if (Patterns.Any(p => p.MatchLogic == Settings.MatchLogic.MATCH))
                return "A 'Match' cannot contain another 'Match'";
            }
            catch (Exception ex)
            {
              return $"{PatternTypeString} pattern is not valid : " + ex.Message;
            }
            break;

          default:
            break;
        }

        return "Valid";
      }
    }

    /// <summary>
    /// Depth-first and pre-order: this node is checked first, then each child, stopping at the
    /// first failure.
    /// </summary>
    public bool IsValidRecursive
    {
      get
      {
        if (IsValid.Equals("Valid") == false)
          return false;

        foreach (var x in Patterns)
        {
          if (x.IsValidRecursive == false)
            return false;
        }
        return true;
      }
    }

    /// <summary>
    /// Returns the message of the first invalid node in pre-order, or "Valid".
    /// </summary>
    public string IsValidRecursiveString
    {
      get
      {
        if (IsValid.Equals("Valid") == false)
          return IsValid;

        foreach (var x in Patterns)
        {
          String childResult = x.IsValidRecursiveString;
          if (childResult.Equals("Valid") == false)
            return childResult;
        }

        return "Valid";
      }
    }
    #endregion

    #region Methods
    #region Match
    /// <summary>
    /// With bReturn true, AND and OR stop at the first deciding child; with false, every child is
    /// evaluated but the result is the same. Children are called without ignorePageRestrictions, so
    /// below the root it falls back to false.
    /// </summary>
    public virtual bool IsMatch(IImportInfo info, bool bReturn, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
    {
      bool blogic = false;
      switch (MatchLogic)
      {
        // An AND with no children returns true, because blogic starts true and the loop never
        // runs.
        case MatchLogic.AND:
          blogic = true;
          foreach (BasePattern p in Patterns)
          {
            if (p.IsMatch(info, bReturn, progress, ct, projectId, docProcess) == false)
            {
              if (bReturn)
                return false;
              blogic = false;
            }
          }
          break;

        // An OR with no children returns false.
        case MatchLogic.OR:
          blogic = false;
          foreach (BasePattern p in Patterns)
          {
            if (p.IsMatch(info, bReturn, progress, ct, projectId, docProcess))
            {
              if (bReturn)
                return true;
              blogic = true;
            }
          }
          break;

        // Only the first child is evaluated, and its result is inverted. With no children the loop
        // is skipped and the result is false.
        case MatchLogic.NOT:
          foreach (BasePattern p in Patterns)
          {
            if (p.IsMatch(info, bReturn, progress, ct, projectId, docProcess))
              return false;
            return true;
          }
          break;

        // The leaf passes every setting to PatternTypeObject, including the Dictionary resolved at
        // this moment.
        case MatchLogic.MATCH:
          //check the regex
          return PatternTypeObject.IsMatch(info, bReturn, PatternTypeString, MatchObjectType, MatchComparator, MatchObject, Dictionary, progress, ct, projectId, docProcess, ignorePageRestrictions);

        default:
          throw new Exception("Unknown MatchLogic: " + MatchLogic.ToString());
      }

      return blogic;
    }
    #endregion Match

    #region XML serialisation
    /// <summary>
    /// Enums are written as their integer values, so reordering an enum's members changes what
    /// existing saved files mean. The element names here must match the ones LoadFromXml reads.
    /// </summary>
    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
      XmlElement xeThis = xml.CreateElement("Pattern");

      XmlElement xe = xml.CreateElement("Id");
      xe.InnerText = Id.ToString();
      xeThis.AppendChild(xe);

      // Written even when empty. On load an empty id leaves the current id in place because of the
      // setter rule.
      xe = xml.CreateElement("DictionaryId");
      xe.InnerText = DictionaryId.ToString();
      xeThis.AppendChild(xe);

      xe = xml.CreateElement("MatchObject");
      xe.InnerText = MatchObject;
      xeThis.AppendChild(xe);

      xe = xml.CreateElement("MatchObjectType");
      xe.InnerText = ((int)MatchObjectType).ToString();
      xeThis.AppendChild(xe);

      xe = xml.CreateElement("MatchLogic");
      xe.InnerText = ((int)MatchLogic).ToString();
      xeThis.AppendChild(xe);

      xe = xml.CreateElement("MatchComparator");
      xe.InnerText = ((int)MatchComparator).ToString();
      xeThis.AppendChild(xe);

      if (PatternTypeObject != null)
        xeThis.AppendChild(PatternTypeObject.SaveToXml(xml));

      XmlNode xnPatterns = xml.CreateElement("Patterns");
      xeThis.AppendChild(xnPatterns);
      foreach (BasePattern p in Patterns)
      {
        xnPatterns.AppendChild(p.SaveToXml(xml));
      }

      return xeThis;
    }

    /// <summary>
    /// Reads this node's fields only. The Patterns list is not touched, so a subclass must rebuild
    /// the children itself.
    /// </summary>
    public virtual IPattern LoadFromXml(XmlNode xnMain, bool optional)
    {
      Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);

      MatchObject = SettingsLoader.LoadString(xnMain, "MatchObject", optional);

      MatchObjectType = (MatchObjectTypes)SettingsLoader.LoadInteger(xnMain, "MatchObjectType", optional);

      MatchLogic = (MatchLogic)SettingsLoader.LoadInteger(xnMain, "MatchLogic", optional);
      MatchComparator = (MatchComparators)SettingsLoader.LoadInteger(xnMain, "MatchComparator", optional);

      // Goes through the DictionaryId property, so an empty id in the XML keeps whatever id the
      // instance already holds.
      Guid id = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);
      DictionaryId = id;

      // Loads into the PatternTypeObject that exists right now. A subclass that swaps the object
      // afterwards must load it again.
      PatternTypeObject.LoadFromXml(xnMain.SelectSingleNode("PatternTypeObject"), optional);

      return this;
    }

    /// <summary>
    /// Collects this node's IsValid error, the results from PatternTypeObject and every child's
    /// results. Then it labels all of them "Pattern", including those that came from
    /// PatternTypeObject and from nested nodes.
    /// </summary>
    public virtual List<ValidateResult> Validate(List<Guid> parentIds)
    {
      List<ValidateResult> ret = new List<ValidateResult>();
      string evalResult = IsValid;
      if (!evalResult.Equals("Valid"))
      {
        ret.Add(new ValidateResult(evalResult, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Pattern, parentIds));
      }
      // The same parentIds list is passed unchanged to PatternTypeObject and to every child.
      ret.AddRange(PatternTypeObject.Validate(parentIds));
      foreach (var x in Patterns)
      {
        ret.AddRange(x.Validate(parentIds));
      }
      foreach (var x in ret)
      {
        x.ObjectTypeString = "Pattern";
      }
      return ret;
    }

    /// <summary>
    /// Only dictionary-type nodes have MatchObject rewritten. Children are migrated whatever their
    /// own type.
    /// </summary>
    public void Migrate(ConfigMigration migration)
    {
      if (MatchObjectType == MatchObjectTypes.DICTIONARY)
        MatchObject = migration.Migrate(MatchObject, MigrationProperties.Value);

      foreach (var x in Patterns)
        x.Migrate(migration);
    }
    #endregion
    #endregion

    #region Copy/Paste
    /// <summary>
    /// Static, so all patterns share it. With several handlers attached, invoking a multicast Func
    /// returns the last handler's value.
    /// </summary>
    public static event Func<Guid, BaseDataset> GetDictionarySettings;

    private Dictionary StoredDictionary { get; set; }
    public abstract string PatternTypeString { get; set; }

    /// <summary>
    /// Snapshots the resolved Dictionary, and the locator for Locator-type nodes, across the whole
    /// subtree. This must run before UpdateFromStored.
    /// </summary>
    public virtual void StoreItems()
    {
      // The cast is chosen by comparing the type name with "Locator", so PatternTypeString and the
      // object's actual class must agree.
      if (PatternTypeString.Equals("Locator"))
        (PatternTypeObject as PatternTypeLocator).StoreLocator();

      StoredDictionary = Dictionary;

      foreach(var x in Patterns)
      {
        x.StoreItems();
      }
    }

    public void UnStoreItems()
    {
      if (PatternTypeString.Equals("Locator"))
        (PatternTypeObject as PatternTypeLocator).UnStoreLocator();

      StoredDictionary = null;
      foreach (var x in Patterns)
      {
        x.UnStoreItems();
      }
    }

    /// <summary>
    /// Children are updated before this node's own dictionary. Nothing happens to the dictionary if
    /// StoreItems was not called first or no dictionary resolved.
    /// </summary>
    public void UpdateFromStored(RulePasteLogic logic)
    {
      if (PatternTypeString.Equals("Locator"))
        (PatternTypeObject as PatternTypeLocator).UpdateLocatorFromStored(logic);
      
      foreach (var x in Patterns)
      {
        x.UpdateFromStored(logic);
      }

      if (StoredDictionary != null)
      {
        switch (logic)
        {
          // NewName and NewNumberedName differ only in the flag passed to AddItemGlobal.
          case RulePasteLogic.NewName:
            DatabasesCollection.AddItemGlobal(StoredDictionary, false);
            // NewName and NewNumberedName repoint to the stored dictionary's id; Overwrite keeps the current one.
            DictionaryId = StoredDictionary.Id;
            break;
          case RulePasteLogic.NewNumberedName:
            DatabasesCollection.AddItemGlobal(StoredDictionary, true);
            DictionaryId = StoredDictionary.Id;
            break;
          case RulePasteLogic.Overwrite:
            DatabasesCollection.ReplaceItemGlobal(StoredDictionary);
            break;
          default:
            break;
        }
      }
    }

    /// <summary>
    /// Counts every node in the subtree whose script class equals scriptClass, ignoring case. Nodes
    /// are selected when PatternTypeString contains "Script", not when it equals it.
    /// </summary>
    public int HasScriptCnt(string scriptClass)
    {
      int count = 0;
      if (PatternTypeString.Contains("Script"))
        if ((PatternTypeObject as PatternTypeScript).ScriptClass.Equals(scriptClass, StringComparison.InvariantCultureIgnoreCase))
          count++;

      foreach (var x in Patterns)
        count += x.HasScriptCnt(scriptClass);

      return count;
    }
    /// <summary>
    /// Uses the same node selection and case-insensitive comparison as HasScriptCnt, and renames
    /// every match in the subtree.
    /// </summary>
    public void ReplaceScript(string oldName, string newName)
    {
      if (PatternTypeString.Contains("Script"))
        if ((PatternTypeObject as PatternTypeScript).ScriptClass.Equals(oldName, StringComparison.InvariantCultureIgnoreCase))
          (PatternTypeObject as PatternTypeScript).ScriptClass = newName;

      foreach (var x in Patterns)
        x.ReplaceScript(oldName, newName);
    }
    /// <summary>
    /// Always false at this level; subclasses may override it.
    /// </summary>
    public virtual bool HasProfileId(Guid locatorId) { return false; }
    public virtual bool HasLocatorId(Guid locatorId)
    {
      if (PatternTypeString.Equals("Locator"))
        if ((PatternTypeObject as PatternTypeLocator).LocatorId.Equals(locatorId))
          return true;

      foreach (var x in Patterns)
        if (x.HasLocatorId(locatorId))
          return true;

      return false;
    }
    /// <summary>
    /// Only dictionary-type nodes are checked, so a DictionaryId left on a node of another type
    /// does not count as a reference.
    /// </summary>
    public virtual bool HasDatabaseId(Guid id)
    {
      if (MatchObjectType == MatchObjectTypes.DICTIONARY)
        if (DictionaryId.Equals(id))
          return true;

      foreach (var x in Patterns)
        if (x.HasDatabaseId(id))
          return true;

      return false;
    }
    public virtual bool HasValidationRuleId(Guid id) { return false; }
    public virtual bool HasFormatterId(Guid id) { return false; }

    public virtual void ReplaceProfileId(Guid oldId, Guid newId) { }
    public virtual void ReplaceLocatorId(Guid oldId, Guid newId)
    {
      if (PatternTypeString.Equals("Locator"))
        if ((PatternTypeObject as PatternTypeLocator).LocatorId.Equals(oldId))
          (PatternTypeObject as PatternTypeLocator).LocatorId = newId;

      foreach (var x in Patterns)
        x.ReplaceLocatorId(oldId, newId);
    }
    /// <summary>
    /// Because the DictionaryId setter ignores Guid.Empty, passing Guid.Empty as newId leaves oldId
    /// in place.
    /// </summary>
    public virtual void ReplaceDatabaseId(Guid oldId, Guid newId)
    {
      if (MatchObjectType == MatchObjectTypes.DICTIONARY)
        if (DictionaryId.Equals(oldId))
          DictionaryId = newId;

      foreach (var x in Patterns)
        x.ReplaceDatabaseId(oldId, newId);
    }
    public virtual void ReplaceValidationRuleId(Guid oldId, Guid newId) { }
    public virtual void ReplaceFormatterId(Guid oldId, Guid newId) { }
    #endregion
  }
}
