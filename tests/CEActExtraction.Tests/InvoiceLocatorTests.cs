/*
 * Runs the invoice locator of the sample invoice settings. Each of its fields links to a format
 * locator, and extraction fields read the invoice values through it. Full runs over sample PDFs
 * check document and batch fields, defaults, merged matches and auto-training marks. A direct
 * Execute checks the per-document results. Further tests check validation after locators are
 * removed, and saving and loading of the locator's settings. A second class runs the trainable
 * settings as far as their template database lookup.
 */
using System.Xml;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>Invoice fields of the sample invoice settings, each found by the format locator its invoice locator field links to.</summary>
    public class InvoiceLocatorTests
    {
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("invoice.xml");

        /// <summary>
        /// Single() throws unless the loaded project has exactly one invoice locator.
        /// </summary>
        private static InvoiceLocator Locator => (InvoiceLocator)LocatorsCollection.InvoiceLocators.Single();

        private static IInvoiceLocatorField LocatorField(string name) => Locator.Fields.Single(f => f.Name == name);

        private BatchProcess Run(bool ignoreErrorDocuments, params string[] files)
        {
            var batch = new BatchProcess(files, ignoreErrorDocuments);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        /// <summary>
        /// The cast gives access to TrainingState, which the interface result does not expose here.
        /// </summary>
        private static ExtractionResult Result(ExtractionResults results, string name) => (ExtractionResult)results.Results.Single(r => r.ExtractionField.Name == name);

        private static string[] Values(WorkflowDocument doc, params string[] names) => names.Select(n => Result(doc.ExtractionResults, n).Value).ToArray();

        [Fact]
        public void InvoiceFieldsOfDocumentsAndBatchComeFromTheLinkedLocatorsAndTheNumberIsMarkedForTraining()
        {
            // The two sample invoices are expected to yield different numbers, and no document
            // here is skipped as an error.
            var batch = Run(false, "invoice-6.pdf", "invoice-7.pdf");

            var doc = batch.AllExportDocuments[0];
            Assert.Equal(new[] { "INV-6001", "14.03.2026", "EUR", "250.00", "52.50", "302.50" }, Values(doc, "InvoiceNumber", "InvoiceDate", "Currency", "NetAmount", "TaxAmount", "Total"));
            Assert.Equal("INV-7001", Result(batch.AllExportDocuments[1].ExtractionResults, "InvoiceNumber").Value);
            // The number is marked for validation training in the sample settings, while the total
            // is not.
            Assert.Equal(TrainingStates.Validation, Result(doc.ExtractionResults, "InvoiceNumber").TrainingState);
            Assert.Equal(TrainingStates.None, Result(doc.ExtractionResults, "Total").TrainingState);
            // Batch fields read the invoice of the batch's first document.
            Assert.Equal("INV-6001", Result(batch.ExtractionResults, "BatchInvoiceNumber").Value);
            Assert.Equal("302.50", Result(batch.ExtractionResults, "BatchTotal").Value);
        }

        [Fact]
        public void InvoiceWithoutTaxAmountGetsTheFieldDefaultAndTheOtherValues()
        {
            var doc = Run(false, "invoice-7.pdf").AllExportDocuments[0];

            // This invoice prints no tax, so TaxAmount comes back as the field's default 0.00.
            Assert.Equal(new[] { "INV-7001", "GBP", "80.00", "0.00", "80.00" }, Values(doc, "InvoiceNumber", "Currency", "NetAmount", "TaxAmount", "Total"));
        }

        [Fact]
        public void FieldsOfADeletedInvoiceLocatorAreReportedByValidation()
        {
            // With the locator gone, every extraction field linked to it loses its locator; the
            // test counts eight such errors.
            LocatorsCollection.InvoiceLocators.Clear();

            var problems = ExtractionHost.Validate(profile).Where(p => p.Weight == ValidateResult.Weights.Error).Select(p => p.Message).ToList();

            Assert.Equal(8, problems.Count);
            Assert.Contains("Field 'TaxAmount' has no valid locator set", problems);
        }

        [Fact]
        public void ResultsHoldOneInvoicePerDocumentInOrderUnderTheFieldNames()
        {
            // Each document is built from its own batch, in the order invoice-7 then invoice-6.
            var docs = new[] { "invoice-7.pdf", "invoice-6.pdf" }.Select(f => new BatchProcess(new[] { f }, false).AllExportDocuments[0]).ToList();

            // Execute returns null on success and fills Results with one entry per document, in
            // the order given.
            Assert.Null(Locator.Execute(null, docs, 1, new Progress<ProgressMessage>(), CancellationToken.None));

            var results = Locator.Results.Cast<InvoiceLocatorResult>().ToList();
            Assert.Equal(new[] { "INV-7001", "INV-6001" }, results.Select(r => r.InvoiceNumber.Value));
            Assert.Equal(new[] { "invoice-7.pdf", "invoice-6.pdf" }, results.Select(r => r.FileName));
            // A name no field of the locator carries stays empty.
            Assert.All(results, r => Assert.Null(r.SubTotal));
            // The locator field's own results hold the default 0.00 for invoice-7 and the found
            // 52.50 for invoice-6.
            Assert.Equal(new[] { "0.00", "52.50" }, LocatorField("TaxAmount1").Results.Select(a => a.Value));
        }

        [Fact]
        public void MaxAlternativesMergesTheFollowingMatchesWithTheFieldsMergeChars()
        {
            // MaxAlternatives 0 keeps every match. They are merged with the field's MergeChars in
            // the order found.
            LocatorField("InvoiceNumber").MaxAlternatives = 0;
            LocatorField("InvoiceNumber").MergeChars = ";";

            var doc = Run(false, TestPdf.Write(new[] { "Invoice number: INV-6001", "Replaces INV-5001 and INV-4001" })).AllExportDocuments[0];

            Assert.Equal("INV-6001;INV-5001;INV-4001", Result(doc.ExtractionResults, "InvoiceNumber").Value);
        }

        [Fact]
        public void AutoTrainMarksFoundValuesOnlyNotDefaults()
        {
            // Total and tax amounts are switched on for auto-training. The currency is left out,
            // so it is not marked.
            Locator.AutoTrainTotal = true;
            Locator.AutoTrainTaxAmounts = true;

            var doc = Run(false, "invoice-7.pdf").AllExportDocuments[0];

            Assert.Equal(TrainingStates.Validation, Result(doc.ExtractionResults, "Total").TrainingState);
            // TaxAmount got only its default, so it is not marked even with auto-training on.
            Assert.Equal(TrainingStates.None, Result(doc.ExtractionResults, "TaxAmount").TrainingState);
            Assert.Equal(TrainingStates.None, Result(doc.ExtractionResults, "Currency").TrainingState);
        }

        [Fact]
        public void FieldWhoseLinkedLocatorIsMissingStaysEmptyAndTheOthersAreFilled()
        {
            // A link to a removed format locator passes validation with no error at all. Only that
            // field stays empty at run time.
            LocatorsCollection.FormatLocators.RemoveAll(l => l.Name == "NetAmount");

            Assert.Empty(ExtractionHost.Validate(profile));
            var doc = Run(false, "invoice-6.pdf").AllExportDocuments[0];

            Assert.Equal(new[] { "", "52.50", "302.50" }, Values(doc, "NetAmount", "TaxAmount", "Total"));
        }

        [Fact]
        public void NothingFoundWithoutDefaultGivesAnEmptyValue()
        {
            // Without a default, the missing tax gives an empty value rather than null, and the
            // total is still found.
            LocatorField("TaxAmount1").DefaultValue = null;

            var doc = Run(false, "invoice-7.pdf").AllExportDocuments[0];

            Assert.Equal(new[] { "", "80.00" }, Values(doc, "TaxAmount", "Total"));
        }

        [Fact]
        public void BatchWithoutDocumentsGivesInvoiceBatchFieldsTheirDefault()
        {
            profile.ExtractionFields.Cast<ExtractionField>().Single(f => f.Name == "BatchTotal").DefaultValue = "none";

            // No files are passed, so the batch fields have no first document and fall back to
            // their defaults.
            var batch = Run(true);

            Assert.Equal("none", Result(batch.ExtractionResults, "BatchTotal").Value);
        }

        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            var xml = new XmlDocument();
            // The saved node is loaded into a new locator, and the flags and field links are
            // compared with the original.
            var loaded = (InvoiceLocator)new InvoiceLocator().LoadFromXml(Locator.SaveToXml(xml), false);

            Assert.True(loaded.AutoTrainInvoiceNumber);
            Assert.False(loaded.AutoTrainTotal);
            Assert.Equal(Locator.Fields.Select(f => (f.Id, f.Name, f.LocatorId, f.DefaultValue)), loaded.Fields.Select(f => (f.Id, f.Name, f.LocatorId, f.DefaultValue)));
        }
    }

    /// <summary>The trainable locator of the sample trainable settings, up to its template database.</summary>
    public class TrainableLocatorTests
    {
        [Fact]
        public void TemplateFoundByTheSupplierIsLookedUpInTheAccessDatabase()
        {
            // The second argument is true, so a document error does not stop the batch.
            var profile = ExtractionHost.LoadProject("trainable.xml");
            var batch = new BatchProcess(new[] { "invoice-6.pdf", "invoice-1.pdf" }, true);

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            // The supplier names the template, so the first document reaches the database; the
            // second has none and gets an empty field without a lookup.
            var withTemplate = batch.AllExportDocuments[0];
            Assert.Equal("Northwind Traders", withTemplate.ExtractionResults.Results.Single(r => r.ExtractionField.Name == "Supplier").Value);
            // The template lookup fails on this document. The note is checked only off Windows,
            // where the OLE DB library reports that the platform is unsupported.
            Assert.Equal(DocumentState.DocumentStates.error, withTemplate.DocumentState.State);
            if (!OperatingSystem.IsWindows())
                Assert.Equal("System.Data.OleDb is not supported on this platform.", withTemplate.DocumentState.Note);
            // Without a template the second document skips the lookup and gets no error.
            Assert.NotEqual(DocumentState.DocumentStates.error, batch.AllExportDocuments[1].DocumentState.State);
        }
    }
}
