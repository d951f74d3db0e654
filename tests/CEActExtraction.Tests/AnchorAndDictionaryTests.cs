/*
 * Runs format locators with anchors and dictionary patterns through the example host, then calls
 * the OCR reader directly on a hand-built page to check anchor positions and distance logics. Each
 * test gets a fresh instance, so the profile is reloaded and the fields below are looked up again
 * before every test. The tests change the loaded locators and dictionary through their static
 * collections, then run a one-document batch. The result is read off the first export document.
 * The geometric tests skip the host and call SearchRegex with a single anchor.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>Anchors and dictionaries of format locators: through the example host, then the anchor positions and distance logics.</summary>
    public class AnchorAndDictionaryTests
    {
        /// <summary>
        /// Loaded first because field initializers run in declaration order; the locator lookup on
        /// the next line reads the collections that this load fills.
        /// </summary>
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("settings.xml");
        private readonly FormatLocator invoiceNumbers = LocatorsCollection.FormatLocators.Cast<FormatLocator>().Single(l => l.Name == "InvoiceNumbers");
        /// <summary>
        /// Single() throws unless the loaded project holds exactly one dictionary, so the tests
        /// that use it rely on that.
        /// </summary>
        private Guid Suppliers => DatabasesCollection.Dictionaries.Single().Id;

        /// <summary>
        /// Arguments go to BatchProcess.FromArgs as on a command line, for example "--subject", a
        /// subject text and a PDF path. Only the first export document is returned.
        /// </summary>
        private WorkflowDocument Run(params string[] args)
        {
            var batch = BatchProcess.FromArgs(args);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch.AllExportDocuments[0];
        }

        private static IExtractionResult Result(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name);

        /// <summary>The single invoice number, the one with the most anchor weight first.</summary>
        private void SingleBestInvoiceNumber()
        {
            // With HighestFirst and one alternative, the field keeps only the match with the most
            // confidence, so an anchor's extra weight decides which value wins.
            invoiceNumbers.AlternativeSortType = AlternativeSortTypes.HighestFirst;
            profile.ExtractionFields.Cast<ExtractionField>().Single(f => f.Name == "InvoiceNumber").MaxAlternatives = 1;
        }

        [Fact]
        public void ValueNextToAnAnchorWithDefaultSettingsWinsOverTheSamePatternElsewhere()
        {
            SingleBestInvoiceNumber();
            invoiceNumbers.Anchors.Add(new LocatorAnchor { SearchPattern = "Invoiceno" });

            // Both lines match the invoice pattern. Only INV-1001 follows the anchor text, which
            // the test expects to find despite the space in "Invoice no".
            var doc = Run(TestPdf.Write(new[] { "Reference INV-9001", "Invoice no INV-1001 ORD-1" }));

            Assert.Equal("INV-1001", Result(doc, "InvoiceNumber").Value);
        }

        [Fact]
        public void LowestFirstPutsTheValuesInRisingConfidence()
        {
            invoiceNumbers.AlternativeSortType = AlternativeSortTypes.LowestFirst;
            invoiceNumbers.Anchors.Add(new LocatorAnchor { SearchPattern = "Invoiceno" });

            // Three matches, one of them anchored. LowestFirst lists the two unanchored ones first
            // and the anchored INV-1001 last.
            var doc = Run(TestPdf.Write(new[] { "Reference INV-9001", "Invoice no INV-1001 ORD-1", "Copy INV-5001" }));

            Assert.Equal(new[] { "INV-9001", "INV-5001", "INV-1001" }, Result(doc, "InvoiceNumber").Alternatives.Select(a => a.Value));
        }

        [Fact]
        public void DictionaryPatternFindsTheMailsSupplierAndGivesItsReplacement()
        {
            // No file is set up here, so the profile's own dictionary is used. The match in the
            // subject comes back as the entry's replacement, not as the text typed.
            var doc = Run("--subject", "Invoices from globex", TestPdf.Write(new[] { "Invoice INV-1001 ORD-1" }));

            Assert.Equal("Globex Ltd", Result(doc, "Supplier").Value);
        }

        [Fact]
        public void RegexDictionaryReplacesTheEntryInsideTheMatch()
        {
            // A dictionary line is written as entry;replacement. In Regex mode the entry part is
            // itself a regular expression.
            var dictionary = (Dictionary)DatabasesCollection.Dictionaries.Single();
            dictionary.ConnectionString = Path.GetTempFileName();
            File.WriteAllText(dictionary.ConnectionString, @"acme-\d;ACME Corporation");
            dictionary.DictionaryType = Dictionary.DictionaryTypes.Regex;
            // In the tests, §§ in a search pattern stands for any entry of the dictionary.
            LocatorsCollection.FormatLocators.Single(l => l.Name == "Supplier").Patterns[0].SearchPattern = "Ref §§";

            // "Ref ACME-1" is matched by "Ref §§" with acme-\d regardless of case. The test
            // expects the entry part to become the replacement and the rest to come back as "ref".
            var doc = Run("--subject", "Invoice Ref ACME-1", TestPdf.Write(new[] { "Invoice INV-1001 ORD-1" }));

            Assert.Equal("ref ACME Corporation", Result(doc, "Supplier").Value);
        }

        [Theory]
        [InlineData("from §§", "from ACME UK Ltd")]
        [InlineData(@"(?<=§§)\s\d+", "4711")]
        public void WordListEntryWithBracketsIsMatchedAsWritten(string searchPattern, string expected)
        {
            var dictionary = DatabasesCollection.Dictionaries.Single();
            dictionary.ConnectionString = Path.GetTempFileName();
            File.WriteAllText(dictionary.ConnectionString, "Acme (UK);ACME UK Ltd");
            LocatorsCollection.FormatLocators.Single(l => l.Name == "Supplier").Patterns[0].SearchPattern = searchPattern;

            var doc = Run("--subject", "Invoice from Acme (UK) 4711", TestPdf.Write(new[] { "Invoice INV-1001 ORD-1" }));

            Assert.Equal(expected, Result(doc, "Supplier").Value);
        }

        [Theory]
        [InlineData(Dictionary.DictionaryTypes.Fixed)]
        [InlineData(Dictionary.DictionaryTypes.Regex)]
        public void EntryOnlyFollowingTheMatchLeavesTheMatchAsItIs(Dictionary.DictionaryTypes type)
        {
            ((Dictionary)DatabasesCollection.Dictionaries.Single()).DictionaryType = type;
            // The entry sits only in the lookahead, so the match is the digits alone and nothing
            // in it is replaced. The test expects this for both dictionary types.
            LocatorsCollection.FormatLocators.Single(l => l.Name == "Supplier").Patterns[0].SearchPattern = @"\d+(?= §§)";

            var doc = Run("--subject", "Invoice 4711 Initech", TestPdf.Write(new[] { "Invoice INV-1001 ORD-1" }));

            Assert.Equal("4711", Result(doc, "Supplier").Value);
        }

        [Fact]
        public void ReplacementLineWithoutValueGivesItsKeyAndAFailedLoadIsReadAgain()
        {
            var dictionary = (Dictionary)DatabasesCollection.Dictionaries.Single();
            // A fresh GUID name makes sure the file does not exist, so the first run throws
            // FileNotFoundException.
            dictionary.ConnectionString = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            var pdf = TestPdf.Write(new[] { "Invoice INV-1001 ORD-1" });
            Assert.Throws<FileNotFoundException>(() => Run("--subject", "Invoices from globex", pdf));

            // The file appears later with an older time, as a restored copy would.
            File.WriteAllLines(dictionary.ConnectionString, new[] { "Initech", "Globex;Globex Ltd" });
            // The file's time is set earlier than the failed attempt, and the next run is still
            // expected to read it.
            File.SetLastWriteTime(dictionary.ConnectionString, DateTime.Now.AddHours(-1));

            // The line without a separator is expected to return its own key as the value.
            Assert.Equal("Globex Ltd", Result(Run("--subject", "Invoices from globex", pdf), "Supplier").Value);
            Assert.Equal("Initech", Result(Run("--subject", "Invoices from initech", pdf), "Supplier").Value);
        }

        [Fact]
        public void DictionaryAnchorMarksTheValueNextToAnyOfItsEntries()
        {
            SingleBestInvoiceNumber();
            // W means the anchor stands west of the value. Any dictionary entry to the left of a
            // number on its row counts as the anchor, so the number next to the supplier name
            // wins.
            invoiceNumbers.Anchors.Add(new LocatorAnchor { SearchPattern = "§§", DictionaryId = Suppliers, AnchorPositions = new List<AnchorPositions> { AnchorPositions.W } });

            var doc = Run(TestPdf.Write(new[] { "Other INV-9001", "Initech INV-1001 ORD-1" }));

            Assert.Equal("INV-1001", Result(doc, "InvoiceNumber").Value);
        }

        [Fact]
        public void DictionaryExcludePatternDropsValuesHoldingAnEntry()
        {
            // The widened pattern takes the word before the number into the match, so the exclude
            // pattern can see the supplier word.
            invoiceNumbers.Patterns[0].SearchPattern = @"\w+ INV-\d{4}";
            invoiceNumbers.ExcludePatterns.Add(new Pattern(true) { SearchPattern = "§§", DictionaryId = Suppliers });

            var doc = Run(TestPdf.Write(new[] { "ACME INV-1001 ORD-1", "Other INV-9001" }));

            // The first line's match contains a dictionary entry and is dropped. Only the line
            // whose leading word is not an entry is left.
            Assert.Equal(new[] { "Other INV-9001" }, Result(doc, "InvoiceNumber").Alternatives.Select(a => a.Value));
        }

        [Fact]
        public void MissingDictionaryFileIsReportedByValidation()
        {
            // A relative name that does not exist makes the dictionary file unreachable. The test
            // expects exactly one error, naming the dictionary.
            DatabasesCollection.Dictionaries.Single().ConnectionString = "missing.txt";

            var problem = Assert.Single(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);
            Assert.Equal(("Suppliers", "Dictionary file path not set or cannot be accessed"), (problem.ObjectName, problem.Message));
        }

        /// <summary>
        /// A page with the anchor LBL in the middle and one candidate on each side of it; a candidate is named after
        /// where the anchor stands from it (pW: the anchor is west of it), pFar lies far right on the anchor's row and
        /// pFarNW far right and below it.
        /// </summary>
        private static readonly OcrResult Page = new OcrResult
        {
            Pages = { new OcrPage { Lines = {
                Word("LBL", 0.40, 0.40, 0.10), Word("pW", 0.55, 0.40), Word("pE", 0.25, 0.40), Word("pN", 0.40, 0.45), Word("pS", 0.40, 0.35),
                Word("pNW", 0.55, 0.45), Word("pNE", 0.25, 0.45), Word("pSW", 0.55, 0.35), Word("pSE", 0.25, 0.35), Word("pFar", 0.90, 0.40), Word("pFarNW", 0.90, 0.60) } } },
        };

        /// <summary>
        /// Each word is its own OCR line with a fixed height of 0.02. The width defaults to 0.05;
        /// LBL is given 0.10, so it spans 0.40 to 0.50.
        /// </summary>
        private static OcrLine Word(string text, double left, double top, double width = 0.05) =>
            new OcrLine { Words = { new OcrWord { Text = text, Left = left, Top = top, Width = width, Height = 0.02 } } };

        /// <summary>The candidates that the anchor LBL adds its weight to.</summary>
        private static string[] Anchored(LocatorAnchor anchor)
        {
            // The anchor's text is always overwritten with LBL, so callers set only positions and
            // distances.
            anchor.SearchPattern = "LBL";
            // Every match starts at the pattern's weight of 50. The filter below keeps only the
            // values whose confidence the anchor raised above that.
            var values = new OcrReader().SearchRegex(Page, new List<IExtractionPattern> { new Pattern { Enabled = true, SearchPattern = @"p\w+|LBL", Weight = 50 } },
                new Region(), new List<LocatorAnchor> { anchor }, "", new List<IExtractionPattern>(), true, 0);
            return values.Where(a => a.Confidence > 50).Select(a => a.Value).ToArray();
        }

        [Theory]
        [InlineData(AnchorPositions.Both, "pW", "pN")]
        [InlineData(AnchorPositions.N, "pN")]
        [InlineData(AnchorPositions.S, "pS")]
        [InlineData(AnchorPositions.E, "pE")]
        [InlineData(AnchorPositions.W, "pW")]
        [InlineData(AnchorPositions.NW, "pNW")]
        [InlineData(AnchorPositions.NE, "pNE")]
        [InlineData(AnchorPositions.SW, "pSW")]
        [InlineData(AnchorPositions.SE, "pSE")]
        [InlineData(AnchorPositions.C, "LBL")]
        public void AnchorPositionTellsWhereTheAnchorStandsFromTheValue(AnchorPositions position, params string[] expected)
        {
            // Both is expected to mark the value with the anchor to its west or north. C marks
            // only LBL itself, since LBL also matches the value pattern.
            var anchor = new LocatorAnchor { AnchorPositions = new List<AnchorPositions> { position }, AnchorDistanceX = 20, AnchorDistanceY = 10 };

            Assert.Equal(expected, Anchored(anchor));
        }

        [Theory]
        [InlineData(AnchorDistanceLogic.Soft, "pW")]
        [InlineData(AnchorDistanceLogic.Or, "pW")]
        [InlineData(AnchorDistanceLogic.Equal, "pW")]
        [InlineData(AnchorDistanceLogic.LessThan, "pFar")]
        [InlineData(AnchorDistanceLogic.LessThan, "pFarNW", AnchorPositions.NW)]
        public void DistanceLogicComparesTheGapWithTheAnchorDistance(AnchorDistanceLogic logic, string expected, AnchorPositions position = AnchorPositions.W)
        {
            // With AnchorDistanceX 15, Soft, Or and Equal keep the near pW, 0.05 right of LBL's
            // right edge at 0.50. LessThan instead keeps pFar, 0.40 away on the same row, and
            // pFarNW when the position is NW.
            var anchor = new LocatorAnchor { AnchorPositions = new List<AnchorPositions> { position }, AnchorDistanceX = 15, AnchorDistanceLogic = logic };

            Assert.Equal(new[] { expected }, Anchored(anchor));
        }
    }
}
