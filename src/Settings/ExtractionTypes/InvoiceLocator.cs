using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Finds invoice header and amount values, one InvoiceLocatorResult per document, under fields
    /// named like the result's properties. Finding them is not joined yet (see README).
    /// </summary>
    [Serializable]
    public class InvoiceLocator : FormatLocator, IInvoiceLocator, ITrainable
    {
        public static event Func<Guid, BaseDataset> GetDatabaseSettings;

        private static readonly string[] FieldNames =
        {
            "InvoiceNumber", "InvoiceDate", "Currency", "Total", "SubTotal", "TaxTotal", "NetAmount0", "NetAmount1", "NetAmount2",
            "NetAmount3", "NetAmount4", "TaxAmount1", "TaxAmount2", "TaxAmount3", "TaxAmount4", "TaxRate1", "TaxRate2", "TaxRate3",
            "TaxRate4", "Cost1", "Cost2", "Discount", "InvoiceType",
        };

        public InvoiceLocator()
        {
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

        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false) =>
            throw new NotImplementedException("The invoice locator is not joined yet");
    }
}
