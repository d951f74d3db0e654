/*
 * Runs the sample projects table.xml, mailheader.xml and functionfile.xml through ExtractionHost
 * and checks the alternatives each field gets, mostly as value and page index pairs. The table,
 * combo, script and function-file locators live in the static LocatorsCollection lists, which the
 * tests change after LoadProject and before running, so the order is load, edit, then run. Some
 * tests call a locator's Execute directly on a document list and inspect its Results and its
 * Region afterwards. LineItems is a two-page PDF shared by the table and combo tests.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The table, mail-header, function-file and combo locator jobs of the example host, and the rules they rest on.</summary>
    public class MultiFieldLocatorTests
    {
        /// <summary>
        /// Page 0 holds the header and two rows; page 1 holds a third row, the Total end marker and
        /// lines after it, which the table must leave out.
        /// </summary>
        private static readonly string LineItems = TestPdf.Write(
            new[] { "Invoice INV-3001", "Qty Description Amount", "2 Paper A4 box 12.50", "1 Stapler 8.00" },
            new[] { "4 Toner cartridge 45.00", "Total 65.50", "Returned goods", "3 Folder 6.00" });

        /// <summary>
        /// Builds a batch from the paths, runs the profile and returns only the first document, so
        /// a call with several files checks just that one.
        /// </summary>
        private static WorkflowDocument Run(ExtractionSettings profile, params string[] pdfs)
        {
            var batch = new BatchProcess(pdfs, false);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch.AllExportDocuments[0];
        }

        /// <summary>
        /// Single requires exactly one result for the field; its alternatives hold one entry per
        /// value found, each with its page index.
        /// </summary>
        private static IEnumerable<(string, int)> Values(WorkflowDocument doc, string field) =>
            doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == field).Alternatives.Select(a => (a.Value, a.PageIndex));

        private static string[] Texts(WorkflowDocument doc, string field) => Values(doc, field).Select(v => v.Item1).ToArray();

        [Fact]
        public void TableRowsComeBackInOrderWithTheirPageUpToTheEndMarker()
        {
            var doc = Run(ExtractionHost.LoadProject("table.xml"), LineItems);

            // Rows keep their order across the page break: two rows on page 0 and the toner row on
            // page 1. The "3 Folder 6.00" line after Total adds nothing.
            Assert.Equal(new[] { ("2", 0), ("1", 0), ("4", 1) }, Values(doc, "Quantity"));
            Assert.Equal(new[] { "Paper A4 box", "Stapler", "Toner cartridge" }, Texts(doc, "Description"));
            Assert.Equal(new[] { ("12.50", 0), ("8.00", 0), ("45.00", 1) }, Values(doc, "Amount"));
        }

        [Fact]
        public void BatchTableFieldExtractedAgainHoldsOnlyTheNewRows()
        {
            var profile = ExtractionHost.LoadProject("table.xml");
            // Making Quantity a batch field moves its result from the document to the batch.
            profile.ExtractionFields.Cast<ExtractionField>().Single(f => f.Name == "Quantity").FieldType = FieldTypes.BatchField;
            var batch = new BatchProcess(new[] { LineItems }, false);

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            // The second run reads the same batch again; the result still holds three values, not
            // six, so rows from the first run are not kept.
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            Assert.Equal(new[] { "2", "1", "4" }, batch.ExtractionResults.Results.Single(r => r.ExtractionField.Name == "Quantity").Alternatives.Select(a => a.Value));
        }

        [Fact]
        public void TableWithoutEndMarkerBelowItsStartHasNoRows()
        {
            var profile = ExtractionHost.LoadProject("table.xml");

            // Total comes above the header, so no end marker follows the start and the column
            // gives a single empty alternative.
            var doc = Run(profile, TestPdf.Write(new[] { "Total 20.50", "Qty Description Amount", "2 Paper A4 box 12.50" }));

            Assert.Equal(new[] { "" }, Texts(doc, "Quantity"));
        }

        [Fact]
        public void TableRowWithoutAValueTakesNoneFromTheNextRowOrTheTotal()
        {
            // "1 Stapler" and "1 Delivery" have no amount; their Amount stays empty instead of
            // taking 4.20 from the next row or 16.70 from the Total line.
            var doc = Run(ExtractionHost.LoadProject("table.xml"),
                TestPdf.Write(new[] { "Qty Description Amount", "2 Paper A4 box 12.50", "1 Stapler", "10 Pencil HB 4.20", "1 Delivery", "Total 16.70" }));

            Assert.Equal(new[] { "2", "1", "10", "1" }, Texts(doc, "Quantity"));
            Assert.Equal(new[] { "12.50", "", "4.20", "" }, Texts(doc, "Amount"));
        }

        [Fact]
        public void TableColumnAskingForMoreAlternativesThanARowHasGetsEmptyValues()
        {
            var profile = ExtractionHost.LoadProject("table.xml");
            // Single assumes table.xml defines exactly one table locator with one Amount column.
            var amount = ((TableLocator)LocatorsCollection.TableLocators.Single()).TableLocatorFields.Single(f => f.Name == "Amount");
            amount.MaxAlternatives = 0;
            // AlternativeIndex 2 asks for the third alternative of each row, together with
            // MaxAlternatives 0; each of the three rows then gives an empty value.
            amount.AlternativeIndex = 2;

            Assert.Equal(new[] { "", "", "" }, Texts(Run(profile, LineItems), "Amount"));
        }

        [Fact]
        public void TableBatchFieldReadsTheDocumentsAfterOneWithoutATable()
        {
            var profile = ExtractionHost.LoadProject("table.xml");
            var field = (ExtractionField)profile.ExtractionFields.Single(f => f.Name == "Quantity");
            // Keeps only Quantity, so no other field runs.
            profile.ExtractionFields.RemoveAll(f => f != field);
            field.FieldType = FieldTypes.BatchField;
            // The first document has no table; the batch field must still collect the three rows
            // of the second.
            var batch = new BatchProcess(new[] { TestPdf.Write(new[] { "Invoice INV-3002" }), LineItems }, false);

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            Assert.Equal(new[] { "2", "1", "4" }, batch.ExtractionResults.Results.Single().Alternatives.Select(a => a.Value));
        }

        [Fact]
        public void ColumnLocatorOfAnotherKindGivesItsOwnMessage()
        {
            var profile = ExtractionHost.LoadProject("table.xml");
            // A script locator set as a table column; the run must throw the script locator's own
            // message.
            var script = new ScriptLocator { Id = Guid.NewGuid(), Name = "AmountScript" };
            // Kept to check with Assert.Same that the failed run leaves the same Region object on
            // the locator.
            var region = script.Region;
            LocatorsCollection.ScriptLocators.Add(script);
            ((TableLocator)LocatorsCollection.TableLocators.Single()).TableLocatorFields.Single(f => f.Name == "Amount").Locator = script;

            var ex = Assert.Throws<Exception>(() => Run(profile, LineItems));

            Assert.Equal("Scripting assembly was not loaded", ex.Message);
            Assert.Same(region, script.Region);
        }

        [Fact]
        public void MailHeadersGiveTheNamePartsAndAddressOfSenderAndRecipientInEnglishAndDutch()
        {
            // One text with an English header followed by a Dutch one. The Dutch sender is written
            // surname first with a comma, so it splits into NamePart1 "Smith," and NamePart2
            // "Anna".
            var doc = Run(ExtractionHost.LoadProject("mailheader.xml"), TestPdf.Write(new[]
            {
                "From: Jan de Vries <jan.devries@example.nl>", "Sent: Tuesday, 4 March 2025 10:02", "To: Anna Smith <anna.smith@example.com>", "Subject: RE: Order 4711",
                "Anna, the order is confirmed.", "Kind regards, Jan",
                "Van: Smith, Anna <anna.smith@example.com>", "Verzonden: maandag 3 maart 2025 16:45", "Aan: Piet Jansen <p.jansen@example.nl>", "Onderwerp: Order 4711",
            }));

            // Four addresses, sender and recipient of each header, in text order.
            Assert.Equal(new[] { "jan.devries@example.nl", "anna.smith@example.com", "anna.smith@example.com", "p.jansen@example.nl" }, Texts(doc, "MailAddress"));
            Assert.Equal(new[] { "Jan de Vries", "Anna Smith", "Smith,", "Piet Jansen" }, Texts(doc, "NamePart1"));
            // Only the comma-written name has a second part.
            Assert.Equal(new[] { "Anna" }, Texts(doc, "NamePart2"));
        }

        [Fact]
        public void MailHeaderDropsTheLineWithASentCueOrATime()
        {
            // Three one-page headers. Page 0's Dutch sent line and page 2's English date with a
            // time give no name. Page 1's "Datum:" line has neither a sent cue nor a time, so its
            // text comes back as a name part.
            var doc = Run(ExtractionHost.LoadProject("mailheader.xml"), TestPdf.Write(
                new[] { "Van: Jan de Vries", "Verzonden: maandag 3 maart", "Aan: Anna Smith", "Onderwerp: Order" },
                new[] { "From: Jan de Vries", "Datum: dinsdag 4 maart", "To: Anna Smith", "Subject: Order" },
                new[] { "From: Jan de Vries", "Date: 4 March 2025 10:02", "To: Anna Smith", "Subject: Order" }));

            Assert.Equal(new[] { "Jan de Vries", "Anna Smith", "Jan de Vries", "dinsdag 4 maart", "Anna Smith", "Jan de Vries", "Anna Smith" }, Texts(doc, "NamePart1"));
        }

        [Fact]
        public void DocumentGetsTypeAndSubtypeOfTheMatchingRuleFile()
        {
            // functionfile.xml sets up a function-file locator whose rule files give DocumentType
            // and SubType.
            var profile = ExtractionHost.LoadProject("functionfile.xml");

            // The credit note also mentions an invoice and an order, yet it gets type invoice with
            // subtype credit; a plain invoice gets an empty subtype.
            var credit = Run(profile, TestPdf.Write(new[] { "Credit note CN-12", "for invoice INV-1001 of order ORD-77" }));
            var invoice = Run(profile, TestPdf.Write(new[] { "Invoice INV-2001" }));
            var order = Run(profile, TestPdf.Write(new[] { "Purchase order ORD-78" }));

            Assert.Equal(new[] { "invoice", "credit" }, new[] { Texts(credit, "DocumentType")[0], Texts(credit, "SubType")[0] });
            Assert.Equal(new[] { "invoice", "" }, new[] { Texts(invoice, "DocumentType")[0], Texts(invoice, "SubType")[0] });
            Assert.Equal("order", Texts(order, "DocumentType")[0]);
        }

        [Fact]
        public void AllMatchingRuleFilesCountInNameOrderWhenMultipleMatchesAreAllowed()
        {
            var profile = ExtractionHost.LoadProject("functionfile.xml");
            // Points the locator at a new folder of seven rule files, each holding one '>' line
            // with its type in lower case.
            var locator = (FunctionFileLocator)LocatorsCollection.FunctionFileLocators.Single();
            locator.RootFolder = Directory.CreateTempSubdirectory().FullName;
            foreach (var type in new[] { "Memo", "delivery", "Invoice", "statement", "Order", "contract", "Receipt" })
                File.WriteAllText(Path.Combine(locator.RootFolder, type + ".txt"), ">" + type.ToLower() + "\n");
            // The text names all seven types, so every rule file matches.
            var pdf = TestPdf.Write(new[] { "Order, delivery, invoice and receipt", "Statement, memo and contract" });

            // With a single match allowed, only "contract" comes back, the first of the file names
            // in order ignoring case.
            Assert.Equal(new[] { "contract" }, Texts(Run(profile, pdf), "DocumentType"));

            locator.IsAllowMultipleMatches = true;
            // All seven come back in case-ignoring name order; the types keep the case of the file
            // names ("Invoice", "Memo"), not the lower-case text written inside them.
            Assert.Equal(new[] { "contract", "delivery", "Invoice", "Memo", "Order", "Receipt", "statement" }, Texts(Run(profile, pdf), "DocumentType"));
        }

        [Fact]
        public void RuleFileLocationsOfEachDocumentComeFromThatDocumentAndItsPageRangeStaysAlsoWithoutItsProfile()
        {
            ExtractionHost.LoadProject("functionfile.xml");
            var locator = (FunctionFileLocator)LocatorsCollection.FunctionFileLocators.Single();
            // Asks for the matched words; SearchablePages "2" names a page the one-page documents
            // lack, and a fresh OcrSettingsId matches no stored OCR result.
            locator.IsExtractLocations = true;
            locator.Region.SearchablePages = "2";
            locator.OcrSettingsId = Guid.NewGuid();
            var docs = new BatchProcess(new[] { TestPdf.Write(new[] { "Credit note CN-12" }), TestPdf.Write(new[] { "Purchase order ORD-78" }) }, false).AllExportDocuments;

            // Results then hold one entry per document, with matched words taken from that
            // document's own text.
            locator.Execute(null, docs, 1, new Progress<ProgressMessage>(), CancellationToken.None, true);

            Assert.Equal(new[] { "Credit note", "order" }, locator.Results.Select(r => string.Join(" ", r.MatchedWords.Select(a => a.Value))));
            // The page range set above must be unchanged after the run.
            Assert.Equal("2", locator.Region.SearchablePages);
        }

        [Fact]
        public void RuleFileLocatorReadsAMediumWithoutAResultOfItsProfileAlsoWhenTheFirstHasOne()
        {
            ExtractionHost.LoadProject("functionfile.xml");
            var locator = (FunctionFileLocator)LocatorsCollection.FunctionFileLocators.Single();
            // With Ocr as the type, the cover medium already has a result under the locator's
            // profile and the image medium has none.
            locator.LocatorOcrType = LocatorOcrTypes.Ocr;
            var docs = new BatchProcess(new[] { TestImage.Png(TestImage.Page(new[] { "Purchase order ORD-78" })) }, false).AllExportDocuments;
            // The cover's text layer is stored as an OCR result tagged with the locator's profile
            // and inserted before the image medium.
            var cover = new PdfReader().ExtractWords(TestPdf.Write(new[] { "Credit note CN-12" }), true);
            cover.ProfileId = locator.OcrSettingsId;
            docs[0].Media.Insert(0, new Medium { FileName = "cover.png", OcrResults = { cover } });

            locator.Execute(null, docs, 1, new Progress<ProgressMessage>(), CancellationToken.None);

            // Both media count: the stored cover result gives invoice, and the image without a
            // result of that profile is still read and gives order.
            Assert.Equal(new[] { "invoice", "order" }, locator.Results.Select(r => r.Type));
        }

        /// <summary>
        /// The text "invoice credit note" holds invoice and credit but not order. "invoice || order
        /// &amp;&amp; missing" is read as (invoice || order) &amp;&amp; missing, so it fails even
        /// though invoice is present.
        /// </summary>
        [Theory]
        [InlineData("invoice && order", false)]
        [InlineData("order || invoice", true)]
        [InlineData("invoice && !(order)", true)]
        [InlineData("order || !(invoice)", false)]
        [InlineData("!(order)", true)]
        [InlineData("!(order) && credit", true)]
        [InlineData("invoice || order && missing", false)]
        [InlineData("invoice && (order || credit)", true)]
        public void RuleOperatorsShareOnePrecedenceAndGroupFromTheRight(string condition, bool matches)
        {
            // The Condition is built around a new, unconfigured locator; only its Pattern is set.
            var rule = new FunctionFileLocator.Condition(new FunctionFileLocator()) { Pattern = condition };

            Assert.Equal(matches, rule.IsMatch("invoice credit note"));
        }

        [Fact]
        public void ComboGivesTheValuesOfEachItemInItemOrder()
        {
            // The combo gives its items' values in item order: the Total value 65.50 from page 1
            // first, then the three table amounts.
            var doc = Run(ExtractionHost.LoadProject("table.xml"), LineItems);

            Assert.Equal(new[] { ("65.50", 1), ("12.50", 0), ("8.00", 0), ("45.00", 1) }, Values(doc, "Amounts"));
        }

        [Fact]
        public void ComboItemWhoseLocatorReturnsNoListAddsNothing()
        {
            var profile = ExtractionHost.LoadProject("table.xml");
            // The classifier leaves its results on the locator and the media, and returns null.
            var classifier = new OnnxClassifierLocator { Id = Guid.NewGuid(), Name = "Classifier", ModelFolder = Path.GetFullPath("classifier") };
            LocatorsCollection.OnnxClassifierLocators.Add(classifier);
            ((ComboLocator)LocatorsCollection.ComboLocators.Single()).ComboItems.Insert(1, new LocatorComboItem(classifier, null));

            var doc = Run(profile, LineItems);

            // The classifier item inserted second adds nothing, so the list is the same as without
            // it.
            Assert.Equal(new[] { "65.50", "12.50", "8.00", "45.00" }, Texts(doc, "Amounts"));
        }

        [Fact]
        public void ComboItemWhoseLocatorWasDeletedIsReportedByValidation()
        {
            var profile = ExtractionHost.LoadProject("table.xml");
            // Removes the Total format locator that the combo's item refers to.
            LocatorsCollection.FormatLocators.RemoveAll(l => l.Name == "Total");

            // Exactly one error-weight problem is expected, and it belongs to the combo field
            // Amounts.
            var problem = Assert.Single(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);
            Assert.Equal("Amounts", problem.ObjectName);
            Assert.Equal("ComboLocator item has no valid locator set", problem.Message);
        }
    }
}
