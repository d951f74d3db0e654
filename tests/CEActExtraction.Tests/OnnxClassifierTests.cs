/*
 * Runs the sample classifier project on PDFs next to the tests and checks labels, confidences and
 * the unknown label, then drives BertModelSnapshot and the contract inspector directly on fresh
 * copies of the model folder classifier/active. ModelRoot makes each copy in its own temp folder,
 * so tests that rewrite contract.json or vocab.txt, or point ModelFolder at a copy, leave the
 * sample model alone. Locator is read again from LocatorsCollection on every use, after that
 * test's project load. The expected confidences, such as 0.9866 and 0.995, are the ones this
 * sample model gives for these files.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEClassifierModel;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The ONNX classifier on the sample project classifier.xml and its model classifier/active, then the runtime's rules.</summary>
    public class OnnxClassifierTests
    {
        /// <summary>
        /// Paths are made absolute from the working folder, where the sample files are expected to
        /// sit.
        /// </summary>
        private static readonly string Invoice = Path.GetFullPath("invoice-1.pdf");
        private static readonly string Letter = Path.GetFullPath(Path.Combine("classifier", "letter-1.pdf"));
        private static readonly string Recipe = Path.GetFullPath(Path.Combine("selectionlist", "recept-appeltaart.pdf"));

        /// <summary>
        /// A property, not a field, so each use reads the locator of the most recent project load.
        /// </summary>
        private static OnnxClassifierLocator Locator => LocatorsCollection.OnnxClassifierLocators.Cast<OnnxClassifierLocator>().Single();

        /// <summary>
        /// Single throws when the field is missing or appears more than once.
        /// </summary>
        private static string Value(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name).Value;

        /// <summary>
        /// The project is loaded inside Run, so every call starts again from classifier.xml.
        /// </summary>
        private static BatchProcess Run(params string[] files)
        {
            var profile = ExtractionHost.LoadProject("classifier.xml");
            var batch = new BatchProcess(files, false);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        /// <summary>A copy of the sample model under a new root, its contract replaced when one is given.</summary>
        private static string ModelRoot(string contract = null)
        {
            // A new Guid in the name keeps each copy apart from every other test's copy.
            var root = Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(root, "active"));
            foreach (var file in Directory.GetFiles(Path.Combine("classifier", "active")))
                File.Copy(file, Path.Combine(root, "active", Path.GetFileName(file)));
            // null keeps the sample contract, while any other text replaces contract.json whole.
            if (contract != null)
                File.WriteAllText(Path.Combine(root, "active", "contract.json"), contract);
            return root;
        }

        private static IReadOnlyList<ClassificationResultOnnx> Predict(string root, string text)
        {
            // The snapshot is disposed when Predict returns; PredictBatch gives one list of
            // results per text, and here there is one text.
            using var model = new BertModelSnapshot(root, "active");
            return model.PredictBatch([text], null, 0).Single();
        }

        [Fact]
        public void InvoiceAndLetterGetTheirLabelsWithConfidencesInFieldsAndMedia()
        {
            var docs = Run(Invoice, Letter).AllExportDocuments;

            // The Confidence field holds the percentage as text, 0.9866 as 98.66, and IsConfident
            // holds True or False.
            Assert.Equal(("invoice", "98.66", "True"), (Value(docs[0], "DocumentType"), Value(docs[0], "Confidence"), Value(docs[0], "IsConfident")));
            Assert.Equal(("letter", "99.5", "True"), (Value(docs[1], "DocumentType"), Value(docs[1], "Confidence"), Value(docs[1], "IsConfident")));
            // Each document's first medium holds exactly one classifier result, tagged with the
            // locator's Id.
            var media = docs.Select(d => Assert.Single(d.Media[0].ClassifierResults)).ToList();
            Assert.Equal(new[] { "invoice", "letter" }, media.Select(m => m.DocumentType));
            Assert.Equal(0.9866, media[0].Confidence, 4);
            Assert.All(media, m => Assert.Equal(Locator.Id, m.LocatorId));
        }

        [Fact]
        public void DocumentBelowEveryThresholdGetsTheUnknownLabel()
        {
            var doc = Run(Recipe).AllExportDocuments.Single();

            // The recipe clears no threshold, so DocumentType becomes __unknown__ while SecondType
            // still names invoice as the runner-up.
            Assert.Equal(("__unknown__", "False", "invoice"), (Value(doc, "DocumentType"), Value(doc, "IsConfident"), Value(doc, "SecondType")));
            Assert.Equal("__unknown__", doc.Media[0].ClassifierResults.Single().DocumentType);
        }

        [Fact]
        public void ContractLackingALabelItNamesStopsValidationWithTheLocatorsMessage()
        {
            // The model contract of this project names an active label that its label list lacks.
            var profile = ExtractionHost.LoadProject("classifier-mislabelled.xml");

            // Exactly one error is expected, with the locator's name before the inspector's
            // message.
            var problem = Assert.Single(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);
            Assert.Equal("Classifier: The model contract's active labels name 'letter', which is not one of its labels.", problem.Message);
        }

        [Fact]
        public void OwnAndDefaultThresholdsDecideAndABestLabelBelowItsThresholdGivesWayToUnknown()
        {
            // A default threshold of 0.6 for every label, but letter has its own 0.8.
            var root = ModelRoot("""{ "labels": ["invoice", "letter", "__unknown__"], "threshold": 0.6, "thresholds": { "letter": 0.8 } }""");

            var invoice = Predict(root, "Invoice: amount due");
            // Results are sorted by confidence, and the confidences of all labels add up to 1.
            Assert.Equal(new[] { "invoice", "__unknown__", "letter" }, invoice.Select(r => r.DocumentType));
            // Invoice clears the shared threshold, so its ThresholdKind is default.
            Assert.Equal((true, 0.6, "default"), (invoice[0].IsConfident, invoice[0].Threshold.Value, invoice[0].ThresholdKind));
            Assert.Equal(1.0, invoice.Sum(r => r.Confidence), 6);

            // 3 letter keywords give 0.786: above the default, below the letter's own 0.8.
            var letter = Predict(root, "Dear Sir, thank you for your letter.");
            // The letter stays below its own 0.8 and gives way, so __unknown__ comes first and
            // letter second with IsConfident false.
            Assert.Equal(new[] { "__unknown__", "letter", "invoice" }, letter.Select(r => r.DocumentType));
            Assert.Equal((false, 0.786, 0.8, "label"), (letter[1].IsConfident, Math.Round(letter[1].DecisionScore, 3), letter[1].Threshold.Value, letter[1].ThresholdKind));
            // The unknown label has no threshold, so Threshold is null and ThresholdKind is none.
            Assert.Equal((false, (double?)null, "none"), (letter[0].IsConfident, letter[0].Threshold, letter[0].ThresholdKind));
        }

        [Fact]
        public void InactiveLabelsGetNoShareOfTheConfidence()
        {
            // letter is one of the labels but is left out of activeLabels.
            var root = ModelRoot("""{ "labels": ["invoice", "letter", "__unknown__"], "activeLabels": ["invoice", "__unknown__"], "threshold": 0.6 }""");

            var letter = Predict(root, "Dear Sir, thank you for your letter. Kind regards");

            Assert.Equal("__unknown__", letter[0].DocumentType);
            // The inactive label gets exactly zero confidence, so even a letter text falls to
            // __unknown__.
            Assert.Equal(0.0, letter.Single(r => r.DocumentType == "letter").Confidence);
            using var model = new BertModelSnapshot(root, "active");
            // ActiveLabels keeps the order the contract gives.
            Assert.Equal(new[] { "invoice", "__unknown__" }, model.ActiveLabels);
        }

        [Fact]
        public void PageTextsAreMarkedJoinedOnOneLineAndLimitedToTheFirstTwoPages()
        {
            // Three pages; the expected text has no x, so that single-letter line is dropped.
            var pdf = TestPdf.Write(new[] { "Invoice INV-1001", "x", "Amount due" }, new[] { "Dear Ms Jansen" }, new[] { "Kind regards" });
            ExtractionHost.LoadProject("classifier.xml");
            var doc = new BatchProcess([pdf], false).AllExportDocuments.Single();

            var text = Locator.ReadText(doc, null, CancellationToken.None);

            // Each page starts with a marker holding its one-based number in four digits, lines
            // are joined by spaces, and the third page is left out.
            Assert.Equal("[PAGE0001] Invoice INV-1001 Amount due [PAGE0002] Dear Ms Jansen", text);
        }

        [Fact]
        public void DocumentsAreClassifiedInBatchesOf32EachKeepingItsOwnResult()
        {
            ExtractionHost.LoadProject("classifier.xml");
            // 34 documents cycling invoice, letter and recipe, so a batch size of 32 leaves a
            // second batch of 2.
            var files = Enumerable.Range(0, 34).Select(i => new[] { Invoice, Letter, Recipe }[i % 3]).ToList();
            var docs = new BatchProcess(files, false).AllExportDocuments;
            var messages = new List<string>();

            // SyncProgress adds messages on this thread, so all of them are in the list when
            // Execute returns.
            Locator.Execute(null, docs, 0, new SyncProgress(m => messages.Add(m.Message)), CancellationToken.None);

            Assert.Equal(files.Select(f => f == Invoice ? "invoice" : f == Letter ? "letter" : "__unknown__"),
                docs.Select(d => d.Media[0].ClassifierResults.Single().DocumentType));
            // One message per batch: 32 texts, then 2.
            Assert.Equal(new[] { "Classifier: 32 text(s) classified.", "Classifier: 2 text(s) classified." }, messages.Where(m => m.EndsWith("classified.")));
            using var model = new BertModelSnapshot(ModelRoot(), "active");
            var single = model.PredictBatch(["invoice", "Dear Sir, thank you for your letter. Kind regards"], null, 0);
            // The invoice text must get the same confidence, to nine decimals, alone or beside a
            // longer text, so a text's neighbours in a batch do not change its result.
            Assert.Equal(model.PredictBatch(["invoice"], null, 0)[0][0].Confidence, single[0][0].Confidence, 9);
        }

        [Fact]
        public void TextBeyondBertsWindowIsCutOff()
        {
            // 600 repetitions of the, enough to push any words after them out of BERT's input
            // window.
            var filler = string.Join(" ", Enumerable.Repeat("the", 600));
            var root = ModelRoot();

            // Keywords at the start survive the cut; the same keywords after the filler are cut
            // off, which leaves the unknown label.
            Assert.Equal("invoice", Predict(root, "invoice amount due total " + filler)[0].DocumentType);
            Assert.Equal("__unknown__", Predict(root, filler + " invoice amount due total")[0].DocumentType);
        }

        [Theory]
        [InlineData("""{ "labels": ["invoice", "letter"] }""", "The model contract lacks the label '__unknown__'.")]
        [InlineData("""{ "labels": ["invoice", "invoice", "__unknown__"] }""", "The model contract names the label 'invoice' twice.")]
        [InlineData("""{ "labels": ["invoice", "__unknown__"], "thresholds": { "letter": 0.7 } }""", "The model contract's thresholds name 'letter', which is not one of its labels.")]
        [InlineData("""{ "labels": ["invoice", "__unknown__"], "threshold": 60 }""", "The model contract's thresholds must lie between 0 and 1.")]
        public void ContractCheckNamesWhatIsWrong(string contract, string message)
        {
            // Inspects the active folder of a copy holding the broken contract.
            var folder = Path.Combine(ModelRoot(contract), "active");

            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ClassLocatorModelContractInspector.InspectActiveModelFolder(folder)).Message);
        }

        [Fact]
        public void ContractLabelsMustBeTheGivenLabelsWhateverTheCase()
        {
            var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(Path.Combine("classifier", "active"));

            // Labels match regardless of case, so Invoice and LETTER pass.
            ClassLocatorModelContractInspector.ValidateLabels(contract, ["Invoice", "LETTER"]);
            var error = Assert.Throws<InvalidDataException>(() => ClassLocatorModelContractInspector.ValidateLabels(contract, ["invoice", "memo"]));
            // The message lists expected labels the contract lacks, then contract labels that were
            // not expected.
            Assert.Equal("The classifier model's labels differ: missing memo; not expected letter.", error.Message);
        }

        [Fact]
        public void FusionVotesCarryTheModelsIdentityLabelsAndEveryLabelsPrediction()
        {
            ExtractionHost.LoadProject("classifier.xml");
            var root = ModelRoot();
            // Pointing the locator at a private copy lets the test change that copy's files
            // afterwards.
            Locator.ModelFolder = root;
            var docs = new BatchProcess([Letter], false).AllExportDocuments;

            var votes = Locator.ExecuteForFusion(null, docs, 0, null, CancellationToken.None);

            // Labels come in contract order, while the document's predictions come sorted by
            // confidence.
            Assert.Equal(new[] { "invoice", "letter", "__unknown__" }, votes.Labels);
            Assert.Equal(new[] { "letter", "__unknown__", "invoice" }, votes.Predictions[docs[0]].Select(p => p.DocumentType));
            // Adding .training-state.json keeps the snapshot's identity equal to the one in the
            // votes, while appending to vocab.txt makes it differ.
            File.WriteAllText(Path.Combine(root, "active", ".training-state.json"), "{}");
            using (var model = new BertModelSnapshot(root, "active"))
                Assert.Equal(votes.ModelIdentity, model.ContentIdentity);
            File.AppendAllText(Path.Combine(root, "active", "vocab.txt"), "memo\n");
            using (var model = new BertModelSnapshot(root, "active"))
                Assert.NotEqual(votes.ModelIdentity, model.ContentIdentity);
        }

        [Fact]
        public void ExportedDocumentsLandUnderTheirLabelsWithThePredictionTheyCameWith()
        {
            var docs = Run(Invoice, Letter).AllExportDocuments;
            var recipe = new BatchProcess([Recipe], false).AllExportDocuments.Single();
            var root = ModelRoot();
            Locator.ModelFolder = root;

            // The letter is exported under invoice and the recipe was never classified; the second
            // item of each pair is the label it is filed under.
            var samples = new[] { (docs[0], "invoice"), (docs[1], "invoice"), (recipe, "recipe") }
                .Select(s => Locator.ExportTraining(s.Item1, s.Item2, null, CancellationToken.None))
                .Select(p => (Path: p, Json: System.Text.Json.JsonDocument.Parse(File.ReadAllText(p)).RootElement)).ToList();

            // Each sample lands in a folder named after the given label, under workspace in the
            // model root.
            Assert.Equal(new[] { "invoice", "invoice", "recipe" }, samples.Select(s => Path.GetFileName(Path.GetDirectoryName(s.Path))));
            Assert.All(samples, s => Assert.Equal(Path.Combine(root, "workspace"), Path.GetDirectoryName(Path.GetDirectoryName(s.Path))));
            Assert.StartsWith("[PAGE0001] Invoice", samples[0].Json.GetProperty("text").GetString());
            Assert.Equal(("invoice", 0.9866), (samples[0].Json.GetProperty("predictedType").GetString(), Math.Round(samples[0].Json.GetProperty("predictedConfidence").GetDouble(), 4)));
            // The JSON keeps the prediction the document came with, letter at 0.995, not the label
            // it was filed under.
            Assert.Equal(("letter", 0.995), (samples[1].Json.GetProperty("predictedType").GetString(), Math.Round(samples[1].Json.GetProperty("predictedConfidence").GetDouble(), 4)));
            // A document that was never classified gets null for both predicted fields.
            Assert.Equal((System.Text.Json.JsonValueKind.Null, System.Text.Json.JsonValueKind.Null), (samples[2].Json.GetProperty("predictedType").ValueKind, samples[2].Json.GetProperty("predictedConfidence").ValueKind));
        }

        /// <summary>Reports on the calling thread, so the messages are there when the call returns.</summary>
        private sealed class SyncProgress(Action<ProgressMessage> report) : IProgress<ProgressMessage>
        {
            /// <summary>
            /// Calls the action at once on the reporting thread, unlike Progress&lt;T&gt;, which
            /// posts through a captured synchronization context or the thread pool.
            /// </summary>
            public void Report(ProgressMessage value) => report(value);
        }
    }
}
