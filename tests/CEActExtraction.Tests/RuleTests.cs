/*
 * Checks rules the extraction jobs depend on. Each test builds its own input: an XML node for the
 * settings loaders, page strings for the page generator, or generated PDFs. The PDFs run through
 * the sample project settings.xml by ExtractionHost.LoadProject and ExtractionHost.Run. The region
 * and copy tests read and change locators in the static LocatorsCollection after loading the
 * project.
 */
using System.Xml;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>Rules the extraction jobs rest on: settings loading, page and zone selection, PDF text, copies.</summary>
    public class RuleTests
    {
        [Fact]
        public void SettingsLoaderGivesDefaultsForMissingOptionalElementsAndThrowsForRequiredOnes()
        {
            // The node has Name, On and Count but no Missing element, so every lookup of Missing
            // takes the absent-element path.
            var node = new XmlDocument { InnerXml = "<Field><Name>A</Name><On>True</On><Count>3</Count></Field>" }.DocumentElement;

            Assert.Equal(("A", true, 3), (node.LoadString("Name", false), node.LoadBoolean("On", false), node.LoadInteger("Count", false)));
            // With the second argument true, an absent element gives the type's default: empty
            // string, false, 0 or Guid.Empty.
            Assert.Equal(("", false, 0, Guid.Empty), (node.LoadString("Missing", true), node.LoadBoolean("Missing", true), node.LoadInteger("Missing", true), node.LoadGuid("Missing", true)));
            // With it false, the same absent element throws, and the thrown type is exactly
            // Exception.
            Assert.Throws<Exception>(() => node.LoadString("Missing", false));
            // A present element whose text does not parse still throws when optional; the message
            // names the setting, its parent element and the bad value.
            Assert.Equal("Setting 'Name' in 'Field' has an invalid value 'A'", Assert.Throws<Exception>(() => node.LoadBoolean("Name", true)).Message);
        }

        /// <summary>
        /// Worked rows: 1-N of 5 pages with step 0 gives every page and step 2 every other page
        /// from page 1; 2-3 with step 1 gives both pages; page 4 of a 3-page document gives
        /// nothing.
        /// </summary>
        [Theory]
        [InlineData("1-N", 5, 0, new[] { 1, 2, 3, 4, 5 })]
        [InlineData("1-N", 5, 2, new[] { 1, 3, 5 })]
        [InlineData("2-3", 5, 1, new[] { 2, 3 })]
        [InlineData("4", 3, 1, new int[0])]
        public void SearchablePagesSelectOneBasedPagesWithinTheDocument(string pages, int count, int step, int[] expected)
        {
            Assert.Equal(expected, ProcessPagesGenerator.GenerateProcessPages(pages, count, step));
        }

        [Fact]
        public void RegionLimitsTheSearchToItsPagesAndZone()
        {
            var profile = ExtractionHost.LoadProject("settings.xml");
            var region = LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbers").Region;
            // Only page 2 is searched, so INV-1001 on page 1 is never found.
            region.SearchablePages = "2";
            // The height keeps INV-2001 on the first line of page 2 inside the zone and INV-2002
            // on its nineteenth line outside it.
            region.Height = 50;
            var pdf = TestPdf.Write(new[] { "INV-1001 ORD-1" }, new[] { "INV-2001", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "INV-2002" });
            var batch = new BatchProcess(new[] { pdf }, false);

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            var result = batch.AllExportDocuments[0].ExtractionResults.Results.Single(r => r.ExtractionField.Name == "InvoiceNumber");
            // The single alternative has PageIndex 1, because alternatives count pages from 0
            // while SearchablePages counts from 1.
            Assert.Equal(new[] { ("INV-2001", 1) }, result.Alternatives.Select(a => (a.Value, a.PageIndex)));
        }

        [Fact]
        public void PdfTextOfLongDocumentsKeepsEveryPageInOrderWithWordBoxesAsPageFractions()
        {
            // Seven pages, each with a top line and a next line, so the order and the position of
            // every page can be checked.
            var pages = Enumerable.Range(1, 7).Select(i => new[] { $"Page {i} top", $"Page {i} next" }).ToArray();

            var ocr = new PdfReader().ExtractWords(TestPdf.Write(pages), true);

            // Pages come back in document order with zero-based indexes 0 to 6.
            Assert.Equal(Enumerable.Range(0, 7), ocr.Pages.Select(p => p.PageIndex));
            Assert.Equal(Enumerable.Range(1, 7).Select(i => $"Page {i} top"), ocr.Pages.Select(p => p.Lines[0].Text));
            var (top, next) = (ocr.Pages[6].Lines[0], ocr.Pages[6].Lines[1]);
            // Line boxes are fractions of the page between 0 and 1, and the first line ends above
            // the point where the second begins.
            Assert.True(top.Left > 0 && top.Right < 1 && top.Top > 0 && top.Bottom < next.Top && next.Bottom < 1);
            Assert.Equal(6, top.PageIndex);
        }

        [Fact]
        public void ExecutedLocatorsAreKeptAsIndependentCopies()
        {
            var profile = ExtractionHost.LoadProject("settings.xml");
            // With this set, each exported document keeps the locators that ran on it.
            profile.IsRetainExecutedLocators = true;
            var batch = new BatchProcess(new[] { TestPdf.Write(new[] { "INV-1001 ORD-1 USD" }) }, false);

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            var original = LocatorsCollection.FormatLocators.Single(l => l.Name == "InvoiceNumbers");
            var copy = Assert.IsType<FormatLocator>(batch.AllExportDocuments[0].ExecutedLocators.Single(l => l.Id == original.Id));
            Assert.NotSame(original, copy);
            Assert.Equal(original.Patterns[0].SearchPattern, copy.Patterns[0].SearchPattern);
            // Changing the copy's pattern leaves the locator in LocatorsCollection unchanged, so
            // the copy does not share its Patterns items.
            copy.Patterns[0].SearchPattern = "changed";
            Assert.NotEqual("changed", original.Patterns[0].SearchPattern);
        }
    }
}
