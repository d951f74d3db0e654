// Replacement for Aspose.Words, which cannot be had here: only the members CEActExtraction calls.
// Reading Word files is not joined yet (see README, "Not joined yet").
namespace Aspose.Words
{
    public enum SaveFormat { Text }

    public class Document
    {
        public Document(string f) => throw new NotImplementedException("Reading Word documents is not joined yet");

        public string ToString(SaveFormat f) => throw new NotImplementedException("Reading Word documents is not joined yet");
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
