/*
 * Holds one invoice's extracted results: each amount, tax line, total and header value is an
 * IAlternative, and the record also keeps the source file path and the WorkflowDocument it came
 * from. Net-amount slots run from 0 to 4 while tax amounts and tax rates run from 1 to 4, so
 * NetAmount0 has no matching tax pair.
 */
using System;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public class InvoiceLocatorResult : IInvoiceLocatorResult
    {
        public IAlternative NetAmount0 { get; set; }
        public IAlternative NetAmount1 { get; set; }
        public IAlternative NetAmount2 { get; set; }
        public IAlternative NetAmount3 { get; set; }
        public IAlternative NetAmount4 { get; set; }
        public IAlternative TaxAmount1 { get; set; }
        public IAlternative TaxAmount2 { get; set; }
        public IAlternative TaxAmount3 { get; set; }
        public IAlternative TaxAmount4 { get; set; }
        public IAlternative TaxRate1 { get; set; }
        public IAlternative TaxRate2 { get; set; }
        public IAlternative TaxRate3 { get; set; }
        public IAlternative TaxRate4 { get; set; }
        public IAlternative SubTotal { get; set; }
        public IAlternative Total { get; set; }
        public IAlternative TaxTotal { get; set; }
        public IAlternative Cost1 { get; set; }
        public IAlternative Cost2 { get; set; }
        public IAlternative Discount { get; set; }
        public IAlternative Currency { get; set; }
        public IAlternative InvoiceNumber { get; set; }
        public IAlternative InvoiceDate { get; set; }
        public IAlternative InvoiceType { get; set; }
        public string FileNameFull { get; set; }
        /// <summary>
        /// Derived from FileNameFull on each read, so it has no setter; for example "C:\in\inv.pdf"
        /// gives "inv.pdf".
        /// </summary>
        public string FileName { get { return System.IO.Path.GetFileName(FileNameFull); } }
        public WorkflowDocument Document { get; set; }
    }
}
