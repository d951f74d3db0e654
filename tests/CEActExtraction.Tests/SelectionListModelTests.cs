/*
 * Checks the selection-list model locator end to end on the sample project selectionlistmodel.xml
 * and the sample model version. It then calls the model's rules directly: acceptance policy,
 * hybrid catalog scoring, version cache, configuration checks, work-process recognition and the
 * fusion of SVM and classifier rankings. Run extracts a batch with the instance's profile,
 * optionally document by document. WriteModel copies the sample version with per-file edits and a
 * fresh manifest of hashes, so edited copies still load as versions. TestDocuments drives the
 * designer's test entry against the golden set.
 */
using System.IO.Compression;
using System.Text.Json;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScripting;
using CESelectionListModel;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The selection-list model locator on the sample project selectionlistmodel.xml and its model version, then the model's rules.</summary>
    public class SelectionListModelTests
    {
        /// <summary>
        /// Absolute paths of the four sample PDFs, in the order the expected rows of the first test
        /// follow.
        /// </summary>
        private static readonly string[] Pdfs = new[] { "aanstelling-jansen.pdf", "begroting-2025.pdf", "omgevingsvergunning-dakkapel.pdf", "recept-appeltaart.pdf" }
            .Select(name => Path.GetFullPath(Path.Combine("selectionlist", name))).ToArray();
        /// <summary>
        /// Absolute path of the sample model version that Sample and WriteModel read.
        /// </summary>
        private static readonly string SampleVersion = Path.GetFullPath("selectionlist/model/versions/20250601T120000000-5e1ec7a0");

        /// <summary>
        /// The field is not readonly because the after-classify test replaces it with a copied
        /// project before running.
        /// </summary>
        private ExtractionSettings profile = ExtractionHost.LoadProject("selectionlistmodel.xml");

        /// <summary>
        /// Single throws unless exactly one selection-list model locator has that name.
        /// </summary>
        private static SelectionListModelLocator Locator(string name) => LocatorsCollection.SelectionListModelLocators.Cast<SelectionListModelLocator>().Single(l => l.Name == name);

        private BatchProcess Run(params string[] files) => Run(false, files);

        /// <summary>
        /// When perDocument is true, ExtractionHost runs the documents one by one instead of as one
        /// batch.
        /// </summary>
        private BatchProcess Run(bool perDocument, params string[] files)
        {
            var batch = new BatchProcess(files, false);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>(), perDocument);
            return batch;
        }

        private static string Value(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name).Value;

        /// <summary>Writes the sample model version into the folder, each file through edit (null drops it), with a manifest of the files written.</summary>
        private static string WriteModel(string folder, Func<string, string, string> edit = null)
        {
            Directory.CreateDirectory(folder);
            var files = new Dictionary<string, string>();
            // The sample's manifest is skipped because a new one is written for the files actually
            // copied.
            foreach (var file in Directory.GetFiles(SampleVersion).Where(f => Path.GetFileName(f) != "manifest.json"))
            {
                var name = Path.GetFileName(file);
                // edit receives the file name and its text; returning null leaves the file out of
                // both the folder and the manifest.
                var text = edit == null ? File.ReadAllText(file) : edit(name, File.ReadAllText(file));
                if (text == null) continue;
                File.WriteAllText(Path.Combine(folder, name), text);
                // The hash is taken from the bytes just written, so the manifest matches the copy
                // including any edit.
                files[name] = ModelJson.Hash(File.ReadAllBytes(Path.Combine(folder, name)));
            }
            // modelId test and versionId v1 are what the configuration errors later name as
            // version v1.
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(new { modelId = "test", versionId = "v1", files }));
            return folder;
        }

        /// <summary>
        /// Only a path is returned; WriteModel or the caller creates the folder.
        /// </summary>
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid());

        /// <summary>
        /// Each read goes through ModelCache.Acquire, which returns the same snapshot while the
        /// version's manifest is unchanged.
        /// </summary>
        private static ModelSnapshot Sample => ModelCache.Acquire(SampleVersion).Snapshot;

        /// <summary>
        /// Predictions given this profile pass the text-profile check, and any other profile gives
        /// TEXT_PROFILE_MISMATCH.
        /// </summary>
        private static string SampleProfile => Locator("Selectielijstmodel").TextProfile();

        [Fact]
        public void ThreeDocumentsGetTheirProcessAndTopThreeAndOneAboutNoneIsUnmatched()
        {
            var docs = Run(Pdfs).AllExportDocuments;

            var found = docs.Select(d => (Value(d, "ProcessKey"), Value(d, "ProcessTitle"), Value(d, "DecisionStatus"), Value(d, "SuggestedProcessKey"), Value(d, "SuggestedProcessKey2"), Value(d, "SuggestedProcessKey3")));
            // The fourth PDF gets no ProcessKey or title and status Unmatched, yet still lists
            // three suggestions.
            Assert.Equal(new[]
            {
                ("GEM-1.1", "1.1 Aanstellen van personeel", "AutoMatch", "GEM-1.1", "GEM-2.1", "GEM-3.1"),
                ("GEM-2.1", "2.1 Vaststellen van de begroting", "AutoMatch", "GEM-2.1", "GEM-1.1", "GEM-3.1"),
                ("GEM-3.1", "3.1 Verlenen van een omgevingsvergunning", "AutoMatch", "GEM-3.1", "GEM-1.1", "GEM-2.1"),
                ("", "", "Unmatched", "GEM-1.1", "GEM-2.1", "GEM-3.1"),
            }, found);
            // SuggestedWorkProcess is filled only for the first and third documents and is empty
            // for the other two.
            Assert.Equal(new[] { "Sluiten van een arbeidsovereenkomst", "", "Verlenen van een vergunning", "" }, docs.Select(d => Value(d, "SuggestedWorkProcess")));
        }

        [Fact]
        public void AfterClassifyScriptChangesTheTitleOfAMatchedDocumentAlsoDocumentByDocument()
        {
            // A copy of the project under a new id, so that its scripts are not loaded yet.
            var folder = Directory.CreateTempSubdirectory("ceact-slm-").FullName;
            // The project id becomes a new Guid, and the relative model path is made absolute so
            // that the copy in the temp folder still points to the sample model.
            File.WriteAllText(Path.Combine(folder, "selectionlistmodel.xml"), File.ReadAllText("selectionlistmodel.xml")
                .Replace("cccccccc-0000-0000-0000-000000000151", Guid.NewGuid().ToString()).Replace(">selectionlist/model<", ">" + Path.GetFullPath("selectionlist/model") + "<"));
            // The project's .cs scripts keep their relative paths under the copy, and each
            // subfolder is created before the copy.
            foreach (var file in Directory.GetFiles("selectionlistmodel", "*.cs", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.Copy(file, Path.Combine(folder, file));
            }
            // Replaces the instance's profile, so the following Run uses the copied project.
            profile = ExtractionHost.LoadProject(Path.Combine(folder, "selectionlistmodel.xml"));

            // The run goes document by document, with the unmatched fourth PDF before the first.
            var docs = Run(true, Pdfs[3], Pdfs[0]).AllExportDocuments;

            // The unmatched document keeps an empty title, while the matched one carries the title
            // checked on the next line.
            Assert.Equal("", Value(docs[0], "ProcessTitle"));
            Assert.Equal("1.1 Aanstellen van personeel", Value(docs[1], "ProcessTitle"));
            // After the run the locator holds a single result; its script audit lists ProcessTitle
            // as the only field the script changed.
            var result = Assert.IsType<SelectionListModelLocatorResult>(Locator("Selectielijstmodel").Results.Single());
            Assert.Equal(new[] { "ProcessTitle" }, result.ScriptAudit.ChangedFields);
        }

        [Fact]
        public void CandidateTypesScriptLimitsTheSuggestionsToItsProcessKeysForReview()
        {
            // This is the document the first test matches as GEM-2.1 with ranking GEM-2.1,
            // GEM-1.1, GEM-3.1.
            var doc = Run(Pdfs[1]).AllExportDocuments[0];

            // BeperktModel allows only GEM-1.1 and GEM-3.1, so the best allowed key, GEM-1.1, is
            // suggested, and only for Review.
            Assert.Equal(("GEM-1.1", "Review"), (Value(doc, "LimitedSuggestion"), Value(doc, "LimitedStatus")));
            var result = Assert.IsType<SelectionListModelLocatorResult>(Locator("BeperktModel").Results.Single());
            Assert.Equal(new[] { "GEM-1.1", "GEM-3.1" }, result.CandidateTypeAllowedProcessKeys);
            Assert.Equal("CANDIDATE_TYPE_FILTER_REVIEW_ONLY", result.GetValue("DecisionReason"));
        }

        [Fact]
        public void ModelFileChangedAfterItsManifestIsReportedByValidationAndStopsTheLocator()
        {
            // Pointing ModelRoot at a fresh folder moves ModelFolder there, and the sample version
            // is written into it with a valid manifest.
            var root = NewFolder();
            var locator = Locator("Selectielijstmodel");
            locator.ModelRoot = root;
            var version = WriteModel(locator.ModelFolder);
            // One space appended after the manifest was written makes the hash of svm.json differ
            // from the hash in the manifest.
            File.AppendAllText(Path.Combine(version, "svm.json"), " ");

            // Only Error-weight problems are kept, and Assert.Single requires exactly one.
            var problems = ExtractionHost.Validate(profile).Where(p => p.Weight == ValidateResult.Weights.Error).ToList();

            Assert.Equal($"SelectionListModelLocator: Model file svm.json does not match its SHA-256 in the manifest of {version}: the model version was changed after it was written.",
                Assert.Single(problems).Message);
            // Executing the locator on the changed version throws InvalidDataException instead of
            // predicting.
            Assert.Throws<InvalidDataException>(() => locator.Execute(null, new BatchProcess(Pdfs.Take(1), false).AllExportDocuments, 1, null, CancellationToken.None));
        }

        /// <summary>The designer's test run: each document through the locator's test entry with its golden row, the script run in the batch as a designer passes it.</summary>
        private static (List<SelectionListModelTestResult> Results, ModelSnapshot Model, SelectionListModelLocator Locator) TestDocuments()
        {
            // The project's scripts are compiled before the documents run, because the summary
            // counts what the classify script changed.
            Scripting.GetCompilationAssembly(default).Wait();
            var locator = Locator("Selectielijstmodel");
            var model = ModelCache.Acquire(locator.ModelFolder).Snapshot;
            // The golden set is loaded against the catalog read from the model's CatalogBytes, so
            // its keys are checked against that version.
            var golden = SelectionListGoldenSet.LoadForModel(locator.ResolvePath(locator.GoldenSetPath),
                JsonSerializer.Deserialize<SelectionListCatalog>(model.CatalogBytes, ModelJson.Options));
            var batch = new BatchProcess(Pdfs, false);
            var results = batch.AllExportDocuments.Select(doc =>
            {
                // The golden row is looked up by the document's file name; its expected keys go
                // into the test entry and the row into the result.
                var row = golden.Find(Path.GetFileName(doc.OriginalFileName));
                return new SelectionListModelTestResult(locator.ExecutePreparedTestDocument(doc, model, null, CancellationToken.None, null, null,
                    row.ExpectedProcessKey, row.ExpectedWorkProcessKey, null, batch), row);
            }).ToList();
            return (results, model, locator);
        }

        [Fact]
        public void DesignerTestOfTheDocumentsIsSummarisedAgainstTheGoldenSet()
        {
            var (results, _, _) = TestDocuments();

            var summary = SelectionListModelTestResult.Summarize(results);

            // All four documents are labelled and all four top-1 suggestions are correct.
            Assert.StartsWith("4 documents; AutoMatch coverage=", summary);
            Assert.Contains("Labelled=4; suggested correct (top-1)=4/4", summary);
            Assert.Contains("AutoMatch precision=", summary);
            // Three documents are AutoMatch, and all three are labelled, hence 3/3.
            Assert.Contains("(3/3 labelled)", summary);
            // The classify script changed three of the four documents but made no AutoMatch
            // decision itself.
            Assert.Contains("After classify script: 4 documents, 3 changed; 0 script AutoMatch decisions", summary);
            // Only two documents are counted for work processes, and in both the full combination
            // is right.
            Assert.Contains("Work processes: full combination correct=2/2", summary);
        }

        [Fact]
        public void DesignerDiagnosticsZipHoldsTheRunAndEveryComponentRanking()
        {
            var (results, model, locator) = TestDocuments();
            var diagnostics = new SelectionListModelDiagnostics(model, "selectionlist", 4, 4, locator.PredictionMethod, locator.TextProfile());
            // Results follow the batch order, and the batch follows Pdfs, so result i pairs with
            // Pdfs[i].
            for (var i = 0; i < results.Count; i++) diagnostics.Add(Pdfs[i], results[i]);
            diagnostics.Complete();
            var zip = Path.Combine(NewFolder(), "diagnostics.zip");
            // NewFolder only names a path, so its folder is created before the zip is written
            // there.
            Directory.CreateDirectory(Path.GetDirectoryName(zip));

            diagnostics.WriteZip(zip, SelectionListModelDiagnostics.LoadLocalKey());

            using var archive = ZipFile.OpenRead(zip);
            string Entry(string name) => new StreamReader(archive.GetEntry(name).Open()).ReadToEnd();
            Assert.True(JsonDocument.Parse(Entry("run.json")).RootElement.GetProperty("complete").GetBoolean());
            // Skips the header row and drops the empty entry after the last newline; every value
            // stays quoted.
            var rows = Entry("results.csv").Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(line => line.Split(',')).ToList();
            // ExpectedProcessKey, Suggested1, Decision, Svm1, Hybrid1, Catalog1
            Assert.Equal(new[] { "\"GEM-1.1\"", "\"GEM-1.1\"", "\"AutoMatch\"", "\"GEM-1.1\"", "\"GEM-1.1\"", "\"GEM-1.1\"" }, new[] { 1, 4, 8, 14, 17, 20 }.Select(i => rows[0][i]));
            // The fourth document's expected key is the unmatched marker, its decision is
            // Unmatched and its catalog top pick is empty.
            Assert.Equal(new[] { "\"__SELECTIONLIST_UNMATCHED__\"", "\"Unmatched\"", "\"\"" }, new[] { 1, 8, 20 }.Select(i => rows[3][i]));
            Assert.Contains("\"GEM-3.1.1\"", Entry("work-processes.csv"));
            // Exactly one identity.key may exist under LocalApplicationData, and it must sit in a
            // SelectionListDiagnostics folder.
            Assert.Single(Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "identity.key", SearchOption.AllDirectories), f => f.EndsWith(Path.Combine("SelectionListDiagnostics", "identity.key")));
        }

        [Fact]
        public void DesignerImportPreviewLabelsTheDocumentsAndLeavesTheUnmatchedOneOutOfTraining()
        {
            var locator = Locator("Selectielijstmodel");
            var golden = SelectionListGoldenSet.LoadForModel(locator.ResolvePath(locator.GoldenSetPath), locator.LoadImportCatalog().Catalog);
            // Pages reads one document's page texts through the locator, keyed by page number.
            IReadOnlyDictionary<int, string> Pages(string file) => locator.ReadPages(new BatchProcess(new[] { file }, false).AllExportDocuments[0], null, CancellationToken.None);

            // Prepare gets two readers: a text reader that joins a file's pages through
            // ModelCatalogMatcher.Text, and the page reader itself.
            var preview = SelectionListModelImport.Prepare(Pdfs, Path.GetFullPath("selectionlist"), golden, "training",
                file => ModelCatalogMatcher.Text(Pages(file)), CancellationToken.None, Pages);

            Assert.True(preview.CanImport);
            // Three documents become training labels, GEM-2.1 without a work process, and the
            // unmatched fourth is listed under Skipped.
            Assert.Equal(new[] { ("GEM-1.1", "GEM-1.1.1"), ("GEM-2.1", null), ("GEM-3.1", "GEM-3.1.1") }, preview.Documents.Select(d => (d.Label, d.WorkProcessKey)));
            Assert.StartsWith("Unmatched excluded from training", Assert.Single(preview.Skipped));
        }

        [Fact]
        public void PolicyDecidesAutoMatchReviewOrUnmatchedByItsChecksInOrder()
        {
            var model = Sample;
            var profile = SampleProfile;
            // The text also becomes page 1, and the defaults give certification on, the sample
            // profile and the SVM method.
            ModelPrediction Predict(string text, bool enable = true, string textProfile = null, PredictionMethod method = PredictionMethod.Svm) =>
                model.Predict(text, enable, textProfile ?? profile, method, new Dictionary<int, string> { [1] = text });

            var matched = Predict("arbeidsovereenkomst personeel");
            // Text on personnel is certified as an SVM match for GEM-1.1.
            Assert.Equal(("AutoMatch", "CERTIFIED_MATCH", "GEM-1.1", "svm"), (matched.DecisionStatus, matched.Reason, matched.ProcessKey, matched.Method));
            // With certification off, the same text and ranking give REVIEW_ONLY.
            Assert.Equal("REVIEW_ONLY", Predict("arbeidsovereenkomst personeel", enable: false).Reason);
            Assert.Equal("TEXT_PROFILE_MISMATCH", Predict("arbeidsovereenkomst personeel", textProfile: "other").Reason);
            var hybrid = Predict("arbeidsovereenkomst personeel", method: PredictionMethod.Hybrid);
            // The same text scored by the hybrid method is only Review, because the method differs
            // from the one the policy accepts.
            Assert.Equal(("Review", "ACCEPTANCE_METHOD_MISMATCH", "hybrid"), (hybrid.DecisionStatus, hybrid.Reason, hybrid.Method));
            // The margin over the runner-up is below the policy's 0.3.
            var close = Predict("arbeidsovereenkomst begroting");
            // On Review, ProcessKey is null while TopThree keeps the ranking.
            Assert.Equal(("Review", "BELOW_ACCEPTANCE_THRESHOLD", (string)null), (close.DecisionStatus, close.Reason, close.ProcessKey));
            Assert.Equal(new[] { "GEM-1.1", "GEM-2.1", "GEM-3.1" }, close.TopThree);
            // Only words of no process: every score is the bias, below the policy's 0.
            var none = Predict("de taart van een bakker");
            // The status is Unmatched rather than Review, and Score still reports the best value
            // of -0.4.
            Assert.Equal(("Unmatched", "BELOW_ACCEPTANCE_THRESHOLD", -0.4), (none.DecisionStatus, none.Reason, none.Score.Value));
            var nothing = Predict("appeltaart");
            // This single word gives no usable feature, so there are no scores at all and the
            // reason changes to NO_USABLE_FEATURES.
            Assert.Equal(("Unmatched", "NO_USABLE_FEATURES", 0), (nothing.DecisionStatus, nothing.Reason, nothing.Scores.Length));

            // A copy of the version with one id in policy.json replaced; the same text that was
            // certified above now gets REUSED_TEST_REGRESSION_ONLY.
            var reused = ModelCache.Acquire(WriteModel(NewFolder(), (name, text) => name == "policy.json" ? text.Replace("voorbeeld-test-2025-05", "voorbeeld-kalibratie-2025-05") : text)).Snapshot;
            Assert.Equal("REUSED_TEST_REGRESSION_ONLY", reused.Predict("arbeidsovereenkomst personeel", true, profile, PredictionMethod.Svm, null).Reason);
        }

        [Fact]
        public void HybridAddsTheCatalogSignalsWeightedByTheChannelOfTheirPage()
        {
            // Page 1 carries only the municipality's name; page 2 carries the budget proposal.
            var pages = new Dictionary<int, string> { [1] = "Gemeente Voorbeeld", [2] = "Voorstel: vaststellen van de begroting." };

            var prediction = Sample.PredictWithDiagnostics(ModelCatalogMatcher.Text(pages), true, SampleProfile, PredictionMethod.Hybrid, pages);

            var catalog = prediction.Diagnostics.Catalog.Processes;
            // Only GEM-2.1 has a retrieval signal, raw 2.5, which ranks it first in the catalog;
            // the other processes get raw 0 and NoRetrievalSignal.
            Assert.Equal(new[] { ("GEM-1.1", 2, "NoRetrievalSignal", 0.0), ("GEM-2.1", 1, "Ranked", 2.5), ("GEM-3.1", 3, "NoRetrievalSignal", 0.0) },
                catalog.Select(p => (p.Label, p.Rank, p.Stage, p.Raw)));
            // Its single signal comes from the page2 channel, the page where the words were found.
            Assert.Equal("page2", Assert.Single(catalog[1].Signals).Channel);
            // The hybrid score of GEM-2.1 is its SVM score plus 2.5/12, about 0.2083, compared to
            // 12 decimals.
            Assert.Equal(prediction.Diagnostics.SvmScores[1] + 2.5 / 12, prediction.Scores[1], 12);
            Assert.Equal("GEM-2.1", prediction.TopThree[0]);
        }

        [Fact]
        public void CacheSharesALoadedVersionUntilItsManifestChanges()
        {
            // The fresh copy has a valid manifest, so two acquires share one snapshot.
            var folder = WriteModel(NewFolder());
            var first = ModelCache.Acquire(folder).Snapshot;
            Assert.Same(first, ModelCache.Acquire(folder).Snapshot);

            // Rewriting in place changes policy.json and, with it, the manifest's hash of that
            // file.
            WriteModel(folder, (name, text) => name == "policy.json" ? text.Replace("\"unmatchedBelow\": 0.0", "\"unmatchedBelow\": -1.0") : text);

            // The changed manifest makes Acquire load a new snapshot whose policy has
            // unmatchedBelow -1.0.
            var second = ModelCache.Acquire(folder).Snapshot;
            Assert.NotSame(first, second);
            Assert.Equal(-1.0, second.Policy.UnmatchedBelow);
        }

        [Fact]
        public void ConfigurationIsRejectedForAMethodOrModeTheVersionCannotServe()
        {
            // The copy drops hybrid.json and renames the Subprocesses key in catalog.json, leaving
            // a version without a hybrid layer or work processes.
            var svmOnly = WriteModel(NewFolder(), (name, text) => name == "hybrid.json" ? null : name == "catalog.json" ? text.Replace("\"Subprocesses\"", "\"Unused\"") : text);

            // SVM with work-process recognition off is servable, so nothing is thrown.
            ModelConfigurationValidator.Validate(svmOnly, PredictionMethod.Svm, WorkProcessRecognitionMode.Off);
            Assert.Equal("Model version v1 has no hybrid layer; choose the SVM prediction method.",
                Assert.Throws<InvalidDataException>(() => ModelConfigurationValidator.Validate(svmOnly, PredictionMethod.Hybrid, WorkProcessRecognitionMode.Off)).Message);
            Assert.Equal("Model version v1 has no work processes in its catalog; turn work-process recognition off.",
                Assert.Throws<InvalidDataException>(() => ModelConfigurationValidator.Validate(svmOnly, PredictionMethod.Svm, WorkProcessRecognitionMode.Ranked)).Message);
        }

        [Fact]
        public void WorkProcessesAreRankedByTheirSignalsAndTiesAreAmbiguous()
        {
            // Page texts are numbered from 1 in the order given.
            WorkProcessRecognition Recognize(string processKey, params string[] pages) => Sample.RecognizeWorkProcess(WorkProcessRecognitionMode.Ranked, processKey,
                pages.Select((text, i) => (text, i)).ToDictionary(p => p.i + 1, p => p.text));

            var resolved = Recognize("GEM-1.1", "Gemeente Voorbeeld", "De arbeidsovereenkomst: mevrouw treedt in dienst.");
            // The only candidate is GEM-1.1.1 at score 2.0; a margin equal to the score means the
            // runner-up scored 0.
            Assert.Equal(("Resolved", "GEM-1.1.1", 2.0, 2.0), (resolved.Status, Assert.Single(resolved.Candidates).Key, resolved.Score.Value, resolved.Margin.Value));
            // All evidence is on page 2, because page 1 holds no work-process words.
            Assert.All(resolved.Evidence, e => Assert.Equal(2, e.Page));
            // Text signalling both work processes of GEM-1.1 equally ends Ambiguous, with both
            // returned as candidates.
            var tied = Recognize("GEM-1.1", "arbeidsovereenkomst en benoemingsbesluit");
            Assert.Equal("Ambiguous", tied.Status);
            Assert.Equal(new[] { "GEM-1.1.1", "GEM-1.1.2" }, tied.Candidates.Select(c => c.Key));
            var weak = Recognize("GEM-1.1", "Gemeente Voorbeeld");
            // Without any signal, no candidate is chosen, but both work processes are still
            // ranked.
            Assert.Equal(("Unresolved", 0, 2), (weak.Status, weak.Candidates.Length, weak.RankedCandidates.Length));
            // GEM-2.1 has no work processes configured, and a null process key gives
            // NoMainProcess.
            Assert.Equal("NotConfigured", Recognize("GEM-2.1", "begroting").Status);
            Assert.Equal("NoMainProcess", Recognize(null, "begroting").Status);

            // The main process counts as wrong here, yet the work process counts as correct and in
            // the top three; the expected key is given in lower case.
            var comparison = WorkProcessEvaluation.Compare(Sample, "GEM-2.1", "GEM-1.1", "gem-1.1.1", new Dictionary<int, string> { [1] = "arbeidsovereenkomst" });
            Assert.Equal((false, true, true), (comparison.MainProcessCorrect, comparison.Correct, comparison.InTopThree));
        }

        private static readonly string[] Labels = { "A", "B", "C" };

        /// <summary>
        /// The weight goes to the classifier's ranks and one minus it to the SVM's; ranks are
        /// offset by 60, so first place adds weight/61.
        /// </summary>
        private static BertFusionBinding Binding(double weight = 0.5) =>
            new BertFusionBinding("svm-sha", "bert-sha", "catalog-sha", "svm-profile", "bert-profile", Labels, new BertFusionRecipe(weight, 60), "unfitted");

        /// <summary>The SVM ranks A, B, C; the classifier C, B, A.</summary>
        private static BertFusionEvidence Evidence(string[] active = null, bool unknown = false) =>
            new BertFusionEvidence(Labels, new[] { 3.0, 2.0, 1.0 }, new[] { 0.1, 0.3, 0.6 }, unknown) { SvmAvailable = true, BertAvailable = true, BertActiveLabels = active ?? Labels };

        /// <summary>
        /// A null policy passes null acceptance and dataset ids; an svmProfile other than
        /// svm-profile differs from the binding's profile.
        /// </summary>
        private static ModelPrediction Fuse(BertFusionEvidence evidence, BertFusionBinding binding, BertFusionPolicy policy = null, string svmProfile = "svm-profile") =>
            BertFusion.Decide(evidence, binding, policy?.VersionId, policy?.Acceptance, policy?.CalibrationDatasetId, policy?.TestDatasetId, true, svmProfile, "bert-profile");

        [Fact]
        public void FusionOrdersByWeightedReciprocalRanksOfTheActiveLabels()
        {
            // A (1st, 3rd) and C (3rd, 1st) tie above B (2nd, 2nd); the tie keeps the SVM order.
            Assert.Equal(new[] { "A", "C", "B" }, Fuse(Evidence(), Binding()).TopThree);
            // With weight 0.75, C scores 0.25/63+0.75/61, about 0.01626, B 1/62, about 0.01613,
            // and A 0.25/61+0.75/63, about 0.01600, so the classifier order wins.
            Assert.Equal(new[] { "C", "B", "A" }, Fuse(Evidence(), Binding(0.75)).TopThree);
            // C is no active label of the classifier, so only the SVM ranks it.
            Assert.Equal(new[] { "A", "B", "C" }, Fuse(Evidence(new[] { "A", "B" }), Binding()).TopThree);
            // Coverage fails when the classifier has a label, D, that the model does not.
            Assert.Throws<InvalidDataException>(() => BertFusion.ValidateCoverage(Labels, new[] { "A", "D" }));
        }

        [Fact]
        public void FusionIsReviewUnlessAFittedPolicyForThePairCertifiesIt()
        {
            var root = Directory.CreateTempSubdirectory("ceact-fusion-").FullName;
            // The empty folder has no policy file, so loading yields an unfitted policy for the
            // binding.
            var unfitted = BertFusionPolicy.Load(root, Binding());
            var review = Fuse(Evidence(), unfitted.Binding, unfitted);
            Assert.Equal(("unfitted", "Review", "FUSION_NOT_CERTIFIED", "svm-bert-fusion"), (unfitted.VersionId, review.DecisionStatus, review.Reason, review.Method));
            // The pair id is 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", unfitted.Binding.PairId);
            // Missing classifier input and an unknown classifier answer each give their own
            // review-only reason.
            Assert.Equal("FUSION_MISSING_INPUT_REVIEW_ONLY", Fuse(Evidence() with { BertAvailable = false }, unfitted.Binding, unfitted).Reason);
            Assert.Equal("BERT_UNKNOWN_REVIEW_ONLY", Fuse(Evidence(unknown: true), unfitted.Binding, unfitted).Reason);

            // Writes a fitted policy for the same pair under model id fusion-1 and version f1.
            File.WriteAllText(Path.Combine(root, BertFusionPolicy.FileName), JsonSerializer.Serialize(new[]
            {
                new BertFusionPolicy { Binding = Binding() with { ModelId = "fusion-1" }, VersionId = "f1", Acceptance = new BertFusionAcceptance { MinimumScore = 0.0163, MinimumMargin = 0.0002 },
                    CalibrationDatasetId = "cal", TestDatasetId = "test" }
            }, ModelJson.Options));
            // Loading with an equal binding finds the fitted policy.
            var fitted = BertFusionPolicy.Load(root, Binding());
            // Both rank A first: 0.5/61 twice, 0.00026 above B.
            var agreeing = Evidence() with { BertScores = new[] { 0.6, 0.3, 0.1 } };
            var accepted = Fuse(agreeing, fitted.Binding, fitted);
            // A scores 1/61, about 0.016393, above the minimum 0.0163, and its margin of about
            // 0.00026 over B is above 0.0002, so the fusion is certified.
            Assert.Equal(("AutoMatch", "CERTIFIED_FUSION_MATCH", "A", "fusion-1", "f1"), (accepted.DecisionStatus, accepted.Reason, accepted.ProcessKey, accepted.ModelId, accepted.VersionId));
            // In the disagreeing evidence A and C tie, so the margin is 0 and A's 0.5/61+0.5/63,
            // about 0.01613, is below the minimum score.
            Assert.Equal("BELOW_ACCEPTANCE_THRESHOLD", Fuse(Evidence(), fitted.Binding, fitted).Reason);
            // Agreeing evidence is still refused when the SVM text profile differs from the
            // binding's.
            Assert.Equal("TEXT_PROFILE_MISMATCH", Fuse(agreeing, fitted.Binding, fitted, svmProfile: "changed").Reason);
            // A binding with different classifier file hashes matches no stored policy and falls
            // back to unfitted.
            Assert.Equal("unfitted", BertFusionPolicy.Load(root, Binding() with { BertFilesSha256 = "other-bert" }).VersionId);
        }
    }
}
