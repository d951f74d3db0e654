/*
 * Runs the sample OCR project through ExtractionHost on PNG, TIFF and PDF files made by the test
 * helpers, then reads each field's alternatives back from the exported documents. Other tests skip
 * the host and drive a single locator, the recognition child program through ProcessInitializer,
 * or the Recognizer directly. Several tests change locators reached through the static
 * LocatorsCollection after profile has been loaded for that test. Found drops alternatives with an
 * empty value, so a field that matched nothing compares equal to an empty array.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActRecognition;
using CEActRecognition.Settings;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;
using ZXing;

namespace CEActExtraction.Tests
{
    /// <summary>The OCR and barcode jobs of the example host on the sample project ocr.xml, on images the tests make.</summary>
    public class OcrAndBarcodeTests
    {
        /// <summary>
        /// Two lines printed on the test page; the OCR fields are expected to pull INV-5001 out of
        /// the first line and leave the amount line alone.
        /// </summary>
        private static readonly string[] InvoiceLines = { "Invoice INV-5001", "Amount due 120.00 USD" };

        /// <summary>
        /// Compared with the ProfileId of stored OCR results and given to a locator's
        /// OcrSettingsId; the tests treat it as the id of the OCR profile that ocr.xml holds.
        /// </summary>
        private static readonly Guid OcrProfileId = new Guid("eeeeeeee-0000-0000-0000-000000000001");

        /// <summary>
        /// xUnit builds a new class instance for every test, so each test loads ocr.xml again and
        /// may edit profile without affecting the others.
        /// </summary>
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("ocr.xml");

        private BatchProcess Run(params string[] files)
        {
            // The second argument is false here, while OfficeDocumentTests passes true when a
            // batch must carry on past unreadable files.
            var batch = new BatchProcess(files, false);
            // The Progress instance has no handler attached, so any progress messages of the run
            // are dropped.
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        /// <summary>
        /// Single throws when the field is missing or appears twice, so a renamed field fails here
        /// rather than giving a wrong value.
        /// </summary>
        private static IExtractionResult Result(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name);

        /// <summary>
        /// Each alternative becomes its value with its zero-based page index, kept in the order the
        /// field listed them.
        /// </summary>
        private static (string, int)[] Found(WorkflowDocument doc, string name) =>
            Result(doc, name).Alternatives.Where(a => !string.IsNullOrEmpty(a.Value)).Select(a => (a.Value, a.PageIndex)).ToArray();

        [Fact]
        public void OcrFieldFindsTheNumberOnAPngOfAPrintedInvoice()
        {
            // One PNG gives one exported document whose only page has index 0.
            var doc = Run(TestImage.Png(TestImage.Page(InvoiceLines))).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-5001", 0) }, Found(doc, "InvoiceNumberOcr"));
        }

        [Fact]
        public void ScannedPdfIsReadByOcrOnItsPagesAndTextOrOcrFallsBackToOcr()
        {
            // Two image-only pages with no text layer; the number sits on the second page, so
            // every hit must carry page index 1.
            var pdf = TestImage.ScannedPdf(TestImage.Page(new[] { "Delivery note" }), TestImage.Page(InvoiceLines));

            var doc = Run(pdf).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-5001", 1) }, Found(doc, "InvoiceNumberOcr"));
            // The text-or-OCR field finds nothing in a text layer, falls back to recognition and
            // reports the same page as the pure OCR field.
            Assert.Equal(new[] { ("INV-5001", 1) }, Found(doc, "InvoiceNumberTextOrOcr"));
            // With no text layer, the text-only field gets no non-empty value at all.
            Assert.Empty(Found(doc, "InvoiceNumberText"));
        }

        [Fact]
        public void PdfWithTextLayerIsReadWithoutOcrWhereTheLocatorSaysSo()
        {
            // With the pure OCR field removed, an OCR result of this profile could only come from
            // the text-or-OCR field, and the last assertion checks that it did not run
            // recognition.
            profile.ExtractionFields.RemoveAll(f => f.Name == "InvoiceNumberOcr");

            // TestPdf.Write gives each page a real text layer, one array of lines per page; the
            // number is on page index 1.
            var doc = Run(TestPdf.Write(new[] { "Cover page" }, new[] { "Invoice INV-6002" })).AllExportDocuments[0];

            Assert.Equal(new[] { ("INV-6002", 1) }, Found(doc, "InvoiceNumberText"));
            Assert.Equal(new[] { ("INV-6002", 1) }, Found(doc, "InvoiceNumberTextOrOcr"));
            // No OCR result of the OCR profile is stored on the medium, so the text layer alone
            // gave both values.
            Assert.DoesNotContain(doc.Media[0].OcrResults, r => r.ProfileId == OcrProfileId);
        }

        [Fact]
        public void OcrLocatorRecognisesAMediumWithoutAResultOfItsProfileAlsoWhenTheFirstHasOne()
        {
            // Built without ExtractionHost.Run, so the documents carry no OCR results yet.
            var docs = new BatchProcess(new[] { TestImage.Png(TestImage.Page(InvoiceLines)) }, false).AllExportDocuments;
            // A result made from a text PDF by PdfReader is tagged with the OCR profile and put on
            // a cover medium ahead of the PNG medium, which has none.
            var cover = new PdfReader().ExtractWords(TestPdf.Write(new[] { "Delivery note" }), true);
            cover.ProfileId = OcrProfileId;
            docs[0].Media.Insert(0, new Medium { FileName = "cover.png", OcrResults = { cover } });
            var locator = LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbersOcr");

            // The expected hit is INV-5001 on page index 0 of the PNG, which shows the cover's
            // existing result did not stop recognition of the medium behind it.
            var found = locator.Execute(null, docs, 1, null, CancellationToken.None);

            Assert.Equal(new[] { ("INV-5001", 0) }, found.Select(a => (a.Value, a.PageIndex)));
        }

        [Fact]
        public void LocatorIgnoringPageRestrictionsPutsTheSharedPageRangesBackAlsoWhenCancelled()
        {
            var locator = (FormatLocator)LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbersText");
            // The locator's region and its OCR profile's region are both limited to page 1, so a
            // pass that ignores page restrictions has to widen them and then set both back.
            var ocrRegion = ((OcrSettings)locator.OcrSettings).Region;
            locator.Region.SearchablePages = ocrRegion.SearchablePages = "1";
            var docs = new BatchProcess(new[] { TestPdf.Write(new[] { "Cover page" }, new[] { "Invoice INV-6002" }) }, false).AllExportDocuments;

            // A token that is already cancelled makes Execute throw; both ranges must still read 1
            // afterwards.
            Assert.Throws<OperationCanceledException>(() => locator.Execute(null, docs, 1, null, new CancellationToken(true), true));
            Assert.Equal(("1", "1"), (locator.Region.SearchablePages, ocrRegion.SearchablePages));

            // A random id matches no OCR profile, so this run reads the text layer; with
            // restrictions ignored it finds INV-6002 on page index 1, outside the range 1.
            locator.OcrSettingsId = Guid.NewGuid();
            Assert.Equal(new[] { ("INV-6002", 1) }, locator.Execute(null, docs, 1, null, CancellationToken.None, true).Select(a => (a.Value, a.PageIndex)));
            Assert.Equal("1", locator.Region.SearchablePages);

            // A locator that takes the profile of a document's OCR result leaves that profile's range as it was.
            var other = (OcrSettings)new FormatLocator().OcrSettings;
            // The range of a separate FormatLocator's OCR profile, recorded before the run so it
            // can be compared after it.
            var otherPages = other.Region.SearchablePages;
            locator.OcrSettingsId = OcrProfileId;
            locator.UseFirstAvailableOcrResult = true;
            // A successful result tagged with that other profile is added to the medium; with
            // UseFirstAvailableOcrResult set the locator may use it instead of its own profile.
            docs[0].Media[0].OcrResults.Add(new OcrResult { ProfileId = other.Id, ResultType = RecogResultTypes.Success });
            locator.Execute(null, docs, 1, null, CancellationToken.None, true);
            // Neither range moves: the other profile keeps its own range and the locator's own OCR
            // region is back at 1.
            Assert.Equal((otherPages, "1"), (other.Region.SearchablePages, ocrRegion.SearchablePages));
        }

        [Fact]
        public void BarcodeFieldFindsMatchingCodesAndGivesTheDefaultOnAPageWithoutCodes()
        {
            // Four codes on one page, each placed by x and y; the field is expected to return only
            // SHIP-4711 and ORDER-8150, in that order, so ORDER-0000 and NOTE-12 must be dropped
            // by the project's settings.
            var codes = TestImage.Png(TestImage.Page(new string[0],
                (BarcodeFormat.CODE_128, "SHIP-4711", 100, 100), (BarcodeFormat.QR_CODE, "ORDER-8150", 100, 500),
                (BarcodeFormat.QR_CODE, "ORDER-0000", 700, 500), (BarcodeFormat.CODE_128, "NOTE-12", 100, 1000)));

            // The second file holds only text, so its document shows what the field gives when a
            // page has no codes.
            var batch = Run(codes, TestImage.Png(TestImage.Page(InvoiceLines)));

            Assert.Equal(new[] { ("SHIP-4711", 0), ("ORDER-8150", 0) }, Found(batch.AllExportDocuments[0], "ShipmentCodes"));
            // A page without codes yields the field's default NONE as its value.
            Assert.Equal("NONE", Result(batch.AllExportDocuments[1], "ShipmentCodes").Value);
        }

        [Fact]
        public void BarcodeBatchFieldTakesTheCodesOfEachDocumentOnce()
        {
            // Only this field is kept and it becomes a batch field; with DistinctValues off, one
            // result holding each code exactly once shows each document was read once rather than
            // duplicates being merged away.
            var field = (ExtractionField)profile.ExtractionFields.Single(f => f.Name == "ShipmentCodes");
            profile.ExtractionFields.RemoveAll(f => f != field);
            field.FieldType = FieldTypes.BatchField;
            field.DistinctValues = false;

            var batch = Run(TestImage.Png(TestImage.Page(new string[0], (BarcodeFormat.CODE_128, "SHIP-1001", 100, 100))),
                TestImage.Png(TestImage.Page(new string[0], (BarcodeFormat.QR_CODE, "SHIP-2002", 100, 100))));

            // Batch field results live on BatchProcess, not on the documents, with one code per
            // document in batch order.
            Assert.Equal(new[] { "SHIP-1001", "SHIP-2002" }, batch.ExtractionResults.Results.Single().Alternatives.Select(a => a.Value));
        }

        [Fact]
        public void BarcodeLocatorIgnoringPageRestrictionsPutsItsPagesBackWhenItStops()
        {
            var locator = (BarcodeLocator)LocatorsCollection.BarcodeLocators.Single();
            var barcodeProfile = (BaseRecognitionSettings)locator.BarcodeSettings;
            // Both the locator's region and its barcode profile's region are set to page 1 before
            // the run.
            locator.Region.SearchablePages = barcodeProfile.Region.SearchablePages = "1";

            // Plain text lines and no documents are passed, and the call is expected to throw a
            // plain Exception; the next assertion checks that both ranges were restored despite
            // the failure.
            Assert.Throws<Exception>(() => locator.Execute(new List<string> { "Subject SHIP-1001" }, null, 1, null, CancellationToken.None, ignorePageRestrictions: true));

            Assert.Equal(new[] { "1", "1" }, new[] { locator.Region.SearchablePages, barcodeProfile.Region.SearchablePages });
        }

        [Fact]
        public void RecognitionChildProgramReturnsTheTextAndTheCodes()
        {
            var text = TestImage.Png(TestImage.Page(InvoiceLines));
            var codes = TestImage.Png(TestImage.Page(new string[0], (BarcodeFormat.CODE_128, "SHIP-4711", 100, 100), (BarcodeFormat.QR_CODE, "ORDER-8150", 100, 500)));

            // The same initializer is used for the OCR read and then for the failing call, while
            // the barcode read uses a fresh one.
            var initializer = new ProcessInitializer();

            // Both lines of the page come back as one space-joined string, one value per page.
            Assert.Equal(new[] { "Invoice INV-5001 Amount due 120.00 USD" }, initializer.GetOcr(text, null, 1, new OcrSettings(), Actions.Ocr));
            // The codes come back in the order they are placed on the page, top to bottom.
            Assert.Equal(new[] { "SHIP-4711", "ORDER-8150" }, new ProcessInitializer().GetBarcode(codes, 1, new BarcodeSettings(), Actions.Barcode));
            // A later call whose child fails gets an error, not the earlier values.
            Assert.Throws<Exception>(() => initializer.GetOcr(Path.Combine(Path.GetTempPath(), "missing.png"), null, 1, new OcrSettings(), Actions.Ocr));
        }

        [Fact]
        public void RecognitionChildProgramGivesOneValuePerPage()
        {
            // A two-page TIFF; the child program returns one value per page, in page order.
            var tiff = TestImage.Tiff(TestImage.Page(new[] { "First page" }), TestImage.Page(new[] { "Second page" }));

            Assert.Equal(new[] { "First page", "Second page" }, new ProcessInitializer().GetOcr(tiff, null, 1, new OcrSettings(), Actions.Ocr));
        }

        [Fact]
        public void BoxesAreFractionsOfTheWholePageAlsoWhenOnlyAZoneIsRead()
        {
            var png = TestImage.Png(TestImage.Page(InvoiceLines));
            // The Recognizer is called directly, with a token that is never cancelled.
            var recognizer = new Recognizer(null, 1, CancellationToken.None);

            var whole = recognizer.PerformOcr(png, new OcrSettings(), null, null, null, false)[0].Pages.Single();
            // The zone from LocY 12 with Height 88 is expected to hold only the amount line,
            // leaving the invoice line outside it.
            var zone = recognizer.PerformOcr(png, new OcrSettings(), new Region { LocY = 12, Height = 88 }, null, null, false)[0].Pages.Single();

            var number = whole.Words.Single(w => w.Text == "INV-5001");
            // Boxes are fractions of the page: the number's left edge lies between 0.17 and 0.25
            // of the width and its top between 0.06 and 0.09 of the height.
            Assert.InRange(number.Left, 0.17, 0.25);
            Assert.InRange(number.Top, 0.06, 0.09);
            Assert.Equal("Amount due 120.00 USD", Assert.Single(zone.Lines).Text);
            var amount = whole.Words.Single(w => w.Text == "Amount");
            var amountInZone = zone.Words.Single(w => w.Text == "Amount");
            // The amount word has the same Left and Top, to three decimals, in both reads, so zone
            // coordinates are mapped back to the whole page rather than measured within the zone.
            Assert.Equal(amount.Left, amountInZone.Left, 3);
            Assert.Equal(amount.Top, amountInZone.Top, 3);
        }

        [Fact]
        public void TiffPagesKeepTheirIndexesWhenTheProfileSelectsSomeOfThem()
        {
            var tiff = TestImage.Tiff(
                TestImage.Page(new string[0], (BarcodeFormat.QR_CODE, "PAGE-1", 100, 100)),
                TestImage.Page(new[] { "No code here" }),
                TestImage.Page(new string[0], (BarcodeFormat.QR_CODE, "PAGE-3", 100, 100)));
            // 2-N selects the second page to the last, so PAGE-1 on the first page must not be
            // read.
            var settings = new BarcodeSettings { Region = new Region { SearchablePages = "2-N" } };

            var result = new Recognizer(null, 1, CancellationToken.None).PerformBarcode(tiff, settings, null, null, null).Single();

            // The single result is tagged with the settings' own Id.
            Assert.Equal(settings.Id, result.ProfileId);
            // Pages keep their zero-based positions in the file, 1 and 2 rather than 0 and 1, and
            // PAGE-3 stays on index 2.
            Assert.Equal(new[] { 1, 2 }, result.Pages.Select(p => p.PageIndex));
            Assert.Equal(("PAGE-3", 2), result.Lines.Select(l => (l.Text, l.PageIndex)).Single());
        }

        [Fact]
        public void LocatorNamingAProfileTheFileDoesNotHoldIsReported()
        {
            // The unchanged project must validate without errors, so the errors checked below come
            // only from the two ids changed next.
            Assert.DoesNotContain(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);

            ((FormatLocator)LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbersOcr")).OcrSettingsId = Guid.NewGuid();
            ((BarcodeLocator)LocatorsCollection.BarcodeLocators.Single()).BarcodeSettingsId = Guid.NewGuid();

            // Random ids point at no profile the file holds, so Validate must report both
            // locators.
            var messages = ExtractionHost.Validate(profile).Select(p => p.Message).ToList();
            Assert.Contains("Ocr was enabled but no profile selected", messages);
            Assert.Contains("No barcode recognition profile selected", messages);
        }
    }
}
