/*
 * Builds page bitmaps for tests and saves them as temporary PNG, TIFF or image-only PDF files.
 * Page draws text lines and ZXing barcodes onto a white 1240 x 1754 bitmap that the caller then
 * owns and disposes. Png, Tiff and ScannedPdf take such bitmaps and return the path of a new file
 * named by NewFile. One typeface, loaded once, is shared by every Page call.
 */
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace CEActExtraction.Tests
{
    /// <summary>Makes page images: text drawn with SkiaSharp, barcodes written by ZXing; saved as PNG, TIFF or image-only PDF.</summary>
    public static class TestImage
    {
        /// <summary>
        /// Loaded once for the class and shared by every Page call; it is never disposed.
        /// </summary>
        private static readonly SKTypeface Font = SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");

        /// <summary>An A4 page at 150 dpi (1240 x 1754): text line i at x 100 with its baseline at 150 + 100 i, each code at its top left.</summary>
        public static SKBitmap Page(string[] lines, params (BarcodeFormat Format, string Text, int X, int Y)[] codes)
        {
            // Returned to the caller, so unlike canvas, font and paint it has no using.
            var page = new SKBitmap(1240, 1754);
            using var canvas = new SKCanvas(page);
            using var font = new SKFont(Font, 40);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            canvas.Clear(SKColors.White);
            // With three lines the baselines fall at y 150, 250 and 350.
            for (int i = 0; i < lines.Length; i++)
                canvas.DrawText(lines[i], 100, 150 + 100 * i, SKTextAlign.Left, font, paint);
            foreach (var code in codes)
            {
                // QR codes get a 300 x 300 square and other formats a 300 x 120 strip, each with a
                // 10 px margin; the bitmap below is sized from the returned Width and Height.
                var pixels = new BarcodeWriterPixelData { Format = code.Format, Options = new EncodingOptions { Width = 300, Height = code.Format == BarcodeFormat.QR_CODE ? 300 : 120, Margin = 10 } }.Write(code.Text);
                using var image = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                // Copies the whole pixel buffer in one block, so its length must match the
                // bitmap's byte size.
                Marshal.Copy(pixels.Pixels, 0, image.GetPixels(), pixels.Pixels.Length);
                // X and Y place the code's top-left corner, margin included.
                canvas.DrawBitmap(image, code.X, code.Y);
            }
            return page;
        }

        public static string Png(SKBitmap page)
        {
            var path = NewFile(".png");
            using var stream = File.Create(path);
            page.Encode(stream, SKEncodedImageFormat.Png, 100);
            return path;
        }

        /// <summary>A multi-page TIFF, 8-bit grey.</summary>
        public static string Tiff(params SKBitmap[] pages)
        {
            var path = NewFile(".tif");
            using var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w");
            foreach (var page in pages)
            {
                // Grey8 gives one byte per pixel, matching one 8-bit sample per pixel below.
                using var grey = page.Copy(SKColorType.Gray8);
                tiff.SetField(TiffTag.IMAGEWIDTH, grey.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, grey.Height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.COMPRESSION, Compression.DEFLATE);
                // One strip holds the whole page.
                tiff.SetField(TiffTag.ROWSPERSTRIP, grey.Height);
                // Rows may be padded to RowBytes, so each scanline starts at y * RowBytes and
                // takes only Width bytes.
                var bytes = grey.Bytes;
                for (int y = 0; y < grey.Height; y++)
                    tiff.WriteScanline(bytes.AsSpan(y * grey.RowBytes, grey.Width).ToArray(), y);
                // Ends the current page, so the next SetField calls describe a new page; pages
                // keep argument order.
                tiff.WriteDirectory();
            }
            return path;
        }

        /// <summary>A PDF of A4 pages that hold only the page images, as a scanner writes it: no text layer.</summary>
        public static string ScannedPdf(params SKBitmap[] pages)
        {
            var path = NewFile(".pdf");
            // The document and stream close at the end of this block, so the PDF is complete
            // before its path is returned.
            using (var stream = File.Create(path))
            using (var document = SKDocument.CreatePdf(stream))
            {
                foreach (var page in pages)
                {
                    using var image = SKImage.FromBitmap(page);
                    // 595 x 842 points is A4; the bitmap is stretched over the page, so 1240
                    // pixels map to 595 points, about 0.48 points each.
                    document.BeginPage(595, 842).DrawImage(image, new SKRect(0, 0, 595, 842));
                    document.EndPage();
                }
            }
            return path;
        }

        /// <summary>
        /// A GUID in the name keeps files from different tests apart; nothing here deletes them.
        /// </summary>
        private static string NewFile(string extension) => Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid() + extension);
    }
}
