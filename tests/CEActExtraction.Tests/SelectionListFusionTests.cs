/*
 * Checks the selection-list model fused with its linked classifier on the sample project
 * selectionlistfusion.xml. It covers a full run over four sample PDFs, the designer diagnostics
 * zip for two generated documents, and the candidate-type filter on a prediction with no features.
 * Each test instance loads the project into profile, and the tests read locators from the static
 * LocatorsCollection after it.
 */
using System.IO.Compression;
using System.Text.Json;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Structures;
using CESelectionListModel;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The selection-list model fused with its linked ONNX classifier, on the sample project selectionlistfusion.xml.</summary>
    public class SelectionListFusionTests
    {
        /// <summary>
        /// Absolute paths of the sample PDFs under selectionlist; the rows expected by the first
        /// test follow this order.
        /// </summary>
        private static readonly string[] Pdfs = new[] { "aanstelling-jansen.pdf", "begroting-2025.pdf", "omgevingsvergunning-dakkapel.pdf", "recept-appeltaart.pdf" }
            .Select(name => Path.GetFullPath(Path.Combine("selectionlist", name))).ToArray();

        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("selectionlistfusion.xml");

        private static string Value(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name).Value;

        [Fact]
        public void LinkedClassifierFusesTheRankingsAndTheFieldsShowBothSides()
        {
            var batch = new BatchProcess(Pdfs, false);

            // The last argument is the per-document flag, so false runs the four documents as one
            // batch.
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>(), false);

            // Each tuple reads the method, the decision status and reason, the chosen suggestion,
            // the base and classifier suggestions, and whether the two agree.
            var found = batch.AllExportDocuments.Select(d => (Value(d, "PredictionMethod"), Value(d, "DecisionStatus"), Value(d, "DecisionReason"),
                Value(d, "SuggestedProcessKey"), Value(d, "BaseSuggestedProcessKey"), Value(d, "ClassifierSuggestedProcessKey"), Value(d, "ClassifierAgreement")));
            // All four end in Review. In the first three, both sides give the same key and the
            // reason is FUSION_NOT_CERTIFIED. In the fourth, the classifier returns __unknown__,
            // so agreement is False and the reason becomes BERT_UNKNOWN_REVIEW_ONLY.
            Assert.Equal(new[]
            {
                ("svm-bert-fusion", "Review", "FUSION_NOT_CERTIFIED", "GEM-1.1", "GEM-1.1", "GEM-1.1", "True"),
                ("svm-bert-fusion", "Review", "FUSION_NOT_CERTIFIED", "GEM-2.1", "GEM-2.1", "GEM-2.1", "True"),
                ("svm-bert-fusion", "Review", "FUSION_NOT_CERTIFIED", "GEM-3.1", "GEM-3.1", "GEM-3.1", "True"),
                ("svm-bert-fusion", "Review", "BERT_UNKNOWN_REVIEW_ONLY", "GEM-1.1", "GEM-1.1", "__unknown__", "False"),
            }, found);
        }

        [Fact]
        public void DesignerDiagnosticsOfAFusedTestNameEachRankingAndKeepTheReasonOfMissingBaseFeatures()
        {
            var locator = LocatorsCollection.SelectionListModelLocators.Cast<SelectionListModelLocator>().Single(l => l.Name == "GefuseerdModel");
            // The snapshot is the model version that ModelCache holds for the fused locator's
            // folder.
            var model = ModelCache.Acquire(locator.ModelFolder).Snapshot;
            // The model reads personnel, the classifier permits; then words only the classifier knows.
            var files = new[] { TestPdf.Write(new[] { "Aanstelling", "Vergunningen vergunningen vergunningen" }), TestPdf.Write(new[] { "Team Vergunningen", "Uw vergunningen voor wonen" }) };
            var batch = new BatchProcess(files, false);
            var diagnostics = new SelectionListModelDiagnostics(model, "selectionlist", 2, 2, locator.PredictionMethod, locator.TextProfile());
            foreach (var doc in batch.AllExportDocuments)
                diagnostics.Add(doc.OriginalFileName, new SelectionListModelTestResult(locator.ExecutePreparedTestDocument(doc, model, null, CancellationToken.None, null, null, null, null, null, batch), null));
            diagnostics.Complete();
            var zip = Path.Combine(Directory.CreateTempSubdirectory("ceact-").FullName, "diagnostics.zip");

            diagnostics.WriteZip(zip, SelectionListModelDiagnostics.LoadLocalKey());

            using var archive = ZipFile.OpenRead(zip);
            string Entry(string name) => new StreamReader(archive.GetEntry(name).Open()).ReadToEnd();
            // documents[0] is the first generated document, the one whose words point to
            // personnel.
            var mixed = JsonDocument.Parse(Entry("fusion.json")).RootElement.GetProperty("documents")[0];
            string Top(string name) => string.Join(" ", mixed.GetProperty(name).EnumerateArray().Select(e => e.GetString()));
            // The selected and fused rankings put GEM-3.1 second while the SVM alone puts GEM-2.1
            // second, so the fused ranking is the one selected.
            Assert.Equal(("GEM-1.1 GEM-3.1 GEM-2.1", "GEM-1.1 GEM-3.1 GEM-2.1", "GEM-1.1 GEM-2.1 GEM-3.1"), (Top("selectedTop3"), Top("fusedTop3"), Top("originalSvmTop3")));
            // Reason is the tenth column of results.csv.
            Assert.Equal("\"NO_USABLE_BASE_FEATURES\"", Entry("results.csv").Split('\n')[2].Split(',')[9]);
        }

        [Fact]
        public void CandidateTypeFilterKeepsTheReasonThatTheModelHadNoFeatures()
        {
            // The prediction has empty TopThree and Scores but three score labels, with status
            // Unmatched and the reason of a model that found no features.
            var result = new SelectionListModelLocatorResult
            {
                Prediction = new ModelPrediction { TopThree = [], Scores = [], ScoreLabels = ["GEM-1.1", "GEM-2.1", "GEM-3.1"], DecisionStatus = "Unmatched", Reason = "NO_USABLE_BASE_FEATURES" }
            };

            // Only GEM-1.1 of the three candidates is allowed; with nothing ranked, the status and
            // the original reason are kept rather than replaced by a filter reason.
            result.RestrictCandidateTypes(new[] { "GEM-1.1" }, new[] { "GEM-1.1", "GEM-2.1", "GEM-3.1" });

            Assert.Equal(("Unmatched", "NO_USABLE_BASE_FEATURES"), (result.DecisionStatus, result.Prediction.Reason));
        }
    }
}
