/*
 * Holds a reference to one locator and optionally one of its fields, keeping only their Guids and
 * resolving the objects anew on each property read. Resolution goes through the static GetLocator
 * handler when one is attached, otherwise through LocatorsCollection. The Guids round-trip through
 * SaveToXml and LoadFromXml. Validate checks that the reference resolves. StoreItems,
 * UpdateFromStored and UnStoreItems form a copy/paste cycle that snapshots the locator,
 * re-registers it under the chosen paste logic, then clears the snapshot.
 */
using CECommon;
using CECommon.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
[Serializable]
public class LocatorComboItem
{
  /// <summary>
  /// With several handlers attached, the multicast Func returns the last handler's result.
  /// </summary>
  public static event Func<Guid, ILocator> GetLocator;

  public LocatorComboItem() {}

  /// <summary>
  /// Both setters keep only the Id of the object passed in, so the argument order has no effect.
  /// </summary>
  public LocatorComboItem(ILocator loc, ILocatorField locField)
  {
    Locator = loc;
    LocatorField = locField;
  }

  public Guid LocatorId { get; set; }
  public Guid LocatorFieldId { get; set; }

  public ILocator Locator
  {
    get
    {
      // An empty Guid means no locator is set, so no lookup is made.
      if (LocatorId == new Guid())
        return null;

      if (GetLocator != null)
        return GetLocator(LocatorId);
      else
        return LocatorsCollection.GetItem(LocatorId);
    }
    set{
      if (value == null)
        LocatorId = new Guid();
      else
        LocatorId = value.Id;    
    }
  }

  public ILocatorField LocatorField {
    get
    {
      // Each type test reads Locator again, repeating the lookup. The field is matched by
      // LocatorFieldId inside that locator's own field list. An unlisted locator type or an
      // unmatched Id yields null.
      if (Locator is TableLocator)
        return (Locator as TableLocator).TableLocatorFields.FirstOrDefault(p=>p.Id==LocatorFieldId);
      else if (Locator is MailHeaderLocator)
        return (Locator as MailHeaderLocator).Fields.FirstOrDefault(p=>p.Id==LocatorFieldId);
      else if (Locator is ZoneLocator)
        return (Locator as ZoneLocator).Fields.FirstOrDefault(p=>p.Id==LocatorFieldId);
      else if (Locator is DatabaseLocator)
        return (Locator as DatabaseLocator).Fields.FirstOrDefault(p=>p.Id==LocatorFieldId);
      else if (Locator is TrainableLocator)
        return (Locator as TrainableLocator).Fields.FirstOrDefault(p=>p.Id==LocatorFieldId);
      else if (Locator is InvoiceLocator)
        return (Locator as InvoiceLocator).Fields.FirstOrDefault(p=>p.Id==LocatorFieldId);
      else if (Locator is FunctionFileLocator)
        return (Locator as FunctionFileLocator).Fields.FirstOrDefault(p=>p.Id==LocatorFieldId);
      else if (Locator is ClassLocator)
        return (Locator as ClassLocator).Fields.FirstOrDefault (p=>p.Id==LocatorFieldId);
      else if (Locator is NlpLocator)
        return (Locator as NlpLocator).Fields.FirstOrDefault (p=>p.Id==LocatorFieldId);
      return null;
   }

    set
    {
      if (value == null)
        LocatorFieldId = new Guid();
      else      
        LocatorFieldId = value.Id;
   }
  }

  public string Description
  {
    // Needs Locator to resolve, since Name is read on it directly. A locator "A" with matching
    // field "B" gives "A.B"; with no matching field it gives just "A".
    get { return Locator.Name + (LocatorField != null ? "."+ LocatorField.Name : "");}
  }
  /// <summary>
  /// Unset ids are written as the empty Guid, and the element names match those read back by
  /// LoadFromXml.
  /// </summary>
  public XmlElement SaveToXml(XmlDocument xml)
  {
    XmlElement xeLocatorItem = xml.CreateElement("LocatorComboItem");

    XmlElement xe  = xml.CreateElement("LocatorId");
    xe.InnerText = LocatorId.ToString();
    xeLocatorItem.AppendChild(xe);
    xe = xml.CreateElement("LocatorFieldId");
    xe.InnerText = LocatorFieldId.ToString();
    xeLocatorItem.AppendChild(xe);
    return xeLocatorItem;
  }
  /// <summary>
  /// Returns this so the call can be chained after construction.
  /// </summary>
  public LocatorComboItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
    LocatorFieldId = SettingsLoader.LoadGuid(xnMain, "LocatorFieldId", optional);
    return this;
  }
  
  public List<ValidateResult> Validate()
  {
    var results = new List<ValidateResult>();
    
    // Mail header, class and NLP locators pass without a field; only the listed multi-field kinds
    // require one.
    if (Locator == null)
      results.Add(new ValidateResult("ComboLocator item has no valid locator set"));

    else if (Locator is IDatabaseLocator || Locator is IZoneLocator || Locator is ITableLocator || Locator is IInvoiceLocator || Locator is ITrainableLocator
             || Locator is IFunctionFileLocator)
    {
      if (LocatorField == null)
        results.Add(new ValidateResult("ComboLocator item '"+Locator.Name+"' is a multi field locator and a subfield needs to be specified"));
    }
    
    return results;
  }

  public BaseLocator StoredLocator { get; set; }

  public void StoreItems() {
    // If the locator does not resolve, StoredLocator keeps its previous value.
    if (Locator != null)
    {
      Locator.StoreItems();
      StoredLocator = Locator as BaseLocator;
    }
  }

  public void UnStoreItems() {
    if (StoredLocator != null)
      StoredLocator.UnStoreItems();
    StoredLocator = null;
  }

  /// <summary>
  /// Does nothing without a snapshot. Overwrite keeps the current LocatorId, and the stored
  /// locator's own UpdateFromStored runs after registration for every logic value.
  /// </summary>
  public void UpdateFromStored(RulePasteLogic logic) {

    if (StoredLocator != null)
    {
     
      // Assigns LocatorId only for NewName and NewNumberedName, after AddItemGlobal, because
      // NewNumberedName can hand the stored locator a new Id.
      switch (logic)
      {
          case RulePasteLogic.NewName:
            LocatorsCollection.AddItemGlobal(StoredLocator, false);
            LocatorId = StoredLocator.Id;
            break;

          case RulePasteLogic.NewNumberedName:
            LocatorsCollection.AddItemGlobal(StoredLocator, true);
            LocatorId = StoredLocator.Id;
            break;

          case RulePasteLogic.Overwrite:
            LocatorsCollection.ReplaceItemGlobal(StoredLocator);
            break;
      }
      StoredLocator.UpdateFromStored(logic);

    }
  }
}
}
