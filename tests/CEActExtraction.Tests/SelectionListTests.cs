/*
 * Checks the rule-based selection list two ways: end to end on the sample project, and through the
 * matcher's rules on small inline catalogs. The end-to-end tests run the loaded profile over the
 * four sample PDFs with ExtractionHost and read each document's result values by field name. Other
 * tests change the one SelectionListLocator held in the static LocatorsCollection before running,
 * so they depend on the constructor's fresh project load for their starting state. The matcher
 * tests deserialize a catalog and an optional preselection JSON and match a one-page document
 * directly. Golden set loading and splitting are checked on CSV files written to the temp folder.
 */
using System.Text.Json;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The rule-based selection list on the sample project selectionlist.xml, then the matcher's rules.</summary>
    public class SelectionListTests
    {
        /// <summary>
        /// Full paths are resolved against the current directory, where the sample PDFs sit in a
        /// selectionlist folder. The order matters because the first test compares its results
        /// position by position.
        /// </summary>
        private static readonly string[] Pdfs = new[] { "aanstelling-jansen.pdf", "begroting-2025.pdf", "omgevingsvergunning-dakkapel.pdf", "recept-appeltaart.pdf" }
            .Select(name => Path.GetFullPath(Path.Combine("selectionlist", name))).ToArray();

        /// <summary>
        /// xUnit builds a new instance for every test, so each test loads the project again and
        /// starts from the settings in the file.
        /// </summary>
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("selectionlist.xml");

        /// <summary>
        /// Single throws when the project holds no selection list locator or more than one, so a
        /// test can never change the wrong locator.
        /// </summary>
        private static SelectionListLocator Locator => LocatorsCollection.SelectionListLocators.Cast<SelectionListLocator>().Single();

        /// <summary>
        /// The GUID makes each folder unique, so repeated or parallel runs never read each other's
        /// files; the folder itself is not created here.
        /// </summary>
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid());

        /// <summary>
        /// Runs the whole loaded profile over the given files and returns the batch, whose
        /// documents then carry the extraction results.
        /// </summary>
        private BatchProcess Run(params string[] files)
        {
            var batch = new BatchProcess(files, false);
            // A Progress with no handler simply drops the run's progress reports.
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch;
        }

        /// <summary>
        /// Throws unless the document has exactly one result for the named field; a field that
        /// exists but found nothing yields its empty value.
        /// </summary>
        private static string Value(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name).Value;

        [Fact]
        public void EachDocumentGetsItsProcessSelectionListAndValuationAndOneFittingNoneIsUnmatched()
        {
            // One export document per PDF, in the order of Pdfs.
            var docs = Run(Pdfs).AllExportDocuments;

            var found = docs.Select(d => (Value(d, "ProcessKey"), Value(d, "SelectionList"), Value(d, "ValuationAction"), Value(d, "RetentionPeriod"), Value(d, "DecisionStatus")));
            // The three matched documents come from the same list; the Preserve one has an empty
            // retention period, and the fourth fits no process, so every value is empty and its
            // status is Unmatched.
            Assert.Equal(new[]
            {
                ("GEM-1.1", "Selectielijst gemeenten (voorbeeld)", "Destroy", "10 jaar", "AutoMatch"),
                ("GEM-2.1", "Selectielijst gemeenten (voorbeeld)", "Preserve", "", "AutoMatch"),
                ("GEM-3.1", "Selectielijst gemeenten (voorbeeld)", "Destroy", "20 jaar", "AutoMatch"),
                ("", "", "", "", "Unmatched"),
            }, found);
        }

        [Fact]
        public void DiagnosticsFolderReceivesCsvAndJsonLinesOfTheRun()
        {
            var folder = NewFolder();
            // The diagnostic settings are changed on the freshly loaded locator before the run, so
            // only this test writes into the new folder.
            Locator.DiagnosticOutputDirectory = folder;
            // Both asks for a CSV file and a JSON Lines file, which the count of two below
            // confirms.
            Locator.DiagnosticOutputMode = SelectionListDiagnosticOutputMode.Both;

            Run(Pdfs[2]);

            // The two names differ only in extension, and "csv" sorts before "jsonl", so files[0]
            // is the CSV and files[1] the JSON Lines file.
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
            Assert.Equal(2, files.Count);
            // Each name has a compact UTC timestamp, a fixed 32-character part and a 32-character
            // lowercase hex part.
            Assert.All(files, name => Assert.Matches(@"^selectionlist-\d{8}T\d{9}Z-aaaaaaaa000000000000000000000101-[0-9a-f]{32}\.(csv|jsonl)$", name));
            // Only one document was run, so the JSON Lines file holds exactly one line.
            var line = JsonDocument.Parse(File.ReadAllLines(Path.Combine(folder, files[1])).Single()).RootElement;
            Assert.Equal("GEM-3.1", line.GetProperty("ProcessKey").GetString());
            // Row [1] skips the CSV header; fields are quoted and separated by semicolons: file
            // name, an empty field, status, then process key.
            Assert.Contains("\"omgevingsvergunning-dakkapel.pdf\";\"\";\"AutoMatch\";\"GEM-3.1\"", File.ReadAllLines(Path.Combine(folder, files[0]))[1]);
        }

        [Fact]
        public void MissingCatalogIsReportedByValidationWithTheLoadersMessage()
        {
            // A relative path to a file that doesn't exist, resolved like the sample's other
            // paths.
            Locator.CatalogPath = "selectionlist/missing.json";

            // Only Error-weight results count, so warnings from other items don't break the
            // Single.
            var problem = Assert.Single(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);
            // The message is the locator type name followed by the loader's own exception text,
            // which names the missing file.
            Assert.StartsWith("SelectionListLocator: Could not find file", problem.Message);
            Assert.Contains("missing.json", problem.Message);
        }

        [Fact]
        public void TestRunOverTheGoldenSetWritesResultsEvaluationAndConfusion()
        {
            var locator = Locator;
            locator.DiagnosticOutputDirectory = NewFolder();
            locator.DiagnosticOutputMode = SelectionListDiagnosticOutputMode.Both;
            // The catalog and golden set are loaded as the locator would, and the golden set's
            // keys are checked against that catalog.
            var catalog = SelectionListCatalogLoader.Load(locator.ResolvePath(locator.CatalogPath));
            var golden = SelectionListGoldenSet.Load(locator.ResolvePath(locator.GoldenSetPath), catalog.Catalog);
            // The filter keeps golden rows whose expected process key matches ^GEM-; the unmatched
            // sample's row has no such key, so 3 of the 4 PDFs are selected.
            var filter = new SelectionListTestFilter(golden, "^GEM-");
            // The documents are only wrapped in a batch; nothing is extracted until Execute below.
            var all = new BatchProcess(Pdfs, false).AllExportDocuments;
            var selected = all.Where(d => filter.Includes(d.OriginalFileName)).ToList();

            string folder;
            // The diagnostic run stays open while the documents are executed, and using disposes
            // it once Complete has written the folder.
            using (var run = locator.CreateDiagnosticRun())
            {
                // Each document goes through Execute on its own, within the open run.
                selected.ForEach(doc => locator.Execute(null, new List<WorkflowDocument> { doc }, 1, null, CancellationToken.None));
                // The counts traced: 3 selected and 4 − 3 = 1 filtered out, which run.json reports
                // as FilteredOutDocumentRecords.
                folder = run.Complete(golden, selected.Count, all.Count - selected.Count, "^GEM-");
            }

            // A test run writes six files, compared here after sorting by name.
            Assert.Equal(new[] { "confusion.csv", "evaluation.json", "per-class.csv", "results.csv", "results.jsonl", "run.json" },
                Directory.GetFiles(folder).Select(Path.GetFileName).Order());
            var summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "evaluation.json"))).RootElement.GetProperty("Summary");
            // All three selected documents are evaluated, and every process and valuation is
            // correct, so both accuracies are 1.0.
            Assert.Equal(3, summary.GetProperty("Count").GetInt32());
            Assert.Equal(1.0, summary.GetProperty("ProcessAccuracy").GetDouble());
            Assert.Equal(1.0, summary.GetProperty("ValuationAccuracy").GetDouble());
            // After the header, each confusion row is expected key;found key;count, one row per
            // pair, each found once.
            Assert.Equal(new[] { "\"GEM-1.1\";\"GEM-1.1\";1", "\"GEM-2.1\";\"GEM-2.1\";1", "\"GEM-3.1\";\"GEM-3.1\";1" },
                File.ReadAllLines(Path.Combine(folder, "confusion.csv")).Skip(1));
            var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "run.json"))).RootElement;
            Assert.Equal(1, manifest.GetProperty("FilteredOutDocumentRecords").GetInt32());
        }

        [Fact]
        public void SplitOfTheGoldenSetWritesTrainingAndTestCsvs()
        {
            var locator = Locator;
            var catalog = SelectionListCatalogLoader.Load(locator.ResolvePath(locator.CatalogPath)).Catalog;
            // The reader returns a file's text: a fresh locator using existing OCR reads its
            // pages, and the page texts are joined with newlines, so the split can compare
            // document texts.
            var reader = SelectionListGoldenSplit.DocumentReader(Pdfs, null, file => string.Join("\n",
                new SelectionListLocator { LocatorOcrType = LocatorOcrTypes.OcrExisting }
                    .ReadModelPages(new BatchProcess(new[] { file }, false).AllExportDocuments[0], null, 0, null, CancellationToken.None, null, false).Values));
            var folder = NewFolder();

            // Passing the catalog lets the split know the processes and check the golden rows
            // against them.
            var plan = SelectionListGoldenSplit.Create(locator.ResolvePath(locator.GoldenSetPath), 50, CancellationToken.None, reader, catalog);
            plan.Write(folder, CancellationToken.None);

            // TextChecked becomes true because a text reader was given.
            Assert.True(plan.TextChecked);
            // Each process has one document, so it stays in training; the unmatched one is test only.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, "GoldenSet.training.csv")).Length - 1);
            // Row [1] is the first data row after the header: file name, the unmatched marker as
            // the key, an empty field, then the row's note.
            Assert.Equal("recept-appeltaart.pdf;__SELECTIONLIST_UNMATCHED__;;past in geen proces", File.ReadAllLines(Path.Combine(folder, "GoldenSet.test.csv"))[1]);
            Assert.True(File.Exists(Path.Combine(folder, "split-manifest.json")));
        }

        [Fact]
        public void ReadModelPagesOfAFreshInstanceKeepsTheSearchablePagesUnlessTheyAreIgnored()
        {
            // Three pages with one word each, so page numbers and texts are easy to tell apart.
            var doc = new BatchProcess(new[] { TestPdf.Write(new[] { "Eerste" }, new[] { "Tweede" }, new[] { "Derde" }) }, false).AllExportDocuments[0];
            // SearchablePages 2-N limits reading to page 2 through the last page.
            var reader = new SelectionListLocator { LocatorOcrType = LocatorOcrTypes.OcrExisting, Region = new Region { SearchablePages = "2-N" } };

            // The last argument false keeps the Region's page limit, while true, two lines down,
            // ignores it.
            var restricted = reader.ReadModelPages(doc, null, 0, null, CancellationToken.None, null, false);
            var all = reader.ReadModelPages(doc, null, 0, null, CancellationToken.None, null, true);

            // Keys are 1-based page numbers, so 2-N on three pages gives pages 2 and 3.
            Assert.Equal(new[] { 2, 3 }, restricted.Keys);
            Assert.Equal("Derde", restricted[3]);
            Assert.Equal(new[] { "Eerste", "Tweede", "Derde" }, all.Values);
        }

        [Fact]
        public void WeakEvidenceIsUnmatchedWithoutSuggestionAndOneSignalOnlyAsksForReview()
        {
            var locator = Locator;
            // Only a header line, with no process signal at all.
            var weak = new BatchProcess(new[] { TestPdf.Write(new[] { "Gemeente Voorbeeld" }) }, false).AllExportDocuments;
            // The header plus one sentence, which gives a single signal that points to GEM-2.1.
            var single = new BatchProcess(new[] { TestPdf.Write(new[] { "Gemeente Voorbeeld", "Bijgaand ontvangt u de programmabegroting." }) }, false).AllExportDocuments;

            locator.Execute(null, weak, 1, null, CancellationToken.None);
            // Results holds exactly one entry after each Execute, so every call replaces the
            // previous call's results.
            var unmatched = Assert.IsType<SelectionListLocatorResult>(Assert.Single(locator.Results));
            locator.Execute(null, single, 1, null, CancellationToken.None);
            var review = Assert.IsType<SelectionListLocatorResult>(Assert.Single(locator.Results));

            Assert.Equal(SelectionListDecisionStatus.Unmatched, unmatched.DecisionStatus);
            Assert.Equal("__SELECTIONLIST_UNMATCHED__", unmatched.Type);
            // Below the review threshold, no process is even suggested.
            Assert.Null(unmatched.SuggestedProcessKey);
            Assert.Contains("BelowReviewThreshold", unmatched.DecisionReasons);
            Assert.Equal(SelectionListDecisionStatus.Review, review.DecisionStatus);
            // Review leaves ProcessKey empty and gives the best candidate only as
            // SuggestedProcessKey, and the valuation is not resolved.
            Assert.Null(review.ProcessKey);
            Assert.Equal("GEM-2.1", review.SuggestedProcessKey);
            Assert.Equal(SelectionListValuationStatus.InsufficientEvidence, review.ValuationStatus);
        }

        // The matcher's rules on a small catalog: list A with two processes of the same title, list
        // B with a permit.
        private const string Catalog = """
            { "Processes": [
              { "ProcessKey": "A-1", "SelectionListId": "A", "Official": { "Title": "subsidie aanvraag" } },
              { "ProcessKey": "A-2", "SelectionListId": "A", "Official": { "Title": "subsidie aanvraag" } },
              { "ProcessKey": "B-1", "SelectionListId": "B", "Official": { "Title": "vergunning aanvraag" } } ] }
            """;

        /// <summary>
        /// Builds a matcher from the catalog JSON and the optional preselection JSON;
        /// case-insensitive property names let the JSON's casing differ from the classes. A null
        /// preselection gives the matcher no preselection catalog. The text is both page 1 and the
        /// page1 channel.
        /// </summary>
        private static SelectionListMatchResult Match(string preselection, string text, string catalog = Catalog)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var matcher = new SelectionListMatcher(JsonSerializer.Deserialize<SelectionListCatalog>(catalog, options),
                preselection == null ? null : JsonSerializer.Deserialize<SelectionListPreselectionCatalog>(preselection, options));
            return matcher.Match(new SelectionListDocument { Pages = new Dictionary<int, string> { [1] = text }, Channels = new Dictionary<string, string> { ["page1"] = text } });
        }

        [Fact]
        public void PreselectionBoostRaisesItsProcessAboveAnEqualOne()
        {
            // One rule: if the text holds "beschikking", process A-2 gets weight 3.
            const string boost = """{ "Rules": [ { "RuleId": "R", "Signals": [ { "SignalId": "s", "Value": "beschikking" } ], "Targets": [ { "ProcessKey": "A-2", "Weight": 3 } ] } ] }""";

            var without = Match(null, "beschikking op uw subsidie aanvraag");
            var with = Match(boost, "beschikking op uw subsidie aanvraag");

            // A-1 and A-2 have the same title, so they score alike, and without a boost A-1 ranks
            // first.
            Assert.Equal("A-1", without.Candidates[0].Process.ProcessKey);
            Assert.Equal("A-2", with.Candidates[0].Process.ProcessKey);
            // The rule's weight of 3 appears on the candidate as its PreselectionScore, together
            // with evidence named after the rule.
            Assert.Equal(3, with.Candidates[0].PreselectionScore);
            Assert.Contains(with.Candidates[0].Evidence, e => e.SignalId == "preselection:R");
        }

        [Fact]
        public void PreselectionHardFilterKeepsOnlyTheProcessesOfItsList()
        {
            // The signal reaches the threshold of 1 and the rule allows a hard filter, so only
            // processes of list B stay candidates.
            const string filter = """
                { "Scoring": { "HardFilterThreshold": 1 },
                  "Rules": [ { "RuleId": "R", "AllowHardFilter": true, "Signals": [ { "SignalId": "s", "Value": "omgevingsloket" } ], "Targets": [ { "SelectionListId": "B" } ] } ] }
                """;

            // The text names both a subsidy and a permit, so both lists would fit without the
            // filter.
            var match = Match(filter, "omgevingsloket: aanvraag voor subsidie en vergunning");

            Assert.True(match.Preselection.HardFilterApplied);
            Assert.Equal(new[] { "B-1" }, match.Candidates.Select(c => c.Process.ProcessKey));
            // The dropped A processes are still listed in the diagnostics, marked with the
            // PreselectionFilter stage.
            Assert.All(match.ProcessDiagnostics.Where(d => d.ProcessKey.StartsWith("A-")), d => Assert.Equal("PreselectionFilter", d.Stage));
        }

        [Fact]
        public void BestCandidateValuationFollowsTheSignalGroupsFound()
        {
            // One process with an example text and a positive signal in group "bezwaar". The
            // Preserve rule needs that group, and the Destroy rule (5 jaar) needs it absent.
            // Exactly one valuation rule therefore applies to any text.
            const string catalog = """
                { "Scoring": { "ScoreNormalization": 1 }, "Processes": [
                  { "ProcessKey": "A-1", "SelectionListId": "A", "Official": { "Title": "subsidie aanvraag", "Examples": [ "beslissing" ] },
                    "Enrichment": { "PositiveSignals": [ { "SignalId": "bezwaar", "Value": "bezwaar", "Group": "bezwaar" } ] },
                    "ValuationRules": [
                      { "RuleId": "A-1-B", "Action": "Preserve", "Raw": "B", "Conditions": { "AllSignalGroups": [ "bezwaar" ] } },
                      { "RuleId": "A-1-V", "Action": "Destroy", "Raw": "V, 5 jaar", "Period": "5 jaar", "Conditions": { "NoneSignalGroups": [ "bezwaar" ] } } ] } ] }
                """;

            var objection = Match(null, "bezwaar tegen de beslissing op de subsidie aanvraag", catalog);
            var plain = Match(null, "beslissing op de subsidie aanvraag", catalog);

            // The text holds the signal, so the AllSignalGroups rule is chosen.
            Assert.Equal((SelectionListDecisionStatus.AutoMatch, SelectionListValuationStatus.Resolved, "A-1-B"), (objection.DecisionStatus, objection.ValuationStatus, objection.ValuationRule?.RuleId));
            // Without the signal only the NoneSignalGroups rule applies.
            Assert.Equal((SelectionListDecisionStatus.AutoMatch, SelectionListValuationStatus.Resolved, "A-1-V"), (plain.DecisionStatus, plain.ValuationStatus, plain.ValuationRule?.RuleId));
        }

        [Fact]
        public void GoldenSetErrorsAreReportedTogetherWithTheirLines()
        {
            var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(Catalog, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var csv = Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid() + ".csv");
            File.WriteAllText(csv, "FileName;ExpectedProcessKey;ExpectedDecisionStatus\na.pdf;A-1;AutoMatch\nb.pdf;X-9;\n;A-2;\nc.pdf;B-1;Maybe\n");

            // Loading doesn't stop at the first bad row; every problem is collected into one
            // InvalidDataException.
            var ex = Assert.Throws<InvalidDataException>(() => SelectionListGoldenSet.Load(csv, catalog));

            // The message has one header line, then one "- Line n:" entry per bad row, in file
            // order and split by Environment.NewLine.
            Assert.Equal(new[] { "Golden set CSV is invalid:", "- Line 3: unknown ExpectedProcessKey 'X-9'.", "- Line 4: FileName is required.", "- Line 5: invalid ExpectedDecisionStatus 'Maybe'." },
                ex.Message.Split(Environment.NewLine));
        }

        [Fact]
        public void SplitKeepsRowsOfOneGroupAndIdenticalTextsOnOneSide()
        {
            var csv = Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid() + ".csv");
            // a1 and a2 share the group dossier-1; the other six rows have no group.
            File.WriteAllText(csv, "FileName;ExpectedProcessKey;GroupId\n" + string.Join("\n",
                "a1.pdf;A-1;dossier-1", "a2.pdf;A-1;dossier-1", "a3.pdf;A-1;", "a4.pdf;A-1;", "b1.pdf;B-1;", "b2.pdf;B-1;", "b3.pdf;B-1;", "b4.pdf;B-1;"));
            // b1 and b3 hold the same text, written differently.
            string Text(SelectionListGoldenSplit.Document doc) => doc.FileName switch { "b1.pdf" => "Een  Vergunning", "b3.pdf" => "een vergunning", _ => doc.FileName };

            // No catalog is given here, so the rows are split only by group and by text.
            var plan = SelectionListGoldenSplit.Create(csv, 50, CancellationToken.None, Text);
            var folder = NewFolder();
            plan.Write(folder, CancellationToken.None);

            var test = File.ReadAllLines(Path.Combine(folder, "GoldenSet.test.csv")).Skip(1).Select(line => line.Split(';')[0]).ToList();
            // Grouped rows are never split: a1 and a2 land on the same side.
            Assert.Equal(test.Contains("a1.pdf"), test.Contains("a2.pdf"));
            // The texts of b1 and b3 differ only in case and spacing, yet they land on the same
            // side.
            Assert.Equal(test.Contains("b1.pdf"), test.Contains("b3.pdf"));
            // The range allows for whole groups and identical texts moving together, so the test
            // side of the 8 rows is 2 to 6.
            Assert.InRange(plan.TestCount, 2, 6);
        }
    }
}
