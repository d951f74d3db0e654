// Replacement for Aspose.Words, which cannot be had here: only the members CEActExtraction calls,
// reading .docx files with the Open XML SDK. Binary Word 97-2003 (.doc) files are not read.
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public enum SaveFormat { Text }

    /// <summary>A Word document, read whole when opened; the file is closed again at once.</summary>
    public class Document
    {
        private readonly string text;

        public Document(string f)
        {
            if (Path.GetExtension(f).Equals(".doc", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Binary Word 97-2003 documents (.doc) cannot be read, save it as .docx: " + f);
            using var doc = WordprocessingDocument.Open(f, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            text = body == null ? "" : string.Join(Environment.NewLine, body.Descendants<W.Paragraph>().Select(ParagraphText));
        }

        /// <summary>The body as plain text: one line per paragraph, table cells' paragraphs included, in document order.</summary>
        public string ToString(SaveFormat f) => text;

        // Runs of paragraphs nested in this one (text boxes) belong to those paragraphs, not to this one.
        private static string ParagraphText(W.Paragraph p) => string.Concat(p.Descendants<W.Run>()
            .Where(r => r.Ancestors<W.Paragraph>().First() == p)
            .SelectMany(r => r.ChildElements)
            .Select(e => e switch
            {
                W.Text t => t.Text,
                W.TabChar => "\t",
                W.Break or W.CarriageReturn => Environment.NewLine,
                _ => ""
            }));
    }
}

namespace Aspose.Words.Replacing
{
    public enum ReplaceAction { Skip, Replace, Stop }

    public class ReplacingArgs { }

    public interface IReplacingCallback
    {
        ReplaceAction Replacing(ReplacingArgs args);
    }
}
