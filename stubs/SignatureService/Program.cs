// Stand-in for the signature-detection service that SignatureLocator calls; the real service cannot
// be had here. It speaks only the locator's protocol, on 127.0.0.1 at the port given:
//   POST /predict?confidence=c (form field "file": a PDF) -> 201, the task id as a JSON string
//   GET  /status?task_id=id -> "PENDING" until the task is done, then "SUCCESS" or "FAILURE"
//   GET  /result?task_id=id -> {"pages":[{"index":n,"predictions":[{"coordinates":[x1,y1,x2,y2],"probability":p,"classification":"signature"}]}]}
// Its "model" reads each page's vector strokes with PdfPig (text is not among them), groups strokes
// that touch into marks and reports every mark whose probability reaches the confidence. The
// probability comes from how the mark looks: sparse ink drawn in many strokes scores high, a filled
// shape, a rule or a plain frame low. Coordinates are fractions of the page, from its top left.
// Usage: SignatureService <port>
using System.Collections.Concurrent;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

SignatureService.Start(int.Parse(args[0])).WaitForShutdown();

public static class SignatureService
{
    /// <summary>Starts listening on 127.0.0.1 at the port (0: any free one, then read from Urls).</summary>
    public static WebApplication Start(int port)
    {
        var app = WebApplication.CreateBuilder().Build();
        app.Urls.Add("http://127.0.0.1:" + port);
        var tasks = new ConcurrentDictionary<string, Task<object>>();

        app.MapPost("/predict", async (IFormFile file, double confidence) =>
        {
            using var upload = new MemoryStream();
            await file.CopyToAsync(upload);
            var pdf = PdfDocument.Open(upload.ToArray()); // an upload that is no PDF ends here with 500
            var id = Guid.NewGuid().ToString();
            // The task waits in the queue for a moment before a worker takes it, as on the real service.
            tasks[id] = Task.Delay(1000).ContinueWith(_ => Detect(pdf, confidence));
            return Results.Json(id, statusCode: StatusCodes.Status201Created);
        }).DisableAntiforgery();

        app.MapGet("/status", (string task_id) => tasks.TryGetValue(task_id, out var task)
            ? Results.Json(task.IsCompletedSuccessfully ? "SUCCESS" : task.IsFaulted ? "FAILURE" : "PENDING")
            : Results.NotFound());

        app.MapGet("/result", (string task_id) => tasks.TryGetValue(task_id, out var task) && task.IsCompletedSuccessfully
            ? Results.Json(task.Result)
            : Results.NotFound());

        app.Start();
        return app;
    }

    private static object Detect(PdfDocument pdf, double confidence)
    {
        using (pdf)
            return new
            {
                pages = pdf.GetPages().Select(page => new
                {
                    index = page.Number - 1,
                    predictions = Marks(page)
                        .Select(m => new { m.Box, Probability = Math.Round(Probability(m), 3) })
                        .Where(m => m.Probability >= confidence)
                        .Select(m => new
                        {
                            coordinates = new[] { m.Box.Left / page.Width, 1 - m.Box.Top / page.Height, m.Box.Right / page.Width, 1 - m.Box.Bottom / page.Height },
                            probability = m.Probability,
                            classification = "signature"
                        }).ToList()
                }).ToList()
            };
    }

    // Ink share is the part of the mark's box that its strokes cover; a mark of few strokes is more
    // likely a frame or a rule than handwriting.
    private static double Probability(Mark m) =>
        (1 - Math.Min(1, m.Ink / Math.Max(1, m.Box.Width * m.Box.Height))) * Math.Min(1, m.Strokes / 12.0);

    // One mark per group of painted paths whose boxes lie within 2% of the page width of each other.
    private static List<Mark> Marks(Page page)
    {
        var gap = page.Width * 0.02;
        var marks = new List<Mark>();
        foreach (var path in page.Paths.Where(p => !p.IsClipping && (p.IsStroked || p.IsFilled)))
        {
            var bounds = path.GetBoundingRectangle();
            if (bounds == null) continue;
            var half = path.IsStroked ? path.LineWidth / 2 : 0;
            var box = new PdfRectangle(bounds.Value.Left - half, bounds.Value.Bottom - half, bounds.Value.Right + half, bounds.Value.Top + half);
            var strokes = path.SelectMany(s => s.Commands).Select(c => c switch
            {
                PdfSubpath.Line l => l.Length,
                PdfSubpath.BezierCurve b => b.ToLines(8).Sum(l => l.Length),
                _ => -1
            }).Where(length => length >= 0).ToList();
            var mark = new Mark(box, path.IsFilled ? box.Width * box.Height : strokes.Sum() * Math.Max(path.LineWidth, 1), strokes.Count);
            for (var near = marks.FindIndex(m => Near(m.Box, mark.Box, gap)); near >= 0; near = marks.FindIndex(m => Near(m.Box, mark.Box, gap)))
            {
                var other = marks[near];
                marks.RemoveAt(near);
                mark = new Mark(new PdfRectangle(Math.Min(mark.Box.Left, other.Box.Left), Math.Min(mark.Box.Bottom, other.Box.Bottom),
                    Math.Max(mark.Box.Right, other.Box.Right), Math.Max(mark.Box.Top, other.Box.Top)), mark.Ink + other.Ink, mark.Strokes + other.Strokes);
            }
            marks.Add(mark);
        }
        return marks;
    }

    private static bool Near(PdfRectangle a, PdfRectangle b, double gap) =>
        a.Left - gap <= b.Right && b.Left - gap <= a.Right && a.Bottom - gap <= b.Top && b.Bottom - gap <= a.Top;
}

record Mark(PdfRectangle Box, double Ink, int Strokes);
