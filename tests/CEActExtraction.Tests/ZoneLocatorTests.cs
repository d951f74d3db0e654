/*
 * Tests zone extraction both through the example host and directly through the recogniser. Run
 * saves drawn forms as PNGs, one document each, and runs the whole profile on that batch;
 * Recognise clears the given fields' results and calls PerformZoneRecog on page 1 of each page's
 * document. Locators and fields are looked up by name in LocatorsCollection, while the profile is
 * read from zones.xml. The tests check per-document values, shifted scans, boxes without text,
 * stored OCR results, validation messages and the OMR fill threshold.
 */
using System.Xml;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActRecognition;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using SkiaSharp;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The zone-form jobs of the example host on the sample project zones.xml, on forms the tests draw.</summary>
    public class ZoneLocatorTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test reads zones.xml again and may remove
        /// fields from its own profile.
        /// </summary>
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("zones.xml");

        /// <summary>
        /// Single throws when no locator or several share the name, so a renamed locator in
        /// zones.xml fails the test at once.
        /// </summary>
        private static ZoneLocator Locator(string name) => (ZoneLocator)LocatorsCollection.ZoneLocators.Single(l => l.Name == name);

        private static IZoneLocatorItem Field(string name) => Locator("MembershipForm").Fields.Single(f => f.Name == name);

        private BatchProcess Run(params SKBitmap[] forms)
        {
            // Each bitmap becomes its own PNG, giving one document per form in argument order.
            var batch = new BatchProcess(forms.Select(TestImage.Png), false);
            // A Progress with no handler, so reports are dropped.
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        /// <summary>
        /// Single requires exactly one result per field name in each document.
        /// </summary>
        private static IExtractionResult Result(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name);

        private static List<List<IAlternative>> Recognise(List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, params SKBitmap[] pages)
        {
            var docs = pages.Select(page => new WorkflowDocument(TestImage.Png(page), "form.png")).ToList();
            // Results collect on the field objects, so clearing them first keeps an earlier call's
            // results out of the per-document indexes.
            fields.Concat(regFields).ToList().ForEach(f => f.Results.Clear());
            // Only page 1 is searched.
            new Recognizer(null, 1, CancellationToken.None).PerformZoneRecog(docs, fields, regFields, null, null, new Region { SearchablePages = "1" }, default);
            // Only the first field's results are returned: one list of alternatives per document,
            // in docs order.
            return fields[0].Results;
        }

        [Fact]
        public void EachFormOfABatchGetsItsOwnZoneValuesAlsoWhenTheScanIsShifted()
        {
            // Going by the expected values, the third argument 0 ticks Member and 1 ticks Guest;
            // the second form also gets the extra 30, 18.
            var batch = Run(TestForm.Draw("Jane Smith", "2024-05-17", 0, "FORM-0001"), TestForm.Draw("John Miller", "2024-06-02", 1, "FORM-0002", 30, 18));

            // Six values per document joined in fixed order, so each document compares as one
            // string; NameAndDate joins Name and Date with "; ".
            var values = batch.AllExportDocuments.Select(d => string.Join(" | ", new[] { "Name", "Date", "Member", "Guest", "Code", "NameAndDate" }.Select(n => Result(d, n).Value)));
            Assert.Equal(new[]
            {
                "Jane Smith | 2024-05-17 | Yes | No | FORM-0001 | Jane Smith; 2024-05-17",
                "John Miller | 2024-06-02 | No | Yes | FORM-0002 | John Miller; 2024-06-02",
            }, values);
        }

        [Fact]
        public void ZoneMarkingOnlyGivesOneTextlessBoxPerFieldAndDocument()
        {
            // Keeps only the fields that belong to the locator instance named MembershipFormBoxes.
            profile.ExtractionFields.RemoveAll(f => f.Locator != Locator("MembershipFormBoxes"));

            // The second form gets nulls and -1, so it carries no text, tick or code, yet still
            // gets its box.
            var batch = Run(TestForm.Draw("Jane Smith", "2024-05-17", 0, "FORM-0001"), TestForm.Draw(null, null, -1, null));

            foreach (var doc in batch.AllExportDocuments)
            {
                var box = Assert.Single(Assert.Single(Result(doc, "NameBox").Alternatives).Line.Words);
                // Fractions of the page compared after rounding to four places; on a
                // 1240-pixel-wide page 0.2419 and 0.6452 are about 300 and 800 pixels.
                Assert.Equal(new[] { 0.2419, 0.2288, 0.6452, 0.103 }, new[] { box.Left, box.Top, box.Width, box.Height }.Select(v => Math.Round(v, 4)));
                Assert.Null(box.Text);
                // Though the first form shows a code, only boxes are marked, so no text comes
                // back.
                Assert.Equal("", Result(doc, "CodeBox").Value);
            }
        }

        [Fact]
        public void DocumentWithAStoredZoneResultTakesItsValueFromItAndTheOthersTheirBoxes()
        {
            profile.ExtractionFields.RemoveAll(f => f.Locator != Locator("MembershipFormBoxes"));
            // Two blank forms; only the first gets a stored result below.
            var batch = new BatchProcess(new[] { TestForm.Draw(null, null, -1, null), TestForm.Draw(null, null, -1, null) }.Select(TestImage.Png), false);
            // Type names the field the stored word belongs to.
            var stored = new OcrLine { Words = { new OcrWord { Text = "Jane Smith", Type = "NameBox" } } };
            // The stored result is keyed by the locator's Id as ProfileId, which ties it to this
            // document and locator.
            batch.AllExportDocuments[0].Media[0].OcrResults.Add(new OcrResult { ProfileId = Locator("MembershipFormBoxes").Id, Pages = { new OcrPage { Lines = { stored } } } });

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            // The first value comes from the stored word; the second document has only an empty
            // box.
            Assert.Equal(new[] { "Jane Smith", "" }, batch.AllExportDocuments.Select(d => Result(d, "NameBox").Value));
            // Without a stored result, the second document still gets one box word.
            Assert.Single(Result(batch.AllExportDocuments[1], "NameBox").Alternatives.Single().Line.Words);
            // The stored result has no CodeBox line, so that field stays empty.
            Assert.Empty(Result(batch.AllExportDocuments[0], "CodeBox").Alternatives);
        }

        [Fact]
        public void ComboOfZoneFieldsTakesTheStoredLineOfEachFieldThatHasOne()
        {
            var boxes = Locator("MembershipFormBoxes");
            // MinConfidence 0 keeps every alternative whatever its confidence.
            var combo = new ComboLocator { MinConfidence = 0 };
            // One combo item per field of the boxes locator.
            combo.ComboItems.AddRange(boxes.Fields.Select(f => new LocatorComboItem(boxes, f)));
            var doc = new BatchProcess(new[] { TestImage.Png(TestForm.Draw(null, null, -1, "FORM-0001")) }, false).AllExportDocuments[0];
            // A result stored under the locator's id, holding a line for CodeBox only.
            doc.Media[0].OcrResults.Add(new OcrResult { ProfileId = boxes.Id, Pages = { new OcrPage { Lines = { new OcrLine { Words = { new OcrWord { Text = "FORM-0001", Type = "CodeBox" } } } } } } });

            var values = combo.Execute(null, new List<WorkflowDocument> { doc }, 1, new Progress<ProgressMessage>(), CancellationToken.None);

            // Only CodeBox has a stored line, so exactly one value comes back, from that line.
            Assert.Equal(new[] { "FORM-0001" }, values.Select(a => a.Value));
        }

        [Fact]
        public void ZoneFieldsWhoseProfileIsMissingAreReported()
        {
            // The unchanged profile has no errors, so any error below comes from the replaced ids.
            Assert.DoesNotContain(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);

            ((ZoneLocatorTextField)Field("Name")).OcrZoneSettingsId = Guid.NewGuid();
            ((ZoneLocatorOmrField)Field("Member")).OmrSettingsId = Guid.NewGuid();
            ((ZoneLocatorBarcodeField)Field("Code")).BarcodeZoneSettingsId = Guid.NewGuid();
            // Fresh GUIDs match no profile setting, so each field now refers to a missing profile.
            Locator("MembershipForm").RegistrationFields[0].OcrZoneSettingsId = Guid.NewGuid();

            var problems = ExtractionHost.Validate(profile);
            // Only the text-field message is weighted as an error; the other three are checked by
            // text alone.
            Assert.Equal("Locator text field 'Name' has no OCR or ICR profile set", Assert.Single(problems, p => p.Weight == ValidateResult.Weights.Error).Message);
            Assert.Contains("Locator field 'Member' has no OMR profile set", problems.Select(p => p.Message));
            Assert.Contains("Locator barcode field 'Code' has no barcode profile set", problems.Select(p => p.Message));
            Assert.Contains("Locator registration field 'FormMark' has no Zonal OCR profile set", problems.Select(p => p.Message));
        }

        [Fact]
        public void TextFieldSavedWithoutProfileSetsIsReportedAsHavingNoProfile()
        {
            var xml = new XmlDocument();
            xml.Load("zones.xml");
            // Selects the RecognitionProfiles of the Field whose Name child is 'Name' and removes
            // it, so the field is saved with no profile sets.
            var profiles = xml.SelectSingleNode("//Field[Name='Name']/RecognitionProfiles");
            profiles.ParentNode.RemoveChild(profiles);
            xml.Save("zones-older.xml");

            // A missing element must give the same error as an unknown profile id.
            var problems = ExtractionHost.Validate(ExtractionHost.LoadProject("zones-older.xml"));

            Assert.Equal("Locator text field 'Name' has no OCR or ICR profile set", Assert.Single(problems, p => p.Weight == ValidateResult.Weights.Error).Message);
        }

        [Fact]
        public void OmrZoneIsTickedFromTheFillThresholdOn()
        {
            using var page = new SKBitmap(100, 100);
            using (var canvas = new SKCanvas(page))
            {
                canvas.Clear(SKColors.White);
                // Black fills rows 70 to 100, so 30 of the 100 x 100 pixels' rows, a 30% fill.
                canvas.DrawRect(new SKRect(0, 70, 100, 100), new SKPaint { Color = SKColors.Black });
            }
            // Thresholds 30 and 31 sit on either side of the 30% fill; each zone covers the whole
            // page.
            var fields = new[] { 30, 31 }.Select(threshold => (IZoneLocatorItem)new ZoneLocatorOmrField { FillTreshold = threshold, Region = new RegionF { Width = 100, Height = 100 } }).ToList();

            Recognise(fields, new List<IZoneLocatorRegField>(), page);

            // "1" for threshold 30 shows a fill equal to the threshold counts as ticked; 31 gives
            // "0".
            Assert.Equal(new[] { "1", "0" }, fields.Select(f => f.Results.Single().Single().Value));
        }

        [Fact]
        public void RegistrationMarkGivesTheOffsetThatShiftsEveryZone()
        {
            var regFields = Locator("MembershipForm").RegistrationFields;
            var guest = new List<IZoneLocatorItem> { Field("Guest") };

            // The same form twice, the second drawn with the extra 30, 18.
            var results = Recognise(guest, regFields, TestForm.Draw(null, null, 1, null), TestForm.Draw(null, null, 1, null, 30, 18));

            Assert.Equal(new[] { "Yes", "Yes" }, results.Select(r => r.Single().Value));
            Assert.Equal(new[] { "FORM", "FORM" }, regFields[0].Results.Select(r => r.Single().Value));
            // Offsets are stored per document: near 0 for the first and within one pixel of 30, 18
            // for the second.
            Assert.InRange(guest[0].OffsetsX[0], -1, 1);
            Assert.InRange(guest[0].OffsetsY[0], -1, 1);
            Assert.InRange(guest[0].OffsetsX[1], 29, 31);
            Assert.InRange(guest[0].OffsetsY[1], 17, 19);
            // Without registration fields no offset is applied, so on the shifted form Guest reads
            // "No".
            Assert.Equal("No", Recognise(guest, new List<IZoneLocatorRegField>(), TestForm.Draw(null, null, 1, null, 30, 18)).Single().Single().Value);
        }

        [Fact]
        public void ZoneResultsStayWithTheirDocumentWhenOneHasNothing()
        {
            // Only Code is extracted, and without registration marks no offset is measured.
            profile.ExtractionFields.RemoveAll(f => f.Name != "Code");
            Locator("MembershipForm").RegistrationFields.Clear();

            var batch = Run(TestForm.Draw(null, null, -1, "FORM-0007"), TestForm.Draw(null, null, -1, null), TestForm.Draw(null, null, -1, "FORM-0009"));

            Assert.Equal(new[] { "FORM-0007", "", "FORM-0009" }, batch.AllExportDocuments.Select(d => Result(d, "Code").Value));
            // Three entries each, the empty document included, so indexes still match documents.
            Assert.Equal(new[] { 3, 3 }, new[] { Field("Code").Results.Count, Field("Code").OffsetsX.Count });
        }
    }
}
