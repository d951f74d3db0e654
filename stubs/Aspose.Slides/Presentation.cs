// Replacement for Aspose.Slides, which cannot be had here: only the members CEActExtraction calls.
// Reading presentations is not joined yet (see README, "Not joined yet").
namespace Aspose.Slides
{
    public class Presentation : IDisposable
    {
        public Presentation(string f) => throw new NotImplementedException("Reading presentations is not joined yet");

        public List<ISlide> Slides { get; } = new List<ISlide>();

        public void Dispose() { }
    }

    public interface IBaseSlide { }

    public interface ISlide : IBaseSlide
    {
        int SlideNumber { get; }
    }

    public interface ITextFrame
    {
        List<IParagraph> Paragraphs { get; }
    }

    public interface IParagraph { }

    public class Paragraph : IParagraph
    {
        public List<Portion> Portions { get; } = new List<Portion>();
    }

    public class Portion
    {
        public string Text { get; set; }
    }
}

namespace Aspose.Slides.Util
{
    public static class SlideUtil
    {
        public static ITextFrame[] GetAllTextBoxes(IBaseSlide s) => throw new NotImplementedException();
    }
}
