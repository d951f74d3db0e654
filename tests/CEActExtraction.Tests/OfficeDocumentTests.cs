/*
 * Feeds Word, Excel and PowerPoint files built by TestOffice, a PDF and some unreadable files
 * through the sample office.xml project and checks the values of the InvoiceNumber and OrderNumber
 * fields. Several tests first edit the InvoiceNumbers locator reached through LocatorsCollection,
 * changing its pattern, row cap or searchable pages after this test's own load of the project.
 * Page indexes are zero-based and give the sheet or slide a value came from, while Word values
 * report index 0.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>Word, Excel and PowerPoint files searched by the format locators of the sample Office settings.</summary>
    public class OfficeDocumentTests
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so every test starts from a fresh load of
        /// office.xml.
        /// </summary>
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("office.xml");

        /// <summary>
        /// Single throws if no locator, or more than one, carries the name.
        /// </summary>
        private static BaseLocator Locator(string name) => LocatorsCollection.FormatLocators.Single(l => l.Name == name);

        /// <summary>
        /// With ignoreErrorDocuments true the batch is expected to go on past files that cannot be
        /// read and mark only those as errors.
        /// </summary>
        private BatchProcess Run(bool ignoreErrorDocuments, params string[] files)
        {
            var batch = new BatchProcess(files, ignoreErrorDocuments);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        private static IExtractionResult Result(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name);

        /// <summary>
        /// Unlike Found in OcrAndBarcodeTests, empty values are not filtered out here.
        /// </summary>
        private static (string, int)[] Found(WorkflowDocument doc, string name) => Result(doc, name).Alternatives.Select(a => (a.Value, a.PageIndex)).ToArray();

        [Fact]
        public void WordFieldsComeFromBodyTextAndTableCell()
        {
            // The first array holds paragraphs and the second a table row; the order number is
            // expected from the table cell.
            var doc = Run(false, TestOffice.Docx(new[] { "Invoice INV-3001", "Thank you" }, new[] { "Order", "ORD-31" })).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-3001", 0) }, Found(doc, "InvoiceNumber"));
            Assert.Equal("ORD-31", Result(doc, "OrderNumber").Value);
        }

        [Fact]
        public void ExcelFieldsComeFromTheSecondSheetWithItsIndex()
        {
            // The first sheet holds only a heading, so both hits must report sheet index 1.
            var doc = Run(false, TestOffice.Workbook(".xlsx", new[] { new object[] { "Summary" } }, new[] { new object[] { "Invoice", "INV-4001" }, new object[] { "Order", "ORD-41" } })).AllExportDocuments[0];

            // The invoice number is found on the second sheet, index 1.
            Assert.Equal(new[] { ("INV-4001", 1) }, Found(doc, "InvoiceNumber"));
            // The second field searches the sheets' text kept from the first read.
            Assert.Equal(new[] { ("ORD-41", 1) }, Found(doc, "OrderNumber"));
        }

        [Fact]
        public void PowerPointFieldComesFromTheSecondSlideWithItsIndex()
        {
            // The first slide holds no number, so the hit must report slide index 1.
            var doc = Run(false, TestOffice.Pptx(new[] { "Quarterly review" }, new[] { "Invoice INV-5001", "Order ORD-51" })).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-5001", 1) }, Found(doc, "InvoiceNumber"));
            Assert.Equal("ORD-51", Result(doc, "OrderNumber").Value);
        }

        [Fact]
        public void PowerPointValueFormattedAcrossRunsIsFoundWhole()
        {
            // The line is split into separately formatted runs, and the match must still be the
            // whole INV-5001 on slide 0.
            var doc = Run(false, TestOffice.Pptx(new[] { "Invoice |INV-|5001" })).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-5001", 0) }, Found(doc, "InvoiceNumber"));
        }

        [Fact]
        public void BatchOfPdfWordAndExcelGivesEachDocumentItsOwnValues()
        {
            // Each file gives one document in the order given, and each document's values must
            // come from its own file only.
            var batch = Run(false,
                TestPdf.Write(new[] { "Invoice INV-1001 ORD-11" }),
                TestOffice.Docx(new[] { "Invoice INV-3001 ORD-31" }),
                TestOffice.Workbook(".xlsx", new[] { new object[] { "INV-4001", "ORD-41" } }));

            Assert.Equal(new[] { "INV-1001", "INV-3001", "INV-4001" }, batch.AllExportDocuments.Select(d => Result(d, "InvoiceNumber").Value));
            Assert.Equal(new[] { "ORD-11", "ORD-31", "ORD-41" }, batch.AllExportDocuments.Select(d => Result(d, "OrderNumber").Value));
        }

        [Fact]
        public void UnreadableOrUnsupportedOfficeFilesMarkOnlyThemWhenErrorDocumentsAreIgnored()
        {
            // Two files with old binary extensions and an .xlsx that is not a workbook, each
            // holding plain text.
            var binaryDoc = Path.ChangeExtension(Path.GetTempFileName(), ".doc");
            var binaryPpt = Path.ChangeExtension(Path.GetTempFileName(), ".ppt");
            var brokenXlsx = Path.ChangeExtension(Path.GetTempFileName(), ".xlsx");
            File.WriteAllText(binaryDoc, "binary");
            File.WriteAllText(binaryPpt, "binary");
            File.WriteAllText(brokenXlsx, "not a workbook");

            // The readable Word file goes first, so its value and state show the broken files did
            // not spoil it.
            var batch = Run(true, TestOffice.Docx(new[] { "Invoice INV-3001" }), binaryDoc, binaryPpt, brokenXlsx);

            Assert.Equal("INV-3001", Result(batch.AllExportDocuments[0], "InvoiceNumber").Value);
            Assert.NotEqual(DocumentState.DocumentStates.error, batch.AllExportDocuments[0].DocumentState.State);
            // Every broken file gets the error state, and its note names the cause.
            Assert.All(batch.AllExportDocuments.Skip(1), d => Assert.Equal(DocumentState.DocumentStates.error, d.DocumentState.State));
            Assert.StartsWith("Binary Word 97-2003 documents (.doc) cannot be read", batch.AllExportDocuments[1].DocumentState.Note);
            Assert.StartsWith("Binary PowerPoint 97-2003 presentations (.ppt) cannot be read", batch.AllExportDocuments[2].DocumentState.Note);
            Assert.Contains("neither an OLE2 stream, nor an OOXML stream", batch.AllExportDocuments[3].DocumentState.Note);
        }

        [Fact]
        public void WordParagraphsAreSearchedAsSeparateLines()
        {
            // The anchors allow a match only when a paragraph holds just the number, so INV-3002
            // in a longer paragraph must not match.
            Locator("InvoiceNumbers").Patterns[0].SearchPattern = @"^INV-\d{4}$";

            var doc = Run(false, TestOffice.Docx(new[] { "Invoice", "INV-3001", "INV-3002 was cancelled" })).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-3001", 0) }, Found(doc, "InvoiceNumber"));
        }

        [Fact]
        public void ExcelSearchesOnlyTextCells()
        {
            // Four digits would also match 2024 if numeric cells were searched; only the text cell
            // 7788 is expected.
            Locator("InvoiceNumbers").Patterns[0].SearchPattern = @"\d{4}";

            var doc = Run(false, TestOffice.Workbook(".xls", new[] { new object[] { "Year", 2024 }, new object[] { "Code", "7788" } })).AllExportDocuments[0];

            Assert.Equal(new[] { ("7788", 0) }, Found(doc, "InvoiceNumber"));
        }

        [Fact]
        public void ExcelRowCapAppliesToEverySheet()
        {
            // With a cap of one row, the second rows of both sheets (INV-4003 and INV-4005) are
            // left out, while both cells of the first sheet's first row count.
            Locator("InvoiceNumbers").Region.XlsMaxRowCount = 1;

            var doc = Run(false, TestOffice.Workbook(".xlsx",
                new[] { new object[] { "INV-4001", "INV-4002" }, new object[] { "INV-4003" } },
                new[] { new object[] { "INV-4004" }, new object[] { "INV-4005" } })).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-4001", 0), ("INV-4002", 0), ("INV-4004", 1) }, Found(doc, "InvoiceNumber"));
        }

        [Fact]
        public void PowerPointSearchesOnlyTheSearchableSlides()
        {
            // 2-N skips the first slide; the remaining hits keep their own slide indexes 1 and 2.
            Locator("InvoiceNumbers").Region.SearchablePages = "2-N";

            var doc = Run(false, TestOffice.Pptx(new[] { "INV-5001" }, new[] { "INV-5002" }, new[] { "INV-5003" })).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-5002", 1), ("INV-5003", 2) }, Found(doc, "InvoiceNumber"));
        }

        [Fact]
        public void EmptyOfficeDocumentsGiveNoValues()
        {
            // An empty Word file, a workbook with no rows and a presentation with no slides.
            var batch = Run(false, TestOffice.Docx(new string[0]), TestOffice.Workbook(".xlsx", new object[0][]), TestOffice.Pptx());

            Assert.All(batch.AllExportDocuments, d => Assert.True(string.IsNullOrEmpty(Result(d, "InvoiceNumber").Value)));
            // Empty files are not errors: their state stays none.
            Assert.All(batch.AllExportDocuments, d => Assert.Equal(DocumentState.DocumentStates.none, d.DocumentState.State));
        }
    }
}
