using CECommon.Structures;

namespace CEClassifierModel
{
    // The BERT (ONNX) classifier runtime. Its shapes are here; running a model is not joined yet
    // (see README), so loading one throws.

    public sealed class BertModelSnapshot : IDisposable
    {
        public static void PreloadNative() { }

        public BertModelSnapshot(string modelRoot, string activeModel, IProgress<ProgressMessage> progress = null, int processId = 0) =>
            throw new NotImplementedException("The ONNX classifier runtime is not joined yet");

        public string ContentIdentity { get; }
        public string Folder { get; }
        public string[] ActiveLabels { get; }

        public IReadOnlyList<IReadOnlyList<ClassificationResultOnnx>> PredictBatch(string[] texts, IProgress<ProgressMessage> progress, int processId) =>
            throw new NotImplementedException("The ONNX classifier runtime is not joined yet");

        public void Dispose() { }
    }

    public class ClassificationResultOnnx
    {
        public string DocumentType { get; set; }
        public double Confidence { get; set; }
        public bool IsConfident { get; set; }
        public double DecisionScore { get; set; }
        public double? Threshold { get; set; }
        public string ThresholdKind { get; set; }
    }

    public sealed class ClassLocatorModelContract
    {
        public IReadOnlyList<string> Labels { get; init; }
    }

    public static class ClassLocatorModelContractInspector
    {
        public static ClassLocatorModelContract InspectActiveModelFolder(string folder) =>
            throw new NotImplementedException("The ONNX classifier runtime is not joined yet");

        public static void ValidateLabels(ClassLocatorModelContract contract, IReadOnlyCollection<string> labels) =>
            throw new NotImplementedException("The ONNX classifier runtime is not joined yet");
    }

    public static class ClassBuilderModelLayout
    {
        /// <summary>Folder of the active model under the model root.</summary>
        public static string ResolveActiveModelFolder(string modelRoot, string activeModel) => Path.Combine(modelRoot, activeModel);
    }
}
