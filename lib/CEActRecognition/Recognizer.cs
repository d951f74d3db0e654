using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace CEActRecognition
{
    /// <summary>Numbers handed to the recognition child process.</summary>
    public enum Actions { Ocr, Barcode }

    /// <summary>
    /// OCR and barcode recognition of images (TIF with all its pages, JPG, PNG, BMP, GIF) and of PDF
    /// pages rendered as images. Hands on to Debian's tesseract (its TSV output) for words, ZXing.Net
    /// for barcodes, PDFtoImage (PDFium) for rendering PDF pages, LibTiff.NET and SkiaSharp for
    /// decoding images. Zone recognition is not joined yet (see README).
    /// </summary>
    public class Recognizer
    {
        /// <summary>Resolution PDF pages are rendered at.</summary>
        private const int PdfDpi = 300;

        private readonly IProgress<ProgressMessage> progress;
        private readonly int processId;
        private readonly CancellationToken ct;

        public Recognizer(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Reads the words of the file's pages that the region selects (null: the profile's region)
        /// in the profile's language, into one result with the profile's id; with storeResults the
        /// result is also added to the document's medium of that file.
        /// </summary>
        public List<OcrResult> PerformOcr(string file, OcrSettings settings, Region region, IDocumentProcess docProcess, WorkflowDocument doc, bool storeResults)
        {
            var result = Recognize(file, settings, region, image => ReadWords(image, settings.Language));
            if (storeResults)
                doc?.Media.FirstOrDefault(m => m.FileName == file)?.OcrResults.Add(result);
            return new List<OcrResult> { result };
        }

        /// <summary>
        /// Reads the barcodes of the file's pages that the region selects (null: the profile's
        /// region) into one result with the profile's id: each code is a line of one word.
        /// </summary>
        public List<OcrResult> PerformBarcode(string file, BarcodeSettings settings, Region region, IDocumentProcess docProcess, WorkflowDocument doc) =>
            new List<OcrResult> { Recognize(file, settings, region, ReadBarcodes) };

        public void PerformZoneRecog(List<WorkflowDocument> docs, List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, IDocumentProcess docProcess, CleanupAdvancedSettings cleanup, Region region, ValidationExportQualities quality) =>
            throw new NotImplementedException("Zone recognition is not joined yet");

        /// <summary>One page per selected page (PageIndex 0-based), read from the region's zone of its image.</summary>
        private OcrResult Recognize(string file, BaseRecognitionSettings settings, Region region, Func<SKBitmap, List<List<OcrWord>>> read)
        {
            region ??= settings.Region;
            var result = new OcrResult { ProfileId = settings.Id, MediaFileName = file };
            foreach (int page in ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, PageCount(file), region.Step))
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ProgressMessage("Recognising page " + page + " of '" + file + "'", processId));
                using var image = LoadPage(file, page - 1);
                result.Pages.Add(ReadPage(image, page - 1, region, read));
            }
            return result;
        }

        /// <summary>Reads the region's zone of a page image in grey; the boxes read in pixels become fractions of the page.</summary>
        private static OcrPage ReadPage(SKBitmap image, int pageIndex, Region region, Func<SKBitmap, List<List<OcrWord>>> read)
        {
            var zone = SKRectI.Round(new SKRect((float)(region.LocX * image.Width / 100), (float)(region.LocY * image.Height / 100),
                (float)((region.LocX + region.Width) * image.Width / 100), (float)((region.LocY + region.Height) * image.Height / 100)));
            using var zoneImage = new SKBitmap();
            image.ExtractSubset(zoneImage, zone);
            using var grey = zoneImage.Copy(SKColorType.Gray8);
            var page = new OcrPage { PageIndex = pageIndex };
            foreach (var words in read(grey))
            {
                foreach (var word in words)
                {
                    word.Left = (zone.Left + word.Left) / image.Width;
                    word.Top = (zone.Top + word.Top) / image.Height;
                    word.Width /= image.Width;
                    word.Height /= image.Height;
                    word.PageIndex = pageIndex;
                }
                page.Words.AddRange(words);
                page.Lines.Add(new OcrLine { Words = words, PageIndex = pageIndex });
            }
            page.PlainText = string.Join(Environment.NewLine, page.Lines.Select(l => l.Text));
            page.Blocks.Add(new OcrBlock { Words = page.Words.ToList() });
            return page;
        }

        /// <summary>The words tesseract reads on the image, in its lines (its TSV rows of level 5).</summary>
        private static List<List<OcrWord>> ReadWords(SKBitmap grey, string language)
        {
            var lines = new List<List<OcrWord>>();
            string lineKey = null;
            foreach (var row in Tesseract(grey, string.IsNullOrWhiteSpace(language) ? "eng" : language).Split('\n').Select(r => r.TrimEnd('\r').Split('\t')))
            {
                // level, page, block, paragraph, line, word, left, top, width, height, confidence, text
                if (row.Length < 12 || row[0] != "5" || string.IsNullOrWhiteSpace(row[11]))
                    continue;
                if (lineKey != row[2] + "." + row[3] + "." + row[4])
                {
                    lineKey = row[2] + "." + row[3] + "." + row[4];
                    lines.Add(new List<OcrWord>());
                }
                double Number(int column) => double.Parse(row[column], CultureInfo.InvariantCulture);
                lines[^1].Add(new OcrWord { Text = row[11], Confidence = Number(10), Left = Number(6), Top = Number(7), Width = Number(8), Height = Number(9) });
            }
            return lines;
        }

        /// <summary>Runs tesseract on the grey image saved as PNG (fast compression) and returns its TSV output.</summary>
        private static string Tesseract(SKBitmap grey, string language)
        {
            var png = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid() + ".png");
            try
            {
                using (var stream = File.Create(png))
                    grey.PeekPixels().Encode(stream, new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 1));
                var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (var arg in new[] { png, "stdout", "-l", language, "tsv" })
                    start.ArgumentList.Add(arg);
                using var process = Process.Start(start);
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception("tesseract failed: " + errors.Result.Trim());
                return output;
            }
            finally
            {
                File.Delete(png);
            }
        }

        /// <summary>The codes of every symbology ZXing reads on the grey image, top down, each boxed by its result points.</summary>
        private static List<List<OcrWord>> ReadBarcodes(SKBitmap grey)
        {
            var source = new RGBLuminanceSource(grey.Bytes, grey.Width, grey.Height, RGBLuminanceSource.BitmapFormat.Gray8);
            var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { TryHarder = true } };
            return (reader.DecodeMultiple(source) ?? Array.Empty<Result>()).Select(code =>
            {
                var xs = code.ResultPoints.Select(p => (double)p.X).DefaultIfEmpty().ToList();
                var ys = code.ResultPoints.Select(p => (double)p.Y).DefaultIfEmpty().ToList();
                return new List<OcrWord> { new OcrWord { Text = code.Text, Confidence = 100, Left = xs.Min(), Top = ys.Min(), Width = xs.Max() - xs.Min(), Height = ys.Max() - ys.Min() } };
            }).OrderBy(l => l[0].Top).ThenBy(l => l[0].Left).ToList();
        }

        private static int PageCount(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".pdf":
                    return PDFtoImage.Conversion.GetPageCount(File.ReadAllBytes(file));
                case ".tif":
                case ".tiff":
                    using (var tiff = OpenTiff(file))
                        return tiff.NumberOfDirectories();
                default:
                    return 1;
            }
        }

        /// <summary>The image of a page (0-based): a PDF page rendered, a TIFF directory, or the one image of other formats.</summary>
        private static SKBitmap LoadPage(string file, int index)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".pdf":
                    return PDFtoImage.Conversion.ToImage(File.ReadAllBytes(file), index, options: new PDFtoImage.RenderOptions(Dpi: PdfDpi));
                case ".tif":
                case ".tiff":
                    using (var tiff = OpenTiff(file))
                    {
                        tiff.SetDirectory((short)index);
                        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                        var raster = new int[width * height];
                        tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT);
                        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
                        Marshal.Copy(raster, 0, bitmap.GetPixels(), raster.Length);
                        return bitmap;
                    }
                default:
                    return SKBitmap.Decode(file) ?? throw new Exception("Image '" + file + "' cannot be read");
            }
        }

        private static Tiff OpenTiff(string file) => Tiff.Open(file, "r") ?? throw new Exception("TIFF '" + file + "' cannot be read");
    }
}
