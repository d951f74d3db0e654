using System.Security.Cryptography;
using System.Text;
using CECommon.Structures;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace CEClassifierModel
{
    /// <summary>
    /// A loaded BERT (ONNX) text classifier: the active model folder's model.onnx, its WordPiece vocabulary
    /// vocab.txt and its contract (contract.json). The model takes input_ids, attention_mask and token_type_ids
    /// and gives one logit per contract label, in the contract's order.
    /// </summary>
    public sealed class BertModelSnapshot : IDisposable
    {
        /// <summary>BERT's window: longer texts are cut after their first 510 tokens ([CLS] and [SEP] aside).</summary>
        public const int MaxTokens = 512;

        private readonly ClassLocatorModelContract contract;
        private readonly BertTokenizer tokenizer;
        private readonly InferenceSession session;

        /// <summary>Loads the native ONNX Runtime library, so a missing one fails before any model is read.</summary>
        public static void PreloadNative() => OrtEnv.Instance();

        public BertModelSnapshot(string modelRoot, string activeModel, IProgress<ProgressMessage> progress = null, int processId = 0)
        {
            Folder = ClassBuilderModelLayout.ResolveActiveModelFolder(modelRoot, activeModel);
            contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(Folder);
            ContentIdentity = Identity(Folder);
            ActiveLabels = contract.ActiveLabels.ToArray();
            tokenizer = BertTokenizer.Create(Path.Combine(Folder, "vocab.txt"));
            session = new InferenceSession(Path.Combine(Folder, "model.onnx"));
            progress?.Report(new ProgressMessage($"Classifier model '{Folder}' loaded.", processId, ProgressTypes.Info));
        }

        /// <summary>SHA-256 of the folder's files (names and contents, by name), dot files such as .training-state.json left out.</summary>
        public string ContentIdentity { get; }
        public string Folder { get; }
        public string[] ActiveLabels { get; }

        /// <summary>
        /// Classifies the texts in one run of the model. Each text gets one result per label, best first; a best
        /// label below its threshold gives way to __unknown__, which then comes first.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<ClassificationResultOnnx>> PredictBatch(string[] texts, IProgress<ProgressMessage> progress, int processId)
        {
            if (texts.Length == 0) return [];
            var ids = texts.Select(text => tokenizer.EncodeToIds(text, MaxTokens, true, out _, out _)).ToArray();
            int[] shape = [texts.Length, ids.Max(i => i.Count)];
            var inputIds = new DenseTensor<long>(shape);
            var attentionMask = new DenseTensor<long>(shape);
            var tokenTypeIds = new DenseTensor<long>(shape);
            for (var row = 0; row < texts.Length; row++)
                for (var column = 0; column < shape[1]; column++)
                {
                    var real = column < ids[row].Count;
                    inputIds[row, column] = real ? ids[row][column] : tokenizer.PaddingTokenId;
                    attentionMask[row, column] = real ? 1 : 0;
                }
            using var outputs = session.Run([
                NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
                NamedOnnxValue.CreateFromTensor("attention_mask", attentionMask),
                NamedOnnxValue.CreateFromTensor("token_type_ids", tokenTypeIds)]);
            var logits = outputs.First(o => o.Name == "logits").AsTensor<float>();
            if (logits.Dimensions[1] != contract.Labels.Count)
                throw new InvalidDataException($"The model gives {logits.Dimensions[1]} logits for the {contract.Labels.Count} labels of its contract.");
            progress?.Report(new ProgressMessage($"Classifier: {texts.Length} text(s) classified.", processId, ProgressTypes.Info));
            return Enumerable.Range(0, texts.Length)
                .Select(row => Decide(Enumerable.Range(0, contract.Labels.Count).Select(label => (double)logits[row, label]).ToArray()))
                .ToList();
        }

        /// <summary>Softmax over the active labels (inactive ones get 0), then each label's threshold.</summary>
        private IReadOnlyList<ClassificationResultOnnx> Decide(double[] logits)
        {
            var active = contract.Labels.Select(label => contract.ActiveLabels.Contains(label)).ToArray();
            var max = logits.Where((_, i) => active[i]).DefaultIfEmpty(0).Max();
            var exp = logits.Select((logit, i) => active[i] ? Math.Exp(logit - max) : 0).ToArray();
            var sum = exp.Sum();
            var results = contract.Labels.Select((label, i) => Result(label, sum > 0 ? exp[i] / sum : 0))
                .OrderByDescending(r => r.Confidence).ToList();
            if (!results[0].IsConfident)
            {
                var unknown = results.First(r => r.DocumentType == ClassLocatorModelContract.UnknownLabel);
                results.Remove(unknown);
                results.Insert(0, unknown);
            }
            return results;
        }

        private ClassificationResultOnnx Result(string label, double confidence)
        {
            var result = new ClassificationResultOnnx { DocumentType = label, Confidence = confidence, DecisionScore = confidence, ThresholdKind = "none" };
            if (label == ClassLocatorModelContract.UnknownLabel)
                return result;
            if (contract.Thresholds != null && contract.Thresholds.TryGetValue(label, out var own))
                (result.Threshold, result.ThresholdKind) = (own, "label");
            else if (contract.Threshold != null)
                (result.Threshold, result.ThresholdKind) = (contract.Threshold, "default");
            result.IsConfident = result.Threshold == null || confidence >= result.Threshold;
            return result;
        }

        private static string Identity(string folder)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var file in Directory.GetFiles(folder).Where(f => !Path.GetFileName(f).StartsWith('.')).Order(StringComparer.Ordinal))
            {
                hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file) + "\0"));
                hash.AppendData(File.ReadAllBytes(file));
            }
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        public void Dispose() => session?.Dispose();
    }

    public class ClassificationResultOnnx
    {
        public string DocumentType { get; set; }
        /// <summary>Fraction 0..1.</summary>
        public double Confidence { get; set; }
        public bool IsConfident { get; set; }
        /// <summary>The score compared with the threshold: the label's confidence.</summary>
        public double DecisionScore { get; set; }
        public double? Threshold { get; set; }
        /// <summary>"label" (the label's own threshold), "default" (the contract's) or "none".</summary>
        public string ThresholdKind { get; set; }
    }
}
