// Replacement for Aspose.Slides, which cannot be had here: only the members CEActExtraction calls,
// reading .pptx files with the Open XML SDK. Binary PowerPoint 97-2003 (.ppt) files are not read.
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    /// <summary>A presentation; the file stays open until it is disposed.</summary>
    public class Presentation : IDisposable
    {
        private readonly PresentationDocument document;

        public Presentation(string f)
        {
            if (Path.GetExtension(f).Equals(".ppt", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Binary PowerPoint 97-2003 presentations (.ppt) cannot be read, save it as .pptx: " + f);
            document = PresentationDocument.Open(f, false);
            var part = document.PresentationPart;
            var ids = part?.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? Enumerable.Empty<P.SlideId>();
            foreach (var id in ids)
                Slides.Add(new Slide((SlidePart)part.GetPartById(id.RelationshipId), Slides.Count + 1));
        }

        /// <summary>The slides in show order.</summary>
        public List<ISlide> Slides { get; } = new List<ISlide>();

        public void Dispose() => document.Dispose();
    }

    public interface IBaseSlide { }

    public interface ISlide : IBaseSlide
    {
        int SlideNumber { get; }
    }

    internal class Slide : ISlide
    {
        internal Slide(SlidePart part, int number)
        {
            Part = part;
            SlideNumber = number;
        }

        internal SlidePart Part { get; }

        /// <summary>Position in the show, from 1.</summary>
        public int SlideNumber { get; }
    }

    public interface ITextFrame
    {
        List<IParagraph> Paragraphs { get; }
    }

    internal class TextFrame : ITextFrame
    {
        public List<IParagraph> Paragraphs { get; } = new List<IParagraph>();
    }

    public interface IParagraph { }

    public class Paragraph : IParagraph
    {
        public List<Portion> Portions { get; } = new List<Portion>();
    }

    /// <summary>A run of text with one formatting, or a field such as the slide number.</summary>
    public class Portion
    {
        public string Text { get; set; }
    }
}

namespace Aspose.Slides.Util
{
    public static class SlideUtil
    {
        /// <summary>The text of every shape on the slide, groups included, in the order of the shape tree.</summary>
        public static ITextFrame[] GetAllTextBoxes(IBaseSlide s) =>
            (((Slide)s).Part.Slide?.CommonSlideData?.ShapeTree?.Descendants<P.TextBody>() ?? Enumerable.Empty<P.TextBody>())
            .Select(body =>
            {
                var frame = new TextFrame();
                foreach (var p in body.Elements<A.Paragraph>())
                {
                    var paragraph = new Paragraph();
                    paragraph.Portions.AddRange(p.ChildElements.Select(e => e.GetFirstChild<A.Text>()).Where(t => t != null).Select(t => new Portion { Text = t.Text }));
                    frame.Paragraphs.Add(paragraph);
                }
                return (ITextFrame)frame;
            }).ToArray();
    }
}
