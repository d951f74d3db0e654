/*
 * Writes a PDF with a real text layer through PdfPig's builder: each inner array becomes one A4
 * page, its lines set in 12-point Helvetica at x 60, and the built bytes go to a new temporary
 * file whose path is returned.
 */
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace CEActExtraction.Tests
{
    /// <summary>Writes PDFs with a text layer: one page per array, one line per string, top down.</summary>
    public static class TestPdf
    {
        public static string Write(params string[][] pages)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var lines in pages)
            {
                var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
                // PDF y counts up from the bottom, so lines run down the page; the fourth line
                // sits at 780 - 3 * 24 = 708.
                double y = 780;
                foreach (var line in lines)
                {
                    page.AddText(line, 12, new PdfPoint(60, y), font);
                    y -= 24;
                }
            }
            var path = Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid() + ".pdf");
            File.WriteAllBytes(path, builder.Build());
            return path;
        }
    }
}
