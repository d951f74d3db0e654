namespace CEClassifierBuilder
{
    public static class BuilderWorkspace
    {
        /// <summary>Adds a labelled text to the classifier's training workspace. Not reached (see README).</summary>
        public static string ImportText(string modelRoot, string label, string text, string predictedType, double? predictedConfidence) =>
            throw new NotImplementedException("The classifier builder is not joined yet");
    }
}
