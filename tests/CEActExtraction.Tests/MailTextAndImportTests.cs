/*
 * Runs the sample project settings.xml through ExtractionHost on batches built from command-line
 * style arguments by BatchProcess.FromArgs, and checks the values fields end up with. Each test
 * first edits the profile held in the profile field, such as a target type or a default value,
 * then runs and reads the results back. Value expects exactly one result per field name on a
 * document. TextFile and NamedPdf create the files that options such as --body and the PDF
 * arguments point at.
 */
using CEActExtraction.Settings;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>Mail text targets, imported fields and the per-document entry, run through the example host.</summary>
    public class MailTextAndImportTests
    {
        /// <summary>
        /// xUnit builds a fresh class instance for every test, so this field is loaded anew each
        /// time and edits made through it do not carry into the next test.
        /// </summary>
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("settings.xml");

        /// <summary>
        /// Single throws when no field, or more than one, has the name, so a renamed field in
        /// settings.xml fails at this lookup rather than later.
        /// </summary>
        private ExtractionField Field(string name) => profile.ExtractionFields.Cast<ExtractionField>().Single(f => f.Name == name);

        /// <summary>
        /// Reads a document-level result; Single requires that field to have exactly one result on
        /// the document.
        /// </summary>
        private static string Value(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name).Value;

        /// <summary>
        /// Joins the lines with the platform newline into a new temp file and returns its path, for
        /// options that take a file rather than text.
        /// </summary>
        private static string TextFile(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, string.Join(Environment.NewLine, lines));
            return path;
        }

        /// <summary>A PDF named INV-3005.pdf holding INV-1001.</summary>
        private static string NamedPdf()
        {
            // A new temp subfolder lets the file carry a fixed name without clashing with other
            // files; the name holds INV-3005 while the text layer holds INV-1001, so the FileName
            // target can be told apart from the media text.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "INV-3005.pdf");
            File.Move(TestPdf.Write(new[] { "Invoice INV-1001 ORD-1" }), path);
            return path;
        }

        /// <summary>
        /// Each row sets one target and the values expected, joined with '|' in the order found.
        /// The subject gives INV-3001, the two body lines give INV-3002 and INV-3003, the HTML body
        /// gives INV-3004, the PDF's name gives INV-3005 and its text gives INV-1001. Combined
        /// targets add up their sources in that order, so FileNameAndMedia gives everything except
        /// the HTML body.
        /// </summary>
        [Theory]
        [InlineData(TargetTypes.Subject, "INV-3001")]
        [InlineData(TargetTypes.Body, "INV-3002|INV-3003")]
        [InlineData(TargetTypes.Bodyhtml, "INV-3004")]
        [InlineData(TargetTypes.FileName, "INV-3005")]
        [InlineData(TargetTypes.BodyAndSubject, "INV-3001|INV-3002|INV-3003")]
        [InlineData(TargetTypes.FileNameAndBodyAndSubject, "INV-3001|INV-3002|INV-3003|INV-3005")]
        [InlineData(TargetTypes.FileNameAndMedia, "INV-3001|INV-3002|INV-3003|INV-3005|INV-1001")]
        public void MailTextTargetsSearchTheBatchMailTextAndFileNames(TargetTypes target, string expected)
        {
            // Both the document field and the batch field get the same target, so one run checks
            // both levels.
            Field("InvoiceNumber").TargetType = target;
            Field("BatchInvoiceNumbers").TargetType = target;
            var batch = BatchProcess.FromArgs(new[] { "--subject", "Invoice INV-3001", "--body", TextFile("Ref INV-3002", "and INV-3003"),
                "--body-html", TextFile("<p>INV-3004</p>"), NamedPdf() });

            // A plain Progress instance with no handler discards the progress messages.
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            // The document field joins its values with '|' and the batch field joins them with
            // spaces, so for Body the batch value is "INV-3002 INV-3003".
            Assert.Equal(expected, Value(batch.AllExportDocuments[0], "InvoiceNumber"));
            Assert.Equal(expected.Replace('|', ' '), batch.ExtractionResults.Results.Single(r => r.ExtractionField.Name == "BatchInvoiceNumbers").Value);
        }

        /// <summary>
        /// With WholeWord set, both the bare pattern and the one with surrounding \s must give the
        /// bare number from "Invoice INV-3001 paid", so the whitespace the second pattern matches
        /// is not part of the value.
        /// </summary>
        [Theory]
        [InlineData(@"INV-\d{4}")]
        [InlineData(@"\sINV-\d{4}\s")]
        public void WholeWordPatternFindsTheSubjectsNumberAsWritten(string searchPattern)
        {
            Field("InvoiceNumber").TargetType = TargetTypes.Subject;
            // This edits the first pattern of the InvoiceNumbers locator in the static
            // LocatorsCollection, not in the profile object.
            var pattern = LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbers").Patterns[0];
            (pattern.SearchPattern, pattern.WholeWord) = (searchPattern, true);
            // The PDF holds no invoice number, so the value can only come from the subject.
            var batch = BatchProcess.FromArgs(new[] { "--subject", "Invoice INV-3001 paid", TestPdf.Write(new[] { "Invoice ORD-1" }) });

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            Assert.Equal("INV-3001", Value(batch.AllExportDocuments[0], "InvoiceNumber"));
        }

        [Fact]
        public void ImportedFieldTakesTheDocumentsImportFieldElseTheBatchsElseItsDefault()
        {
            // The default is what the field falls back on when neither the document nor the batch
            // has a matching import field.
            Field("CustomerNumber").DefaultValue = "none";
            var pdf = TestPdf.Write(new[] { "Invoice INV-1001 ORD-1" });
            // The same PDF given twice makes two documents. --import gives the batch a customerno
            // field, and the first document then gets its own CustomerNo; both map to
            // CustomerNumber, so the test relies on the name match ignoring case.
            var batch = BatchProcess.FromArgs(new[] { "--import", "customerno=C-042", pdf, pdf });
            batch.AllExportDocuments[0].ImportFields = new List<ImportField> { new ImportField { Name = "CustomerNo", Value = "C-007" } };
            // A separate batch with no import at all, so the field must reach its default.
            var withoutImport = BatchProcess.FromArgs(new[] { pdf });

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            ExtractionHost.Run(profile, withoutImport, new Progress<ProgressMessage>());

            // The document's own import beats the batch's. The second document has none, so it
            // gets the batch value. The batch without any import gives the default.
            Assert.Equal("C-007", Value(batch.AllExportDocuments[0], "CustomerNumber"));
            Assert.Equal("C-042", Value(batch.AllExportDocuments[1], "CustomerNumber"));
            Assert.Equal("none", Value(withoutImport.AllExportDocuments[0], "CustomerNumber"));
        }

        [Fact]
        public void PerDocumentEntryFillsTheSameDocumentFieldsAndNoBatchField()
        {
            // The same arguments build two independent batches, one run whole and one per
            // document; --ignore-error-documents keeps a run going past a document that fails.
            var args = new[] { "--ignore-error-documents", "--subject", "Invoices from Acme", "invoice-1.pdf", "invoice-2.pdf" };
            var whole = BatchProcess.FromArgs(args);
            var perDocument = BatchProcess.FromArgs(args);

            ExtractionHost.Run(profile, whole, new Progress<ProgressMessage>());
            // perDocument: true runs the entry that handles each document on its own.
            ExtractionHost.Run(profile, perDocument, new Progress<ProgressMessage>(), perDocument: true);

            // Flattens every document result to name=value and appends the second document's state
            // note, so both runs must agree on values, their order and that note.
            string Fields(BatchProcess batch) => string.Join("; ", batch.AllExportDocuments.SelectMany(d => d.ExtractionResults.Results.Select(r => r.ExtractionField.Name + "=" + r.Value)).Append(batch.AllExportDocuments[1].DocumentState.Note));
            Assert.Equal(Fields(whole), Fields(perDocument));
            Assert.Contains("Supplier=ACME Corporation", Fields(perDocument));
            // The per-document entry leaves the batch-level results empty.
            Assert.Empty(perDocument.ExtractionResults.Results);
        }
    }
}
