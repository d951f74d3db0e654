using System.Runtime.InteropServices;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace CEActExtraction.Tests
{
    /// <summary>
    /// Draws the filled form of the zone sample zones.xml: an A5 landscape page at 150 dpi (1240 x 874) with the
    /// registration mark "FORM Z-1", a name and a date box, the check boxes Member and Guest and a Code 128 box,
    /// everything moved by (dx, dy) pixels as a scanner shifts a page.
    /// </summary>
    public static class TestForm
    {
        private static readonly SKTypeface Font = SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");

        /// <summary>The form with the values given (null leaves a box empty); tick 0 ticks Member, 1 Guest, -1 none.</summary>
        public static SKBitmap Draw(string name, string date, int tick, string code, int dx = 0, int dy = 0)
        {
            var page = new SKBitmap(1240, 874);
            using var canvas = new SKCanvas(page);
            using var font = new SKFont(Font, 36);
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var line = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
            using var cross = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 6 };
            canvas.Clear(SKColors.White);
            canvas.Translate(dx, dy);
            canvas.DrawText("FORM Z-1", 80, 100, SKTextAlign.Left, font, ink);
            canvas.DrawText("Name", 80, 262, SKTextAlign.Left, font, ink);
            canvas.DrawRect(new SKRect(300, 200, 1100, 290), line);
            canvas.DrawText("Date", 80, 392, SKTextAlign.Left, font, ink);
            canvas.DrawRect(new SKRect(300, 330, 700, 420), line);
            canvas.DrawText("Member", 360, 505, SKTextAlign.Left, font, ink);
            canvas.DrawText("Guest", 760, 505, SKTextAlign.Left, font, ink);
            for (int i = 0; i < 2; i++)
            {
                var box = new SKRect(300 + 400 * i, 470, 340 + 400 * i, 510);
                canvas.DrawRect(box, line);
                if (tick == i)
                {
                    canvas.DrawLine(box.Left + 4, box.Top + 4, box.Right - 4, box.Bottom - 4, cross);
                    canvas.DrawLine(box.Left + 4, box.Bottom - 4, box.Right - 4, box.Top + 4, cross);
                }
            }
            canvas.DrawText("Code", 80, 660, SKTextAlign.Left, font, ink);
            using var bigFont = new SKFont(Font, 40);
            if (name != null)
                canvas.DrawText(name, 320, 262, SKTextAlign.Left, bigFont, ink);
            if (date != null)
                canvas.DrawText(date, 320, 392, SKTextAlign.Left, bigFont, ink);
            if (code != null)
            {
                var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.CODE_128, Options = new EncodingOptions { Width = 400, Height = 120, Margin = 10 } }.Write(code);
                using var image = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                Marshal.Copy(pixels.Pixels, 0, image.GetPixels(), pixels.Pixels.Length);
                canvas.DrawBitmap(image, 300, 590);
            }
            return page;
        }
    }
}
