/*
 * Runs the NLP, person and address locators of nlp.xml through ExtractionHost, or calls a
 * locator's Execute directly on a document list, and checks the values, page indexes and
 * confidences of the alternatives they give. Run trims the profile to the named fields first, so
 * only their locators execute. The tests reach and edit locators through the static
 * LocatorsCollection after the profile loads in the field initializer. Found and Scored skip empty
 * alternatives.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>
    /// The NLP and person jobs of the example host on the sample project nlp.xml and its letter (spaCy in
    /// Python with the model folder nlp-model), then the rules they rest on.
    /// </summary>
    public class NlpAndPersonTests
    {
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("nlp.xml");

        /// <summary>
        /// Single throws unless exactly one person locator has the name.
        /// </summary>
        private PersonLocator PersonLocator(string name) => LocatorsCollection.PersonLocators.Cast<PersonLocator>().Single(l => l.Name == name);

        /// <summary>Runs the fields named (their locators only) on the files.</summary>
        private BatchProcess Run(string[] fields, params string[] files)
        {
            // Removes every other field from this instance's profile, so Run is meant to be called
            // once per test.
            profile.ExtractionFields.RemoveAll(f => !fields.Contains(f.Name));
            var batch = new BatchProcess(files, false);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        private static IExtractionResult Result(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name);

        /// <summary>
        /// Empty alternatives are dropped, so a field with no entities gives an empty array.
        /// </summary>
        private static (string, int)[] Found(WorkflowDocument doc, string name) => Result(doc, name).Alternatives.Where(a => !string.IsNullOrEmpty(a.Value)).Select(a => (a.Value, a.PageIndex)).ToArray();

        private static (string, double)[] Scored(WorkflowDocument doc, string name) => Result(doc, name).Alternatives.Where(a => !string.IsNullOrEmpty(a.Value)).Select(a => (a.Value, a.Confidence)).ToArray();

        [Fact]
        public void NlpFieldsGetTheEntitiesOfTheirLabelFromTheLettersTextLayer()
        {
            var doc = Run(new[] { "Person", "Organisation", "Date" }, "letter.pdf").AllExportDocuments[0];

            // Entities keep punctuation joined to their last word, such as a trailing comma, and
            // all lie on page 0.
            Assert.Equal(new[] { ("Jan de Vries", 0), ("Maria Jansen,", 0), ("Anna Paulowna", 0) }, Found(doc, "Person"));
            Assert.Equal(new[] { ("Acme B.V.,", 0), ("Acme B.V.", 0), ("Globex Ltd", 0) }, Found(doc, "Organisation"));
            Assert.Equal(new[] { ("3 March 2026", 0), ("9 March 2026.", 0), ("13 March 2026", 0) }, Found(doc, "Date"));
            // Reading the text layer leaves every stored OCR result with the empty profile id.
            Assert.All(doc.Media[0].OcrResults, r => Assert.Equal(Guid.Empty, r.ProfileId));
        }

        [Fact]
        public void PersonLocatorGivesTheFirstPersonOfTheLetter()
        {
            var doc = Run(new[] { "Sender" }, "letter.pdf").AllExportDocuments[0];

            Assert.Equal("Jan de Vries", Result(doc, "Sender").Value);
        }

        [Fact]
        public void PersonLocatorTakesTheWholeNameAfterAShortHeaderLine()
        {
            // The first line is a short header; the name is taken whole from the next line.
            var doc = Run(new[] { "Sender" }, TestPdf.Write(new[] { "Dossier", "Piet Bakker wrote to us about the delivery of the goods, which will be sent to the warehouse next week." })).AllExportDocuments[0];

            Assert.Equal("Piet Bakker", Result(doc, "Sender").Value);
        }

        [Fact]
        public void PersonLocatorReadsAStoredBlockThatStartsWithALoneComma()
        {
            var locator = PersonLocator("Persons");
            var doc = new BatchProcess(new[] { "letter.pdf" }, false).AllExportDocuments[0];
            // The leading space makes the first word empty and the second a lone comma; the
            // locator must still find the name after them.
            var words = " , we spoke with Piet Bakker about the delivery of the goods, which will be sent to the warehouse next week.".Split(' ');
            var page = new OcrPage { Blocks = { new OcrBlock { Words = words.Select(w => new OcrWord { Text = w }).ToList() } } };
            // Stored under the locator's own profile id, so Execute reads this block instead of
            // the PDF's text.
            doc.Media[0].OcrResults.Add(new OcrResult { ProfileId = locator.OcrSettingsId, Pages = { page } });

            Assert.Equal(new[] { "Piet Bakker" }, locator.Execute(null, new List<WorkflowDocument> { doc }, 1, new Progress<ProgressMessage>(), CancellationToken.None).Select(a => a.Value));
        }

        [Fact]
        public void EnhancedPersonLocatorDropsExcludedNamesAddsMailCuesAndLowersListedWords()
        {
            // The merged hit on the header line is expected at 250/3, about 83.33, and the word on
            // the low-confidence list at 40.
            var doc = Run(new[] { "Contact" }, "letter.pdf").AllExportDocuments[0];

            // "Jan de Vries" is excluded; the To: header and the e-mail address add Maria Jansen's forms,
            // merged with the model's hit on their line; "Paulowna" is on the low-confidence list.
            Assert.Equal(new[] { ("To: Jansen, Maria", 100.0), ("Maria Jansen,", 250 / 3.0), ("m.jansen", 100.0), ("Anna Paulowna", 40.0) }, Scored(doc, "Contact"));
        }

        [Fact]
        public void EnhancedPersonLocatorTakesANameBeforeAClosingBracket()
        {
            // The name sits inside brackets; the value keeps the closing bracket and has
            // confidence 0.
            var doc = Run(new[] { "Contact" }, TestPdf.Write(new[] { "As agreed on the phone, the goods will be sent to the warehouse next week;", "please call us first (ask for Maria Jansen) when they arrive." })).AllExportDocuments[0];

            Assert.Equal(new[] { ("Maria Jansen)", 0.0) }, Scored(doc, "Contact"));
        }

        [Fact]
        public void PageRangesWidenedToAllPagesComeBackWhenTheRunIsCancelled()
        {
            var nlp = LocatorsCollection.NlpLocators.Cast<NlpLocator>().Single();
            var ocr = (CEActRecognition.Settings.OcrSettings)nlp.OcrSettings;
            var docs = new BatchProcess(new[] { "letter.pdf" }, false).AllExportDocuments;
            // The NLP locator, a person locator and a new address locator sharing the NLP OCR
            // profile each run with a token that is already cancelled.
            foreach (var locator in new FormatLocator[] { nlp, PersonLocator("Persons"), new AddressLocator { OcrSettingsId = nlp.OcrSettingsId } })
            {
                // Both ranges are set to page 1, so any widening left behind after the throw would
                // show.
                locator.Region.SearchablePages = ocr.Region.SearchablePages = "1";
                Assert.Throws<OperationCanceledException>(() => locator.Execute(null, docs, 1, new Progress<ProgressMessage>(), new CancellationToken(true), true));
                // Both ranges are back to "1" even though Execute threw.
                Assert.Equal(("1", "1"), (locator.Region.SearchablePages, ocr.Region.SearchablePages));
            }
        }

        [Fact]
        public void NlpLocatorOnTheTextLayerNeedsNoOcrProfile()
        {
            var nlp = LocatorsCollection.NlpLocators.Cast<NlpLocator>().Single();
            (nlp.LocatorOcrType, nlp.OcrSettingsId) = (LocatorOcrTypes.OcrExisting, Guid.NewGuid());

            // OcrExisting with a new profile id that has no stored result; the PDF's text layer
            // still gives the person.
            Assert.Equal(new[] { ("Piet Bakker", 0) }, Found(Run(new[] { "Person" }, TestPdf.Write(new[] { "Piet Bakker of Initech Inc called." })).AllExportDocuments[0], "Person"));
        }

        [Fact]
        public void MissingModelFolderIsReportedByThePersonLocatorsValidation()
        {
            PersonLocator("Persons").ModelFolder = "no-such-model";

            // ToString renders the weight, object name and message in the form shown.
            Assert.Equal(new[] { "Error: Persons: Model path not set or cannot be found" }, ExtractionHost.Validate(profile).Select(r => r.ToString()));
        }

        [Fact]
        public void EachPdfWithATextLayerGetsItsOwnEntities()
        {
            var first = TestPdf.Write(new[] { "Piet Bakker of Initech Inc called." });
            // The second PDF has its name and date on page 1, after a page with neither.
            var second = TestPdf.Write(new[] { "Nothing to report." }, new[] { "Sophie ter Horst signed on 2 May 2026." });

            var batch = Run(new[] { "Person", "Date" }, first, second);

            Assert.Equal(new[] { ("Piet Bakker", 0) }, Found(batch.AllExportDocuments[0], "Person"));
            Assert.Empty(Found(batch.AllExportDocuments[0], "Date"));
            Assert.Equal(new[] { ("Sophie ter Horst", 1) }, Found(batch.AllExportDocuments[1], "Person"));
            // The date keeps its trailing full stop.
            Assert.Equal(new[] { ("2 May 2026.", 1) }, Found(batch.AllExportDocuments[1], "Date"));
        }

        [Fact]
        public void NlpEntityOverALineBreakGivesOneAlternativePerLine()
        {
            // The name runs over a line break, giving one alternative per line, both on page 0.
            var doc = Run(new[] { "Person" }, TestPdf.Write(new[] { "Please ask Maria", "Jansen for details." })).AllExportDocuments[0];

            Assert.Equal(new[] { ("Maria", 0), ("Jansen", 0) }, Found(doc, "Person"));
        }

        [Fact]
        public void EnhancedPersonLocatorMarksANamePrecededByInitials()
        {
            var model = Directory.CreateTempSubdirectory().FullName;
            // A pattern file in a new model folder marks the surname as PERSON, one JSON object
            // per line.
            File.WriteAllText(Path.Combine(model, "patterns.jsonl"), "{\"label\": \"PERSON\", \"pattern\": \"Jansen\"}\n");
            PersonLocator("PersonsEnhanced").ModelFolder = model;

            var batch = Run(new[] { "Contact" }, TestPdf.Write(new[] { "The contract was signed for the buyer by J.P. Jansen", "and the goods will be sent to the warehouse next week." }));

            // Preceded by initials, the name gets confidence 40.
            Assert.Equal(new[] { ("Jansen", 40.0) }, Scored(batch.AllExportDocuments[0], "Contact"));
            // The address locator, a copy of the person locator, marks him the same way.
            var address = new AddressLocator { ModelFolder = model, IsEnhanceModelResult = true, LocatorOcrType = LocatorOcrTypes.OcrAll, OcrSettingsId = PersonLocator("PersonsEnhanced").OcrSettingsId };
            // Called directly, with docProcess set to the batch the Contact run has already read.
            Assert.Equal(new[] { ("Jansen", 40.0) }, address.Execute(null, batch.AllExportDocuments, 1, new Progress<ProgressMessage>(), CancellationToken.None, docProcess: batch).Select(a => (a.Value, a.Confidence)));
        }
    }
}
