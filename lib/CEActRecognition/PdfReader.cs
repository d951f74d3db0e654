using CECommon.Structures;
using UglyToad.PdfPig.Content;

namespace CEActRecognition
{
    /// <summary>Reads the text layer of PDF pages into OCR pages, lines and words.</summary>
    public class PdfReader
    {
        /// <summary>
        /// Appends one page per PDF page, with PageIndex = pageIndexOffset + its 1-based position,
        /// and words (in reading order, line by line) and lines whose boxes are fractions of the page with the origin top-left:
        /// of the visible (crop) box when adjustZones is set, else of the whole media box.
        /// </summary>
        public void GetTextFromPdfDoc(Aspose.Pdf.Document doc, OcrResult result, int pageIndexOffset, bool adjustZones)
        {
            for (int position = 1; position <= doc.Pages.Count; position++)
            {
                var content = doc.Pages[position].Content;
                var page = adjustZones ? content.CropBox.Bounds : content.MediaBox.Bounds;
                var ocrPage = new OcrPage { PageIndex = pageIndexOffset + position };
                foreach (var word in content.GetWords().OrderBy(w => -w.BoundingBox.Top).ThenBy(w => w.BoundingBox.Left))
                {
                    var ocrWord = new OcrWord
                    {
                        Text = word.Text,
                        Confidence = 100,
                        Left = (word.BoundingBox.Left - page.Left) / page.Width,
                        Top = (page.Top - word.BoundingBox.Top) / page.Height,
                        Width = word.BoundingBox.Width / page.Width,
                        Height = word.BoundingBox.Height / page.Height,
                        PageIndex = ocrPage.PageIndex,
                    };
                    AddToLine(ocrPage, ocrWord);
                }
                // A text-layer word spans its line's height, not its glyphs' shapes: the words of one line share
                // top and height, as the mail-header locator's grouping of words by their top expects.
                foreach (var line in ocrPage.Lines)
                {
                    line.Words.Sort((a, b) => a.Left.CompareTo(b.Left));
                    var (top, bottom) = (line.Top, line.Bottom);
                    line.Words.ForEach(w => (w.Top, w.Height) = (top, bottom - top));
                }
                ocrPage.PlainText = string.Join(Environment.NewLine, ocrPage.Lines.Select(l => l.Text));
                ocrPage.Words = ocrPage.Lines.SelectMany(l => l.Words).ToList();
                ocrPage.Blocks.Add(new OcrBlock { Words = ocrPage.Words.ToList() });
                result.Pages.Add(ocrPage);
            }
        }

        // A word joins the line whose vertical middle lies within its own height.
        private static void AddToLine(OcrPage page, OcrWord word)
        {
            double middle = word.Top + word.Height / 2;
            var line = page.Lines.FirstOrDefault(l => Math.Abs(l.Top + l.Height / 2 - middle) < Math.Max(word.Height, l.Height) / 2);
            if (line == null)
            {
                line = new OcrLine { PageIndex = word.PageIndex };
                page.Lines.Add(line);
            }
            line.Words.Add(word);
        }
    }
}
