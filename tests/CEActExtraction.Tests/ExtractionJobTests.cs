/*
 * Runs the sample settings' extraction fields through the example host on generated PDFs. It
 * covers fixed and default values, alternative ranges, merging, batch fields and required-field
 * errors. Invoice1 has two pages and holds every value. Invoice2 has one page and no order
 * reference, so its required OrderNumber fails. Run builds the batch with or without skipping
 * error documents, and Field edits the freshly loaded profile before the run. The assembly
 * attribute turns off parallel test runs, since the tests change settings held in static
 * collections.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEActExtraction.Tests
{
    /// <summary>The jobs of the example host, run through Extractor on the sample settings.</summary>
    public class ExtractionJobTests
    {
        /// <summary>
        /// The second page repeats INV-1001 and adds INV-1002 and INV-0000. The tests expect the
        /// last one to be excluded.
        /// </summary>
        private static readonly string Invoice1 = TestPdf.Write(
            new[] { "Invoice INV-1001", "Order reference: ORD-77", "Amount due 120.00 USD" },
            new[] { "Credit note INV-1002 for invoice INV-1001", "Template number INV-0000 is not used" });
        private static readonly string Invoice2 = TestPdf.Write(new[] { "Invoice INV-2001", "Amount due 80.00" });

        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("settings.xml");

        private ExtractionField Field(string name) => profile.ExtractionFields.Cast<ExtractionField>().Single(f => f.Name == name);

        private BatchProcess Run(bool ignoreErrorDocuments, params string[] files)
        {
            var batch = new BatchProcess(files, ignoreErrorDocuments);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        private static IExtractionResult Result(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name);

        [Fact]
        public void FixedValueIsSetAndDefaultValueFillsWhatWasNotFound()
        {
            var batch = Run(true, Invoice1, Invoice2);

            // The second document shows that the fixed value is set even on a document that fails
            // its required field.
            Assert.Equal("RunExtraction", Result(batch.AllExportDocuments[1], "Source").Value);
            // USD is found in Invoice1. Invoice2 has no currency, so it gets the default EUR.
            Assert.Equal("USD", Result(batch.AllExportDocuments[0], "Currency").Value);
            Assert.Equal("EUR", Result(batch.AllExportDocuments[1], "Currency").Value);
        }

        [Fact]
        public void FormatFieldOnPdfReturnsEachMatchWithItsPageAndDropsExcludedOnes()
        {
            var doc = Run(false, Invoice1).AllExportDocuments[0];

            var found = Result(doc, "InvoiceNumber").Alternatives.Select(a => (a.Value, a.PageIndex)).ToList();
            // INV-1001 is listed once even though page 1 repeats it. Each value carries the
            // zero-based page where it was found.
            Assert.Equal(new[] { ("INV-1001", 0), ("INV-1002", 1) }, found);
        }

        [Fact]
        public void FixedTextPatternIgnoringCaseFindsTheTextInAnyCase()
        {
            var pattern = LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbers").Patterns[0];
            // As fixed text the pattern is matched in any case, and the value is returned as
            // printed, here in lower case.
            pattern.IsFixedText = true;
            pattern.SearchPattern = "INV-2001";

            var doc = Run(false, TestPdf.Write(new[] { "Invoice inv-2001 ORD-1" })).AllExportDocuments[0];

            Assert.Equal("inv-2001", Result(doc, "InvoiceNumber").Value);
        }

        [Fact]
        public void PatternWithoutIgnoredCharsFindsAWordLateInAPdfLine()
        {
            // With no ignored characters the plain pattern is expected to find USD as the last
            // word of its line.
            LocatorsCollection.FormatLocators.Single(l => l.Name == "Currency").Patterns[0].IgnoreChars = null;

            var doc = Run(false, Invoice1).AllExportDocuments[0];

            Assert.Equal("USD", Result(doc, "Currency").Value);
        }

        [Fact]
        public void AlternativeIndexAndMaxAlternativesSelectARangeOfAllMatches()
        {
            // Without distinct values the matches are INV-1001, INV-1002 and INV-1001 again. Index
            // 2 starts at the second of them and three are allowed, so only the last two remain.
            Field("InvoiceNumber").DistinctValues = false;
            Field("InvoiceNumber").AlternativeIndex = 2;
            Field("InvoiceNumber").MaxAlternatives = 3;

            var doc = Run(false, Invoice1).AllExportDocuments[0];

            Assert.Equal(new[] { "INV-1002", "INV-1001" }, Result(doc, "InvoiceNumber").Alternatives.Select(a => a.Value));
        }

        [Fact]
        public void MergeAlternativesJoinsTheRangeIntoOneValue()
        {
            Field("InvoiceNumber").MergeAlternatives = true;

            var doc = Run(false, Invoice1).AllExportDocuments[0];

            // Merged values are joined with a space into the field's single value.
            Assert.Equal("INV-1001 INV-1002", Result(doc, "InvoiceNumber").Value);
        }

        [Fact]
        public void DistinctValuesDropsValuesThatDifferOnlyInCase()
        {
            var doc = Run(false, TestPdf.Write(new[] { "Invoice INV-1001 ORD-1", "Copy of inv-1001" })).AllExportDocuments[0];

            Assert.Single(Result(doc, "InvoiceNumber").Alternatives);
        }

        [Fact]
        public void BatchFieldIsFilledOnceFromAllDocuments()
        {
            // The batch field collects the matches of both documents in document order, and no
            // document gets it as a result.
            var batch = Run(true, Invoice1, Invoice2);

            Assert.Equal("INV-1001 INV-1002 INV-2001", batch.ExtractionResults.Results.Single(r => r.ExtractionField.Name == "BatchInvoiceNumbers").Value);
            Assert.DoesNotContain(batch.AllExportDocuments[0].ExtractionResults.Results, r => r.ExtractionField.Name == "BatchInvoiceNumbers");
        }

        [Fact]
        public void RequiredFieldWithoutValueMarksOnlyThatDocumentWhenErrorDocumentsAreIgnored()
        {
            var batch = Run(true, Invoice1, Invoice2);

            // With error documents ignored, only Invoice2, which has no order reference, is marked
            // as an error.
            Assert.Equal(DocumentState.DocumentStates.error, batch.AllExportDocuments[1].DocumentState.State);
            Assert.Contains("'OrderNumber' is set as Required", batch.AllExportDocuments[1].DocumentState.Note);
            Assert.NotEqual(DocumentState.DocumentStates.error, batch.AllExportDocuments[0].DocumentState.State);
            Assert.Equal("ORD-77", Result(batch.AllExportDocuments[0], "OrderNumber").Value);
        }

        [Fact]
        public void RequiredFieldWithoutValueStopsTheBatchOtherwise()
        {
            // Without ignoring error documents, the same missing value throws and stops the whole
            // batch.
            var ex = Assert.Throws<Exception>(() => Run(false, Invoice1, Invoice2));

            Assert.Contains("'OrderNumber' is set as Required", ex.Message);
        }

        [Fact]
        public void RequiredBatchFieldWithoutValueStopsTheBatch()
        {
            // Neither document has an order reference, so as a batch field it stays empty and
            // throws even when error documents are ignored.
            Field("OrderNumber").FieldType = FieldTypes.BatchField;

            var ex = Assert.Throws<Exception>(() => Run(true, Invoice2, Invoice2));

            Assert.Contains("'OrderNumber' is set as Required", ex.Message);
        }

        [Fact]
        public void LocatorWithoutEnabledPatternIsReportedByValidation()
        {
            // Disabling every pattern leaves the locator unusable; validation reports one error
            // naming it.
            LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbers").Patterns.ForEach(p => p.Enabled = false);

            var problem = Assert.Single(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);
            Assert.Equal("InvoiceNumbers", problem.ObjectName);
            Assert.Equal("Locator has no enabled search formats", problem.Message);
        }
    }
}
