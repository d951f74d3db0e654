// Replacement for Aspose.Pdf, which cannot be had here: only the members CEActExtraction calls,
// doing the work with PdfPig.
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace Aspose.Pdf
{
    /// <summary>A PDF document: the pages of an opened file or stream, or pages gathered from other documents.</summary>
    public class Document : IDisposable
    {
        private readonly PdfDocument source;

        public Document() { }

        public Document(string f) : this(PdfDocument.Open(f)) { }

        public Document(Stream s) : this(PdfDocument.Open(ReadAll(s))) { }

        private Document(PdfDocument source)
        {
            this.source = source;
            for (int i = 1; i <= source.NumberOfPages; i++)
                Pages.Add(new Page(source, i));
        }

        public PageCollection Pages { get; } = new PageCollection();

        /// <summary>Writes the pages, copied from the documents they came from, as a new PDF.</summary>
        public void Save(Stream s)
        {
            using var builder = new PdfDocumentBuilder();
            foreach (var page in Pages)
                builder.AddPage(page.Source, page.Number);
            var bytes = builder.Build();
            s.Write(bytes, 0, bytes.Length);
            s.Position = 0;
        }

        public void Dispose() => source?.Dispose();

        private static byte[] ReadAll(Stream s)
        {
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>Pages of a document, numbered from 1.</summary>
    public class PageCollection : IEnumerable<Page>
    {
        private readonly List<Page> pages = new List<Page>();

        public int Count => pages.Count;

        public Page this[int i] => pages[i - 1];

        public Page Add(Page p)
        {
            pages.Add(p);
            return p;
        }

        public IEnumerator<Page> GetEnumerator() => pages.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One page; it belongs to the document it was read from, so disposing it frees nothing.</summary>
    public class Page : IDisposable
    {
        internal Page(PdfDocument source, int number)
        {
            Source = source;
            Number = number;
        }

        internal PdfDocument Source { get; }
        internal int Number { get; }

        /// <summary>The page as PdfPig reads it, with its words and their boxes.</summary>
        public UglyToad.PdfPig.Content.Page Content => Source.GetPage(Number);

        public void Accept(Text.TextAbsorber a) => a.Text = Content.Text;

        public void Dispose() { }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextAbsorber
    {
        public TextAbsorber(TextExtractionOptions o) { }

        public string Text { get; internal set; }
    }

    public class TextExtractionOptions
    {
        public enum TextFormattingMode { MemorySaving }

        public TextExtractionOptions(TextFormattingMode m) { }
    }
}
