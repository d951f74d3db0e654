/*
 * Makes the pattern tree concrete for extraction. The PatternType enum decides which
 * PatternTypeObject class backs each node, and the string form PatternTypeString maps to the
 * enum's member names. Loading reads the base fields, then the type, then reloads the
 * type-specific data into the object that type selected, and finally rebuilds the children. The
 * traversals here cast every child to ExtractionPattern, so the tree must consist of
 * ExtractionPattern nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using CEActExtraction.Settings;
using CEActExtraction.Settings.Patterns.PatternTypes;

namespace CEActExtraction.Settings
{
  [Serializable]
  public class ExtractionPattern : BasePattern
  {
    #region Constructor ExtractionPattern

    public ExtractionPattern()
      : base() { }

    #endregion

    #region Constructor PatternTypeString

    /// <summary>
    /// The setter uses Enum.Parse, which is case-sensitive and throws ArgumentException for a name
    /// that is not a member.
    /// </summary>
    public override string PatternTypeString
    {
      get
      {
        return PatternType.ToString();
      }
      set
      {
        PatternType = (ExtractionPatternTypes)Enum.Parse(typeof(ExtractionPatternTypes), value);
      }
    }

    private ExtractionPatternTypes patternType;
    /// <summary>
    /// PatternTypeObject is replaced only when the value changes. Setting the same type keeps the
    /// existing object and its data. A new instance keeps its PatternTypeSimple from the base
    /// constructor until a different type is assigned.
    /// </summary>
    public ExtractionPatternTypes PatternType
    {
      get
      {
        return patternType;
      }
      set
      {
        if (patternType != value)
        {
          patternType = value;
          switch (patternType)
          {
            case ExtractionPatternTypes.Locator:
              PatternTypeObject = new PatternTypeLocator();
              break;

            case ExtractionPatternTypes.ExtractionField:
              PatternTypeObject = new PatternTypeField();
              break;

            case ExtractionPatternTypes.Origin:
              PatternTypeObject = new PatternTypeOrigin();
              break;

            case ExtractionPatternTypes.FileName:
              PatternTypeObject = new PatternTypeFileName();
              break;

            case ExtractionPatternTypes.All:
              PatternTypeObject = new PatternTypeSimple();
              break;

            default:
              throw new Exception("Unhandled Extraction pattern type: " + patternType.ToString());
          }
        }
      }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Adds each distinct field name found in the subtree to the caller's list, in pre-order. It
    /// changes that list and returns it.
    /// </summary>
    public List<string> GetExtractionFieldFromPatterns(List<string> fields)
    {
      if (PatternType == ExtractionPatternTypes.ExtractionField)
      {
        var name = (PatternTypeObject as PatternTypeField).ExtractionFieldName;
        if (!fields.Contains(name))
          fields.Add(name);
      }

      foreach (var pattern in Patterns)
        (pattern as ExtractionPattern).GetExtractionFieldFromPatterns(fields);

      return fields;
    }

    /// <summary>
    /// Searches the subtree for an ExtractionField node using this validation rule id.
    /// </summary>
    public override bool HasValidationRuleId(Guid id)
    {
      if (PatternType == ExtractionPatternTypes.ExtractionField)
        if ((PatternTypeObject as PatternTypeField).ValidationRuleId.Equals(id))
          return true;

      foreach (var x in Patterns)
        if ((x as ExtractionPattern).HasValidationRuleId(id))
          return true;

      return false;
    }
    /// <summary>
    /// Searches the subtree for an ExtractionField node using this formatter id.
    /// </summary>
    public override bool HasFormatterId(Guid id)
    {
      if (PatternType == ExtractionPatternTypes.ExtractionField)
        if ((PatternTypeObject as PatternTypeField).FormatterId.Equals(id))
          return true;

      foreach (var x in Patterns)
        if ((x as ExtractionPattern).HasFormatterId(id))
          return true;

      return false;
    }

    #endregion Methods

    #region XML serialisation

    /// <summary>
    /// Adds the PatternType element after all the base elements.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
      XmlElement xeThis = base.SaveToXml(xml);

      XmlElement xe = xml.CreateElement("PatternType");
      xe.InnerText = ((int)PatternType).ToString();
      xeThis.AppendChild(xe);

      return xeThis;
    }

    public override IPattern LoadFromXml(XmlNode xnMain, bool optional)
    {
      base.LoadFromXml(xnMain, optional);

      // Setting the type may replace PatternTypeObject with a fresh object, discarding what the
      // base load put into the old one.
      PatternType = (ExtractionPatternTypes)SettingsLoader.LoadInteger(xnMain, "PatternType", optional);

      // The second load fills the object the loaded type just selected.
      PatternTypeObject.LoadFromXml(xnMain.SelectSingleNode("PatternTypeObject"), optional);

      // Cleared first so that loading into an existing instance does not duplicate its children.
      Patterns.Clear();
      XmlNodeList nl = xnMain.SelectNodes("Patterns/Pattern");
      foreach (XmlNode xn in nl)
      {
        ExtractionPattern pattern = new ExtractionPattern();
        this.Patterns.Add(pattern.LoadFromXml(xn, optional) as BasePattern);
      }

      return this;
    }

    /// <summary>
    /// Adds nothing beyond the base results.
    /// </summary>
    public override List<ValidateResult> Validate(List<Guid> parentIds)
    {
      List<ValidateResult> ret = new List<ValidateResult>();
      ret.AddRange(base.Validate(parentIds));
      return ret;
    }
    #endregion
  }
}
