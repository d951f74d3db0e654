/*
 * Holds an entity-tagged text value with its optional OCR page, plus entity records giving text,
 * label and start and end positions; SmallEntity omits the text.
 */
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
    public class SpacyDoc
    {
        public List<Entity>? Entities { get; set; }
        public string? Value { get; set; }

        public OcrPage? Page { get; set; }
    }

    public class Entity
    {
        public string? Text { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public string? Label { get; set; }
    }

    public class SmallEntity
    {
        public int Start { get; set; }
        public int End { get; set; }
        public string? Label { get; set; }
    }
}
