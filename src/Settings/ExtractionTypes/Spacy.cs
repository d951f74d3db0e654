namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>spaCy named-entity recognition. Not joined yet (see README).</summary>
    public static class Spacy
    {
        public static Task Initialize() => throw new NotImplementedException("spaCy is not joined yet");

        public static Pipeline For(string modelFolder) => throw new NotImplementedException("spaCy is not joined yet");

        /// <summary>A loaded spaCy model.</summary>
        public class Pipeline
        {
            public void ProcessSingle(SpacyDoc doc) => throw new NotImplementedException("spaCy is not joined yet");

            public List<SmallEntity> ProcessText(string text) => throw new NotImplementedException("spaCy is not joined yet");
        }
    }
}
