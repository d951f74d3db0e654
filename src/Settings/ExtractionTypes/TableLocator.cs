/*
 * Finds repeating line items in a table and fills each configured field's results with one value
 * per line item. Execute works document by document: the first table-start match and the first
 * table-end match below it bound the table, the line-item-start locator is run page by page inside
 * that band, and each field locator is then run inside the band of each line item. The three
 * marker locators are held only as Guids and resolved on each access, through the static
 * GetLocator handler when one is attached or through LocatorsCollection otherwise. The markers and
 * fields are also saved to XML, validated, and stored and re-registered when a rule is copied and
 * pasted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using Region = CECommon.Structures.Region;

namespace CEActExtraction.Settings.ExtractionTypes;

[Serializable]
public class TableLocator : BaseLocator, ITableLocator
{
    #region Definitions

    /// <summary>
    /// Id of the locator whose first match marks where the table begins; it is resolved again on
    /// every LocatorTableStart access.
    /// </summary>
    protected Guid locatorTableStartId;

    /// <summary>
    /// Id of the locator that marks the table end; only a match lying below the table start is
    /// used.
    /// </summary>
    protected Guid locatorTableEndId;

    /// <summary>
    /// Id of the locator whose matches each begin a new line item inside the table band.
    /// </summary>
    protected Guid locatorLineItemStartId;
    #endregion

    #region Constructors

    public TableLocator()
    {
        // Starts with an empty field list so Execute, SaveToXml and the Store methods can iterate
        // without a null check.
        TableLocatorFields = new List<ITableLocatorField>();
    }

    #endregion

    #region Public Properties

    public override LocatorTypes LocatorType => LocatorTypes.Table;

    public Guid LocatorTableStartId
    {
        get => locatorTableStartId;
        set
        {
            // Guid.Empty is ignored here, so this setter cannot clear the marker; assigning null
            // to LocatorTableStart is the way to clear it.
            if (!value.Equals(new Guid()))
            {
                locatorTableStartId = value;
            }
        }
    }

    public ILocator LocatorTableStart
    {
        get
        {
            if (locatorTableStartId.Equals(new Guid()))
            {
                return null;
            }
            else
            {
                // If several handlers are attached, the language returns the last handler's
                // result.
                if (GetLocator != null)
                    return GetLocator(locatorTableStartId);
                return LocatorsCollection.GetItem(locatorTableStartId);
            }
        }
        set
        {
            // Null clears the Id to Guid.Empty, which makes the getter return null.
            if (value == null)
                locatorTableStartId = new Guid();
            else
                locatorTableStartId = value.Id;
        }
    }

    public Guid LocatorTableEndId
    {
        get => locatorTableEndId;
        set
        {
            // Same rule as LocatorTableStartId: an empty Guid keeps the current Id.
            if (!value.Equals(new Guid()))
            {
                locatorTableEndId = value;
            }
        }
    }

    public ILocator LocatorTableEnd
    {
        get
        {
            if (locatorTableEndId.Equals(new Guid()))
            {
                return null;
            }
            else
            {
                if (GetLocator != null)
                    return GetLocator(LocatorTableEndId);
                return LocatorsCollection.GetItem(locatorTableEndId);
            }
        }
        set
        {
            if (value == null)
                locatorTableEndId = new Guid();
            else
                locatorTableEndId = value.Id;
        }
    }

    /// <summary>
    /// Same rule as the other marker Ids: an empty Guid keeps the current Id.
    /// </summary>
    public Guid LocatorLineItemStartId
    {
        get => locatorLineItemStartId;
        set
        {
            if (!value.Equals(new Guid()))
            {
                locatorLineItemStartId = value;
            }
        }
    }

    public ILocator LocatorLineItemStart
    {
        get
        {
            if (locatorLineItemStartId.Equals(new Guid()))
            {
                return null;
            }
            else
            {
                if (GetLocator != null)
                    return GetLocator(locatorLineItemStartId);
                return LocatorsCollection.GetItem(locatorLineItemStartId);
            }
        }
        set
        {
            if (value == null)
                locatorLineItemStartId = new Guid();
            else
                locatorLineItemStartId = value.Id;
        }
    }

    /// <summary>
    /// Each field pairs a locator with selection settings (AlternativeIndex, MaxAlternatives,
    /// MergeChars) and collects one result per line item in Results.
    /// </summary>
    public List<ITableLocatorField> TableLocatorFields { get; set; }

    #endregion

    #region Public Events

    /// <summary>
    /// Static, so one handler serves every TableLocator; it lets the host resolve marker Ids before
    /// falling back to LocatorsCollection.
    /// </summary>
    public static event Func<Guid, ILocator> GetLocator;

    #endregion

    #region Private Functions


    private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
    {
        return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
    }
    #endregion

    #region Public Functions

    public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId,
        IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false,
        string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
    {
        // Results are not returned; they are left in each field's Results list, and the method
        // itself returns null.
        progress.Report(new ProgressMessage("Executing table locator: " + Name, processId, ProgressTypes.Info));

        // Results are cleared once per run, so line items from every document in files accumulate
        // into the same lists in document order.
        foreach (var item in TableLocatorFields)
        {
            item.Results.Clear();
        }

        foreach (var workflowDocument in files)
        {
            // Each document is searched on its own, so the start, end and line-item matches always
            // come from the same document.
            var documentFiles = new List<WorkflowDocument> { workflowDocument };
            IAlternative altTableStart = LocatorTableStart.Execute(targetText, documentFiles, processId, progress,
                    ct, ignorePageRestrictions, fileCriteria, docProcess)

                .FirstOrDefault();

            // A document with no table start adds no line items, and the next document is read.
            if (altTableStart is null)
            {
                // The same applies when no table end is found below the start.
                continue;
            }

            //Table end
            IAlternative altTableEnd = LocatorTableEnd.Execute(targetText, documentFiles, processId,
                    progress, ct, ignorePageRestrictions, fileCriteria, docProcess)

                .FirstOrDefault(p =>
                    (p.PageIndex == altTableStart.PageIndex && p.Line.Top > altTableStart.Line.Bottom)
                    || p.PageIndex > altTableStart.PageIndex);

            if (altTableEnd is null)
            {
                continue;
            }

            // Line-item starts are gathered over every page from the table start to the table end,
            // in page order, so each one's successor in this list ends its line item.
            var alternativesLineItemStart = new List<IAlternative>();
            // Page indexes are zero-based; SearchablePages takes the one-based page number, so
            // index 0 searches page "1".
            for (var pageIndex = altTableStart.PageIndex; pageIndex <= altTableEnd.PageIndex; pageIndex++)
            {
                //Setup region for the line item start
                Region regionOrig = LocatorLineItemStart.Region;
                LocatorLineItemStart.Region = new Region();
                LocatorLineItemStart.Region.SearchablePages = (pageIndex + 1).ToString();

                if (pageIndex == altTableStart.PageIndex)
                {
                    // Line coordinates are fractions of the page scaled to whole percents: a start
                    // line with Top 0.25 gives LocY 25 and Height 75, the rest of the page.
                    LocatorLineItemStart.Region.LocY = (int)(altTableStart.Line.Top * 100);
                    LocatorLineItemStart.Region.Height = 100 - LocatorLineItemStart.Region.LocY;
                }

                if (pageIndex == altTableEnd.PageIndex)
                {
                    // On the end page the band stops just past the end line: with LocY 25 and an
                    // end Bottom of 0.60, Height is 60 + 1 - 25 = 36. On an end page after the
                    // start page, LocY is whatever the new Region holds.
                    LocatorLineItemStart.Region.Height =
                        (int)(altTableEnd.Line.Bottom * 100) + 1 - LocatorLineItemStart.Region.LocY;
                }

                //Find line item start alternative                
                try
                {
                alternativesLineItemStart.AddRange(LocatorLineItemStart.Execute(targetText, documentFiles, processId,
                        progress, ct, false, fileCriteria, docProcess)

                    .ToList());
                }
                finally
                {
                LocatorLineItemStart.Region = regionOrig;
                }
            }

            //Fields
            for (var lineItemIndex = 0; lineItemIndex < alternativesLineItemStart.Count; lineItemIndex++)
            {
                var altLineItemStart = alternativesLineItemStart[lineItemIndex];
                // A line item runs to the next line-item start, and the last one runs to the table
                // end. The band ends at the top of that next line, so a field on it falls outside.
                var altLineItemEnd = lineItemIndex < alternativesLineItemStart.Count - 1
                    ? alternativesLineItemStart[lineItemIndex + 1]
                    : altTableEnd;
                //Setup region for the fields
                foreach (var field in TableLocatorFields)
                {
                    var alternativesField = new List<IAlternative>();
                    // The band is built like the table band, but per line item and per field, and
                    // it ends at the top of the line-item end.
                    for (var pageIndex = altLineItemStart.PageIndex; pageIndex <= altLineItemEnd.PageIndex; pageIndex++)
                    {
                        // A fresh region per page and field, so no band settings carry over from
                        // the previous page.
                        Region regionFieldLocator = new Region();
                        regionFieldLocator.SearchablePages = (pageIndex + 1).ToString();

                        if (pageIndex == altLineItemStart.PageIndex)
                        {
                            regionFieldLocator.LocY = (int)(altLineItemStart.Line.Top * 100);
                            regionFieldLocator.Height = 100 - regionFieldLocator.LocY;
                        }

                        if (pageIndex == altLineItemEnd.PageIndex)
                        {
                            regionFieldLocator.Height = altLineItemEnd.Line.Top * 100 -
                                                        regionFieldLocator.LocY;
                        }

                        // The field locator is narrowed to the band only for this call;
                        // AnchorsInZone is switched on for a FormatLocator and both changes are
                        // undone in the finally block.
                        Region oldFieldLocatorRegion = field.Locator.Region;
                        (field.Locator as FormatLocator)?.AnchorsInZone = true;
                        field.Locator.Region = regionFieldLocator;
                        try
                        {
                        // Null is passed as target text to the field locator, unlike the marker
                        // locators, which receive the caller's text.
                        alternativesField.AddRange(field.Locator.Execute(null, documentFiles, processId,
                            progress, ct, false, fileCriteria, docProcess));
                        }
                        finally
                        {
                        field.Locator.Region = oldFieldLocatorRegion;
                        (field.Locator as FormatLocator)?.AnchorsInZone = false;
                        }
                    }

                    // Every call adds one result unless MaxAlternatives is negative, so the
                    // Results lists of different fields line up by line item.
                    GenerateFieldAlternatives(field, alternativesField);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Picks the alternative at the one-based AlternativeIndex, optionally merging the alternatives
    /// after it, and appends exactly one entry to field.Results, an empty Alternative when there
    /// are too few matches.
    /// </summary>
    private void GenerateFieldAlternatives(ITableLocatorField field, List<IAlternative> alternatives)
    {
        //Setup results
        if (field.MaxAlternatives == 1)
        {
            // AlternativeIndex is one-based: index 2 with three alternatives adds alternatives[1];
            // index 2 with one alternative adds an empty Alternative.
            if (alternatives.Count >= field.AlternativeIndex)
            {
                field.Results.Add(alternatives[field.AlternativeIndex - 1]);
            }
            else
            {
                field.Results.Add(new Alternative());
            }
        }

        // With 0, meaning no limit, or more than 1, the alternatives after the chosen one are
        // merged into it up to the limit. Example: index 1, max 3, values A, B, C, D give
        // A+MergeChars+B+MergeChars+C. The chosen alternative is modified in place, both its Value
        // and its Line.Words. A negative MaxAlternatives adds nothing, and too few alternatives
        // give an empty Alternative.
        if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
        {
            if (alternatives.Any() && alternatives.Count >= field.AlternativeIndex)
            {
                var i = field.AlternativeIndex;
                // The bound is recomputed on each pass but does not change; i starts at
                // AlternativeIndex, the zero-based position just after the chosen alternative.
                while (i < (field.MaxAlternatives == 0
                           ? alternatives.Count
                           : Math.Min(field.MaxAlternatives, alternatives.Count)))
                {
                    var alternative = alternatives[field.AlternativeIndex - 1];
                    alternative.Value = alternative.Value + field.MergeChars + alternatives[i].Value;
                    // Words are appended so the merged alternative's line also carries the
                    // geometry of the merged parts.
                    alternatives[field.AlternativeIndex - 1].Line.Words.AddRange(alternatives[i].Line.Words);
                    i++;
                }

                field.Results.Add(alternatives[field.AlternativeIndex - 1]);
            }
            else
            {
                field.Results.Add(new Alternative());
            }
        }
    }

    #region Copy & Paste

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // The marker Ids and the fields are written as child elements of the element produced by
        // the base class.
        var docEl = base.SaveToXml(xml);

        var xmlEl = xml.CreateElement("LocatorTableStartId");
        xmlEl.InnerText = LocatorTableStartId.ToString();
        docEl.AppendChild(xmlEl);

        xmlEl = xml.CreateElement("LocatorTableEndId");
        xmlEl.InnerText = LocatorTableEndId.ToString();
        docEl.AppendChild(xmlEl);

        xmlEl = xml.CreateElement("LocatorLineItemStartId");
        xmlEl.InnerText = LocatorLineItemStartId.ToString();
        docEl.AppendChild(xmlEl);

        XmlNode xmlFields = xml.CreateElement("Fields");
        docEl.AppendChild(xmlFields);

        // Each field writes its own element under Fields, which LoadFromXml reads back through the
        // Fields/Field path.
        foreach (ITableLocatorField tbf in TableLocatorFields)
        {
            xmlFields.AppendChild(tbf.SaveToXml(xml));
        }

        return docEl;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);
        // These assign through the Id setters, so if LoadGuid yields Guid.Empty the current Id is
        // kept.
        LocatorTableStartId = SettingsLoader.LoadGuid(xnMain, "LocatorTableStartId", optional);
        LocatorTableEndId = SettingsLoader.LoadGuid(xnMain, "LocatorTableEndId", optional);
        LocatorLineItemStartId = SettingsLoader.LoadGuid(xnMain, "LocatorLineItemStartId", optional);

        XmlNodeList xnFields = xnMain.SelectNodes("Fields/Field");
        // Fields are replaced, not merged; each Field node becomes a new TableLocatorField in
        // document order.
        TableLocatorFields.Clear();
        foreach (XmlNode xnField in xnFields)
        {
            var field = new TableLocatorField();
            TableLocatorFields.Add(field.LoadFromXml(xnField, optional));
        }

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var results = base.Validate();

        foreach (var item in TableLocatorFields)
        {
            // Field errors are appended after the base results; a field is validated with null as
            // its argument.
            results.AddRange(item.Validate(null));
        }

        return results;
    }

    /// <summary>
    /// Snapshots of the resolved marker locators, filled by StoreItems so that UpdateFromStored can
    /// register them after a paste.
    /// </summary>
    public BaseLocator StoredLocatorTableStart { get; set; }

    public BaseLocator StoredLocatorTableEnd { get; set; }

    public BaseLocator StoredLocatorLineItemStart { get; set; }

    /// <summary>
    /// Each marker is resolved once, told to store its own items, then kept; a marker that is not a
    /// BaseLocator is stored as null.
    /// </summary>
    public override void StoreItems()
    {
        base.StoreItems();

        if (LocatorTableStart != null)
        {
            LocatorTableStart.StoreItems();
            StoredLocatorTableStart = LocatorTableStart as BaseLocator;
        }

        if (LocatorTableEnd != null)
        {
            LocatorTableEnd.StoreItems();
            StoredLocatorTableEnd = LocatorTableEnd as BaseLocator;
        }

        if (LocatorLineItemStart != null)
        {
            LocatorLineItemStart.StoreItems();
            StoredLocatorLineItemStart = LocatorLineItemStart as BaseLocator;
        }

        // The cast requires each field to be a TableLocatorField; any other implementation throws
        // InvalidCastException.
        foreach (var field in TableLocatorFields)
        {
            ((TableLocatorField)field).StoreItems();
        }
    }

    /// <summary>
    /// Mirrors StoreItems and then drops the snapshots, so a later UpdateFromStored registers
    /// nothing.
    /// </summary>
    public override void UnStoreItems()
    {
        base.UnStoreItems();

        if (LocatorTableStart != null)
        {
            LocatorTableStart.UnStoreItems();
        }

        if (LocatorTableEnd != null)
        {
            LocatorTableEnd.UnStoreItems();
        }

        if (LocatorLineItemStart != null)
        {
            LocatorLineItemStart.UnStoreItems();
        }

        foreach (var field in TableLocatorFields)
        {
            ((TableLocatorField)field).UnStoreItems();
        }

        StoredLocatorTableStart = null;
        StoredLocatorTableEnd = null;
        StoredLocatorLineItemStart = null;
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
        // Fields are updated before the markers are registered, so their own stored locators are
        // handled first.
        base.UpdateFromStored(logic);

        foreach (var field in TableLocatorFields)
        {
            ((TableLocatorField)field).UpdateFromStored(logic);
        }

        // NewName and NewNumberedName pastes register the stored markers with different flags and
        // point the Ids at them. Overwrite replaces the registered items and keeps the current Ids.
        // A marker that was not stored is not registered, and its empty Id is ignored.
        switch (logic)
        {
            case RulePasteLogic.NewName:
                LocatorsCollection.AddItemGlobal(StoredLocatorTableStart, false);
                LocatorsCollection.AddItemGlobal(StoredLocatorTableEnd, false);
                LocatorsCollection.AddItemGlobal(StoredLocatorLineItemStart, false);
                LocatorTableStartId = StoredLocatorTableStart?.Id ?? Guid.Empty;
                LocatorTableEndId = StoredLocatorTableEnd?.Id ?? Guid.Empty;
                LocatorLineItemStartId = StoredLocatorLineItemStart?.Id ?? Guid.Empty;
                break;
            case RulePasteLogic.NewNumberedName:
                LocatorsCollection.AddItemGlobal(StoredLocatorTableStart, true);
                LocatorsCollection.AddItemGlobal(StoredLocatorTableEnd, true);
                LocatorsCollection.AddItemGlobal(StoredLocatorLineItemStart, true);
                LocatorTableStartId = StoredLocatorTableStart?.Id ?? Guid.Empty;
                LocatorTableEndId = StoredLocatorTableEnd?.Id ?? Guid.Empty;
                LocatorLineItemStartId = StoredLocatorLineItemStart?.Id ?? Guid.Empty;
                break;
            case RulePasteLogic.Overwrite:
                LocatorsCollection.ReplaceItemGlobal(StoredLocatorTableStart);
                LocatorsCollection.ReplaceItemGlobal(StoredLocatorTableEnd);
                LocatorsCollection.ReplaceItemGlobal(StoredLocatorLineItemStart);
                break;
        }

        // After registration, each stored marker applies the same paste logic to its own stored
        // items.
        if (StoredLocatorTableStart != null)
        {
            StoredLocatorTableStart.UpdateFromStored(logic);
        }

        if (StoredLocatorTableEnd != null)
        {
            StoredLocatorTableEnd.UpdateFromStored(logic);
        }

        if (StoredLocatorLineItemStart != null)
        {
            StoredLocatorLineItemStart.UpdateFromStored(logic);
        }
    }

    /// <summary>
    /// Reports whether any part of this table uses the locator: the base check, the three markers,
    /// then each field's LocatorId; the first match returns true.
    /// </summary>
    public override bool HasLocatorId(Guid id)
    {
        if (base.HasLocatorId(id))
        {
            return true;
        }

        if (LocatorTableStartId.Equals(id))
        {
            return true;
        }

        if (LocatorTableEndId.Equals(id))
        {
            return true;
        }

        if (LocatorLineItemStartId.Equals(id))
        {
            return true;
        }

        foreach (var field in TableLocatorFields)
        {
            if (field.LocatorId.Equals(id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every reference equal to oldId is rewritten; the marker setters ignore an empty newId, but a
    /// field's LocatorId takes it as given.
    /// </summary>
    public override void ReplaceLocatorId(Guid oldId, Guid newId)
    {
        base.ReplaceLocatorId(oldId, newId);

        if (LocatorTableStartId.Equals(oldId))
        {
            LocatorTableStartId = newId;
        }

        if (LocatorTableEndId.Equals(oldId))
        {
            LocatorTableEndId = newId;
        }

        if (LocatorLineItemStartId.Equals(oldId))
        {
            LocatorLineItemStartId = newId;
        }

        foreach (var field in TableLocatorFields)
        {
            if (field.LocatorId.Equals(oldId))
            {
                field.LocatorId = newId;
            }
        }
    }
    #endregion
    #endregion
}
