/*
 * Runs a fixed set of named invoice fields, each pointing at another locator, and turns what those
 * locators find into one result per document. The constructor makes one field per invoice
 * property, set to take only the first alternative. Execute clears earlier output and runs each
 * field's locator on one document at a time. GenerateFieldAlternative reduces that locator's
 * alternatives to one value, which is written into the result property with the field's name.
 * SaveToXml and LoadFromXml round-trip the auto-train flags and the fields; the store, update and
 * locator-id methods run the base step first and then repeat it for each field.
 */
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Finds invoice header and amount values, one InvoiceLocatorResult per document, under fields
    /// named like the result's properties, each found by the locator that field links to.
    /// </summary>
    [Serializable]
    public class InvoiceLocator : FormatLocator, IInvoiceLocator, ITrainable
    {
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;

        /// <summary>
        /// Execute sets the result property with the same name by reflection, so each entry must
        /// match a property of InvoiceLocatorResult exactly, including case; a name with no such
        /// property is skipped without an error.
        /// </summary>
        private static readonly string[] FieldNames =
        {
            "InvoiceNumber", "InvoiceDate", "Currency", "Total", "SubTotal", "TaxTotal", "NetAmount0", "NetAmount1", "NetAmount2",
            "NetAmount3", "NetAmount4", "TaxAmount1", "TaxAmount2", "TaxAmount3", "TaxAmount4", "TaxRate1", "TaxRate2", "TaxRate3",
            "TaxRate4", "Cost1", "Cost2", "Discount", "InvoiceType",
        };

        public InvoiceLocator()
        {
            // Index 1 with MaxAlternatives 1 means a default field takes only the first
            // alternative its locator finds, with no merging.
            Fields = FieldNames.Select(name => (IInvoiceLocatorField)new InvoiceLocatorField { Id = Guid.NewGuid(), Name = name, MaxAlternatives = 1, AlternativeIndex = 1 }).ToList();
            Results = new List<IInvoiceLocatorResult>();
        }

        public override LocatorTypes LocatorType => LocatorTypes.Invoice;

        public List<IInvoiceLocatorField> Fields { get; set; }
        public List<IInvoiceLocatorResult> Results { get; set; }

        public bool AutoTrainInvoiceNumber { get; set; }
        public bool AutoTrainInvoiceDate { get; set; }
        public bool AutoTrainCurrency { get; set; }
        public bool AutoTrainTotal { get; set; }
        public bool AutoTrainSubTotal { get; set; }
        public bool AutoTrainTaxTotal { get; set; }
        public bool AutoTrainNetAmounts { get; set; }
        public bool AutoTrainTaxAmounts { get; set; }

        /// <summary>
        /// Runs the locator linked to each field on every document in turn and fills one
        /// InvoiceLocatorResult per document, in document order, whose property named like the
        /// field holds the alternative picked for it. A field without a locator leaves its property
        /// null. The same alternatives are appended to each field's Results. Always returns null.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            // progress is used without a null check, so callers must pass a reporter.
            progress.Report(new ProgressMessage($"Executing invoice locator: {Name}", processId, ProgressTypes.Info));

            // Both lists are replaced rather than appended to, so after a run they hold only that
            // run's output.
            Results = new List<IInvoiceLocatorResult>();
            Fields.ForEach(p => p.Results = new List<IAlternative>());

            // A null file list is treated as no documents and leaves Results empty.
            foreach (WorkflowDocument file in files ?? new List<WorkflowDocument>())
            {
                // Cancellation is checked once per document; within a document it relies on the
                // child locators honouring ct.
                ct.ThrowIfCancellationRequested();
                var result = new InvoiceLocatorResult() { Document = file, FileNameFull = file.StoredFullName };

                foreach (IInvoiceLocatorField field in Fields)
                {
                    ILocator locator = field.Locator;
                    if (locator == null)
                        continue;

                    // The child locator gets a one-document list, so its alternatives belong to
                    // this file. A null result counts as nothing found, which leads to the field's
                    // default value.
                    var alternatives = locator.Execute(null, new List<WorkflowDocument>() { file }, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess) ?? new List<IAlternative>();
                    IAlternative alternative = GenerateFieldAlternative(field, alternatives);
                    // Every field with a locator adds one entry per document, so field.Results[i]
                    // pairs with Results[i]; fields without a locator keep an empty list.
                    field.Results.Add(alternative);
                    typeof(InvoiceLocatorResult).GetProperty(field.Name)?.SetValue(result, alternative);
                }

                Results.Add(result);
            }

            return null;
        }

        /// <summary>
        /// AlternativeIndex is 1-based. With MaxAlternatives 1 the alternative at that index is
        /// taken; with 0 (no limit) or more, the following ones are merged into it with MergeChars.
        /// When too few were found, the field's default value, if any, is the value.
        /// </summary>
        private static IAlternative GenerateFieldAlternative(IInvoiceLocatorField field, List<IAlternative> alternatives)
        {
            // For example, AlternativeIndex 2 with a single alternative found falls back to
            // DefaultValue.
            if (!alternatives.Any() || alternatives.Count < field.AlternativeIndex)
                return new Alternative() { Value = field.DefaultValue };

            var alternative = alternatives[field.AlternativeIndex - 1];
            if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
            {
                // The upper bound counts from the start of the list, not from AlternativeIndex.
                // With index 1, MaxAlternatives 3 and five found, i runs 1..2, giving
                // first+sep+second+sep+third. With index 2 and MaxAlternatives 3, only the third
                // is merged.
                for (int i = field.AlternativeIndex; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                {
                    alternative.Value += field.MergeChars + alternatives[i].Value;
                    // The words are appended too, so the merged alternative's line spans every
                    // part of its value.
                    alternative.Line.Words.AddRange(alternatives[i].Line.Words);
                }
            }
            return alternative;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnNewLocator = base.SaveToXml(xml);

            // Each flag becomes its own child element holding bool.ToString(); LoadFromXml reads
            // the same element names back.
            var autoTrain = new (string, bool)[]
            {
                ("AutoTrainInvoiceNumber", AutoTrainInvoiceNumber), ("AutoTrainInvoiceDate", AutoTrainInvoiceDate), ("AutoTrainCurrency", AutoTrainCurrency),
                ("AutoTrainTotal", AutoTrainTotal), ("AutoTrainSubTotal", AutoTrainSubTotal), ("AutoTrainTaxTotal", AutoTrainTaxTotal),
                ("AutoTrainNetAmounts", AutoTrainNetAmounts), ("AutoTrainTaxAmounts", AutoTrainTaxAmounts),
            };
            foreach (var (name, value) in autoTrain)
            {
                XmlElement xnPart = xml.CreateElement(name);
                xnPart.InnerText = value.ToString();
                xnNewLocator.AppendChild(xnPart);
            }

            // LoadFromXml reads the fields back from Fields/Field, so this element name and
            // nesting must stay in step with it.
            XmlNode xnFields = xml.CreateElement("Fields");
            xnNewLocator.AppendChild(xnFields);
            foreach (var field in Fields)
            {
                xnFields.AppendChild(field.SaveToXml(xml));
            }

            return xnNewLocator;
        }

        /// <summary>
        /// The fields are rebuilt from the XML, so only the fields it lists remain.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base settings load first; the flags and fields below are this locator's own
            // additions.
            base.LoadFromXml(xnMain, optional);

            AutoTrainInvoiceNumber = SettingsLoader.LoadBoolean(xnMain, "AutoTrainInvoiceNumber", optional);
            AutoTrainInvoiceDate = SettingsLoader.LoadBoolean(xnMain, "AutoTrainInvoiceDate", optional);
            AutoTrainCurrency = SettingsLoader.LoadBoolean(xnMain, "AutoTrainCurrency", optional);
            AutoTrainTotal = SettingsLoader.LoadBoolean(xnMain, "AutoTrainTotal", optional);
            AutoTrainSubTotal = SettingsLoader.LoadBoolean(xnMain, "AutoTrainSubTotal", optional);
            AutoTrainTaxTotal = SettingsLoader.LoadBoolean(xnMain, "AutoTrainTaxTotal", optional);
            AutoTrainNetAmounts = SettingsLoader.LoadBoolean(xnMain, "AutoTrainNetAmounts", optional);
            AutoTrainTaxAmounts = SettingsLoader.LoadBoolean(xnMain, "AutoTrainTaxAmounts", optional);

            // Clearing drops the constructor's default fields. An XML with no Fields/Field nodes
            // leaves the locator with no fields, and Execute then fills results with nothing set.
            Fields.Clear();
            foreach (XmlNode xnField in xnMain.SelectNodes("Fields/Field"))
            {
                Fields.Add(new InvoiceLocatorField().LoadFromXml(xnField, optional));
            }

            return this;
        }

        /// <summary>
        /// Only the fields are checked: the invoice locator searches with their locators, not with
        /// formats of its own.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();
            // The loop casts each entry to InvoiceLocatorField, so a different
            // IInvoiceLocatorField implementation in the list would throw an InvalidCastException
            // here and in the store methods.
            foreach (InvoiceLocatorField field in Fields)
            {
                result.AddRange(field.Validate(null));
            }
            return result;
        }

        public override void StoreItems()
        {
            base.StoreItems();
            // The base locator is stored before its fields; UnStoreItems and UpdateFromStored keep
            // the same order.
            foreach (InvoiceLocatorField field in Fields)
            {
                field.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();
            foreach (InvoiceLocatorField field in Fields)
            {
                field.UnStoreItems();
            }
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            foreach (InvoiceLocatorField field in Fields)
            {
                field.UpdateFromStored(logic);
            }
        }

        /// <summary>
        /// Returns true when the id belongs to the base locator or when any field links to it, so a
        /// locator that only a field uses still counts as referenced.
        /// </summary>
        public override bool HasLocatorId(Guid id) => base.HasLocatorId(id) || Fields.Any(p => p.LocatorId.Equals(id));

        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            base.ReplaceLocatorId(oldId, newId);
            // Only fields pointing at oldId are changed. The list itself is not altered while the
            // loop runs, so enumerating through Where stays valid.
            foreach (var field in Fields.Where(p => p.LocatorId.Equals(oldId)))
            {
                field.LocatorId = newId;
            }
        }
    }
}
