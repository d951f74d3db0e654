using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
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
    /// decoding images; zone forms are read zone by zone.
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

        /// <summary>
        /// Reads the zones of the documents on the pages the locator's region selects, in the order of docs: every
        /// field gets one result list and one offset per document. Zones are percent of the page, boxes in the results
        /// page fractions and offsets pixels. Registration fields are read first: the first word of a line matching
        /// the pattern in the field's zone is compared with the expected place (PositionX/PositionY, percent of the
        /// page), and the mean distance shifts every zone of the document. Text zones are read by OCR with their
        /// OCR-zone profile, else their ICR profile; an OMR zone gives ReturnValueTrue when its share of dark pixels
        /// reaches FillTreshold (percent), else ReturnValueFalse; a barcode zone gives each code; a fixed zone its box;
        /// a group its members' values joined by its separator. The cleanup profile and the export quality hold no
        /// settings here.
        /// </summary>
        public void PerformZoneRecog(List<WorkflowDocument> docs, List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, IDocumentProcess docProcess, CleanupAdvancedSettings cleanup, Region region, ValidationExportQualities quality)
        {
            foreach (var doc in docs)
            {
                string file = doc.Media.FirstOrDefault()?.FileName ?? doc.StoredFullName;
                progress?.Report(new ProgressMessage("Reading the zones of '" + file + "'", processId));
                var pages = Pages(file, region).ToList();
                try
                {
                    foreach (var field in regFields.Concat(fields))
                        field.Results.Add(new List<IAlternative>());
                    var offsets = new List<(int X, int Y)>();
                    foreach (var reg in regFields)
                    {
                        foreach (var (index, image) in pages)
                        {
                            ct.ThrowIfCancellationRequested();
                            var line = ReadZone(image, index, reg, 0, 0, grey => ReadWords(grey, (reg.OcrZoneSettings as OcrSettings)?.Language)).Lines.FirstOrDefault(l => l.Text.Length > 0 && Regex.IsMatch(l.Text, reg.Pattern));
                            if (line == null)
                                continue;
                            var match = Regex.Match(line.Text, reg.Pattern);
                            int start = 0;
                            var word = line.Words.First(w => (start += w.Text.Length + 1) > match.Index);
                            offsets.Add(((int)Math.Round((word.Left - reg.PositionX / 100) * image.Width), (int)Math.Round((word.Top - reg.PositionY / 100) * image.Height)));
                            reg.OffsetsX.Add(offsets[^1].X);
                            reg.OffsetsY.Add(offsets[^1].Y);
                            reg.Results[^1].Add(new Alternative { Value = match.Value, Confidence = word.Confidence, Line = line });
                            break;
                        }
                    }
                    int dx = offsets.Count > 0 ? (int)Math.Round(offsets.Average(o => o.X)) : 0, dy = offsets.Count > 0 ? (int)Math.Round(offsets.Average(o => o.Y)) : 0;
                    foreach (var field in fields)
                    {
                        field.OffsetsX.Add(dx);
                        field.OffsetsY.Add(dy);
                        if (field is IZoneLocatorGroupField)
                            continue;
                        foreach (var (index, image) in pages)
                        {
                            ct.ThrowIfCancellationRequested();
                            foreach (var line in ReadZone(image, index, field, dx, dy, ZoneReader(field)).Lines.Where(l => l.Words.Count > 0))
                                field.Results[^1].Add(new Alternative { Value = line.Text, Confidence = line.Words.Average(w => w.Confidence), Line = line });
                        }
                        if (field is IZoneLocatorTextField text && !field.Results[^1].Any() && !string.IsNullOrEmpty(text.DefaultValue))
                            field.Results[^1].Add(new Alternative { Value = text.DefaultValue });
                    }
                    foreach (var group in fields.OfType<IZoneLocatorGroupField>())
                    {
                        var members = group.FieldIds.SelectMany(id => fields.FirstOrDefault(f => f.Id == id && f != group)?.Results[^1] ?? new List<IAlternative>()).Where(a => !string.IsNullOrEmpty(a.Value)).ToList();
                        if (members.Any())
                            group.Results[^1].Add(new Alternative { Value = string.Join(group.ConcatSeparator, members.Select(a => a.Value)), Confidence = members.Min(a => a.Confidence),
                                Line = new OcrLine { Words = members.SelectMany(a => a.Line?.Words ?? new List<OcrWord>()).ToList() } });
                    }
                }
                finally
                {
                    pages.ForEach(p => p.Image.Dispose());
                }
            }
        }

        /// <summary>How a zone of the field's kind is read: text in the profile's language, an OMR mark, barcodes or the box alone.</summary>
        private static Func<SKBitmap, List<List<OcrWord>>> ZoneReader(IZoneLocatorItem field)
        {
            switch (field)
            {
                case IZoneLocatorTextField text:
                    var profile = text.OcrZoneSettings is { IsDefault: false } ? text.OcrZoneSettings : text.IcrSettings;
                    return grey => new List<List<OcrWord>> { ReadWords(grey, (profile as OcrSettings)?.Language).SelectMany(words => words).ToList() };
                case IZoneLocatorOmrField omr:
                    return grey =>
                    {
                        var bytes = grey.Bytes;
                        double dark = Enumerable.Range(0, grey.Height).Sum(y => Enumerable.Range(0, grey.Width).Count(x => bytes[y * grey.RowBytes + x] < 128));
                        return ZoneBox(grey, 100 * dark / (grey.Width * grey.Height) >= omr.FillTreshold ? omr.ReturnValueTrue : omr.ReturnValueFalse);
                    };
                case { Type: ZoneLocatorFieldTypes.Barcode }:
                    return ReadBarcodes;
                default:
                    return grey => ZoneBox(grey, null);
            }
        }

        /// <summary>One word of the given text covering the whole zone.</summary>
        private static List<List<OcrWord>> ZoneBox(SKBitmap grey, string text) =>
            new List<List<OcrWord>> { new List<OcrWord> { new OcrWord { Text = text, Confidence = 100, Width = grey.Width, Height = grey.Height } } };

        /// <summary>Reads the field's zone, shifted by the offset in pixels; its words carry the field's name as their type.</summary>
        private static OcrPage ReadZone(SKBitmap image, int pageIndex, IZoneLocatorItem field, int dx, int dy, Func<SKBitmap, List<List<OcrWord>>> read)
        {
            var zone = new Region { LocX = field.Region.LocX + 100d * dx / image.Width, LocY = field.Region.LocY + 100d * dy / image.Height, Width = field.Region.Width, Height = field.Region.Height };
            var page = ReadPage(image, pageIndex, zone, read);
            page.Words.ForEach(w => w.Type = field.Name);
            return page;
        }

        /// <summary>One page per selected page (PageIndex 0-based), read from the region's zone of its image.</summary>
        private OcrResult Recognize(string file, BaseRecognitionSettings settings, Region region, Func<SKBitmap, List<List<OcrWord>>> read)
        {
            region ??= settings.Region;
            var result = new OcrResult { ProfileId = settings.Id, MediaFileName = file };
            foreach (var (index, image) in Pages(file, region))
                using (image)
                {
                    progress?.Report(new ProgressMessage("Recognising page " + (index + 1) + " of '" + file + "'", processId));
                    result.Pages.Add(ReadPage(image, index, region, read));
                }
            return result;
        }

        /// <summary>The images of the pages the region selects, with their 0-based index, one at a time; a PDF is read from disk once.</summary>
        private IEnumerable<(int Index, SKBitmap Image)> Pages(string file, Region region)
        {
            var pdf = Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? File.ReadAllBytes(file) : null;
            foreach (int page in ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, PageCount(file, pdf), region.Step))
            {
                ct.ThrowIfCancellationRequested();
                yield return (page - 1, LoadPage(file, pdf, page - 1));
            }
        }

        /// <summary>Reads the region's zone of a page image in grey; the boxes read in pixels become fractions of the page.</summary>
        private static OcrPage ReadPage(SKBitmap image, int pageIndex, Region region, Func<SKBitmap, List<List<OcrWord>>> read)
        {
            var zone = SKRectI.Round(new SKRect((float)(region.LocX * image.Width / 100), (float)(region.LocY * image.Height / 100),
                (float)((region.LocX + region.Width) * image.Width / 100), (float)((region.LocY + region.Height) * image.Height / 100)));
            zone.Intersect(SKRectI.Create(image.Width, image.Height));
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

        /// <summary>The number of pages of the file; pdf holds the bytes of a PDF file.</summary>
        private static int PageCount(string file, byte[] pdf)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".pdf":
                    return PDFtoImage.Conversion.GetPageCount(pdf);
                case ".tif":
                case ".tiff":
                    using (var tiff = OpenTiff(file))
                        return tiff.NumberOfDirectories();
                default:
                    return 1;
            }
        }

        /// <summary>The image of a page (0-based): a PDF page rendered from the file's bytes, a TIFF directory, or the one image of other formats.</summary>
        private static SKBitmap LoadPage(string file, byte[] pdf, int index)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".pdf":
                    return PDFtoImage.Conversion.ToImage(pdf, index, options: new PDFtoImage.RenderOptions(Dpi: PdfDpi));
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
