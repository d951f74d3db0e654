/*
 * Holds a zone locator text field: a default value, a cell count and an ordered list of
 * recognition profile sets. By construction, slot 0 is the OCR zone profile and slot 1 is the ICR
 * profile, and the accessors read those slots by position. Saving, loading and validation add
 * these members to the base item. Copy and paste are passed on to each profile set.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using CEActRecognition.Settings;

namespace CEActExtraction.Settings
{
  [Serializable]
  public class ZoneLocatorTextField : ZoneLocatorItem, IZoneLocatorTextField
  {
    public ZoneLocatorTextField()
      :base()
    {
      Type = ZoneLocatorFieldTypes.TextField;
      Results = new List<List<IAlternative>>();
      OffsetsX = new List<int>();
      OffsetsY = new List<int>();
      RecognitionProfiles = new List<RecognitionProfileSet>();
      // Seeds both slots with fixed settings ids so that a new field resolves to profiles before
      // any are chosen.
      RecognitionProfiles.Add(new RecognitionProfileSet { RecognitionType = RecognitionTypes.ocrZone, SettingsId = new Guid("B25B2770-5A14-492B-B0C4-92ACA84EC563") });
      RecognitionProfiles.Add(new RecognitionProfileSet { RecognitionType = RecognitionTypes.icr, SettingsId = new Guid("FE2CC44D-5D29-4D7D-8939-45C0E4C73760") });

    }
    public string DefaultValue { get; set; }
    public int CellCount { get; set; }

    /// <summary>
    /// Reads and writes slot 0 directly, so it throws if RecognitionProfiles has fewer than one
    /// entry.
    /// </summary>
    public Guid OcrZoneSettingsId
    {
      get
      {
        return RecognitionProfiles[0].SettingsId;
      }
      set
      {
        RecognitionProfiles[0].SettingsId = value;
      }
    }
    public SettingsProfile OcrZoneSettings { get { return RecognitionProfiles[0].RecognitionSettings; } }
    /// <summary>
    /// Reads slot 1, so it throws when fewer than two profile sets exist.
    /// </summary>
    public Guid IcrSettingsId
    {
      get
      {
        return RecognitionProfiles[1].SettingsId;
      }
      set
      {
        RecognitionProfiles[1].SettingsId = value;
      }
    }
    public SettingsProfile IcrSettings { get { return RecognitionProfiles[1].RecognitionSettings; } }
    /// <summary>
    /// Order matters: the Ocr and Icr accessors go by position, not by each set's RecognitionType.
    /// </summary>
    public List<RecognitionProfileSet> RecognitionProfiles { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
      XmlElement xeThis = base.SaveToXml(xml);

      XmlElement xe = xml.CreateElement("DefaultValue");
      xe.InnerText = DefaultValue;
      xeThis.AppendChild(xe);

      xe = xml.CreateElement("CellCount");
      xe.InnerText = CellCount.ToString();
      xeThis.AppendChild(xe);

      var xeProfiles = xml.CreateElement("RecognitionProfiles");
      xeThis.AppendChild(xeProfiles);
      foreach(var ri in RecognitionProfiles)
      {
        xeProfiles.AppendChild(ri.SaveToXml(xml));
      }

      return xeThis;
    }

    /// <summary>
    /// Profile sets are added in document order. An XML file listing ICR first puts it in slot 0,
    /// and a file with only one set makes the Icr accessors throw.
    /// </summary>
    public override IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
    {
      base.LoadFromXml(xnMain, optional);

      DefaultValue = SettingsLoader.LoadString(xnMain, "DefaultValue", optional);
      CellCount = SettingsLoader.LoadInteger(xnMain, "CellCount", optional);

      XmlNodeList nl = xnMain.SelectNodes("RecognitionProfiles/RecognitionProfileSet");
      // Clearing drops the two defaults from the constructor; if the XML has no profile sets the
      // defaults stay.
      if (nl.Count > 0) RecognitionProfiles.Clear();
      foreach(XmlNode xn in nl)
      {
        var rp = new RecognitionProfileSet();
        RecognitionProfiles.Add(rp.LoadFromXml(xn, optional));
      }

      return this;
    }

    /// <summary>
    /// Reports an error only when both profiles are missing or default. Each one is resolved up to
    /// twice through the events, and the base item's validation is not called.
    /// </summary>
    public override List<ValidateResult> Validate(List<Guid> ParentIds)
    {
      List<ValidateResult> rslts = new List<ValidateResult>();

      if ((OcrZoneSettings == null || OcrZoneSettings.IsDefault) && (IcrSettings == null || IcrSettings.IsDefault))
        rslts.Add(new ValidateResult($"Locator text field '{Name}' has no OCR or ICR profile set", ValidateResult.Weights.Error));

      return rslts;
    }

    /// <summary>
    /// Stores only the profile sets, without calling the base implementation.
    /// </summary>
    public override void StoreItems()
    {
      foreach(var x in RecognitionProfiles)
      {
        x.StoreItems();
      }
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
      foreach (var x in RecognitionProfiles)
      {
        x.UpdateFromStored(logic);
      }
    }

    public override void UnStoreItems()
    {
      foreach (var x in RecognitionProfiles)
      {
        x.UnStoreItems();
      }
    }
  }
}
