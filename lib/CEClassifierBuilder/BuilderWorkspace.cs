using System.Text.Json;

namespace CEClassifierBuilder
{
    public static class BuilderWorkspace
    {
        /// <summary>
        /// Adds a labelled text to the classifier's training workspace, <c>workspace/&lt;label&gt;/</c> under the model root:
        /// one JSON file a sample, holding the text and the prediction it came with (null when there was none). Returns its path.
        /// </summary>
        public static string ImportText(string modelRoot, string label, string text, string predictedType, double? predictedConfidence)
        {
            var folder = Directory.CreateDirectory(Path.Combine(modelRoot, "workspace", label)).FullName;
            var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(new { label, text, predictedType, predictedConfidence }, new JsonSerializerOptions { WriteIndented = true }));
            return path;
        }
    }
}
