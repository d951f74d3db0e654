using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CESelectionListModel
{
    // The selection-list model runtime (linear SVM/hybrid ranking, work-process recognition, BERT
    // fusion). The shapes CEActExtraction reads are here; the runtime itself is not joined yet
    // (see README), so loading or running a model throws.

    public enum PredictionMethod { Svm, Hybrid }

    public enum WorkProcessRecognitionMode { Off, Ranked }

    public static class ModelJson
    {
        public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };

        public static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text ?? ""));

        public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    public static class ModelCache
    {
        public static ModelLease Acquire(string modelFolder, Action<string> log = null) => throw NotJoined.Model();
    }

    public sealed class ModelLease : IDisposable
    {
        public ModelSnapshot Snapshot { get; init; }
        public void Dispose() { }
    }

    public sealed class ModelSnapshot
    {
        public ModelManifest Manifest { get; init; }
        public string ManifestHash { get; init; }
        public string MainPredictionManifestHash { get; init; }
        public byte[] CatalogBytes { get; init; }
        public HybridModel Hybrid { get; init; }
        public FeatureModel Features { get; init; }
        public void ValidateMethod(PredictionMethod method) => throw NotJoined.Model();
        public ModelPrediction Predict(string text, bool enableAutomaticAcceptance, string textProfile, PredictionMethod method, IReadOnlyDictionary<int, string> pages) => throw NotJoined.Model();
        public ModelPrediction PredictWithDiagnostics(string text, bool enableAutomaticAcceptance, string textProfile, PredictionMethod method, IReadOnlyDictionary<int, string> pages) => throw NotJoined.Model();
        public WorkProcessRecognition RecognizeWorkProcess(WorkProcessRecognitionMode mode, string processKey, IReadOnlyDictionary<int, string> pages) => throw NotJoined.Model();
    }

    internal static class NotJoined
    {
        public static Exception Model() => new NotImplementedException("The selection-list model runtime is not joined yet");
    }

    public sealed class ModelManifest
    {
        public string ModelId { get; init; }
        public string VersionId { get; init; }
        public IReadOnlyDictionary<string, string> Files { get; init; }
    }

    public sealed class HybridModel
    {
        public bool AutomaticGroupingApplied { get; init; }
        public SignalSummary Signals { get; init; }
        public TrainingLabelSupport[] TrainingSupport { get; init; }
        public HybridMatcher Matcher { get; init; }
    }

    public sealed class SignalSummary
    {
        public string Mode { get; init; }
        public string ConfigurationHash { get; init; }
        public int RuleCount { get; init; }
    }

    public sealed class HybridMatcher { public string[] Labels { get; init; } }

    public sealed class TrainingLabelSupport
    {
        public string Label { get; init; }
        public int Documents { get; init; }
        public int Families { get; init; }
    }

    public sealed class FeatureModel { public string[] Classes { get; init; } }

    public record ModelPrediction
    {
        public string ProcessKey { get; init; }
        public string[] TopThree { get; init; }
        public double? Score { get; init; }
        public double? Margin { get; init; }
        public double[] Scores { get; init; }
        public string[] ScoreLabels { get; init; }
        public string DecisionStatus { get; init; }
        public string Reason { get; init; }
        public string ModelId { get; init; }
        public string VersionId { get; init; }
        public string Method { get; init; }
        public ModelPredictionDiagnostic Diagnostics { get; init; }
    }

    public sealed class ModelPredictionDiagnostic
    {
        public string[] SvmLabels { get; init; }
        public double[] SvmScores { get; init; }
        public HybridDiagnostic Hybrid { get; init; }
        public CatalogDiagnostic Catalog { get; init; }
        public AdditionalSignalsDiagnostic AdditionalSignals { get; init; }
        public int NonzeroFeatures { get; init; }
    }

    public sealed class HybridDiagnostic
    {
        public string[] Labels { get; init; }
        public double[] Scores { get; init; }
        public string[] TopThree { get; init; }
    }

    public sealed class CatalogDiagnostic
    {
        public CatalogProcessDiagnostic[] Processes { get; init; }
        public CatalogEvidence Evidence { get; init; }
    }

    public sealed class CatalogEvidence { public CatalogCandidate[] Candidates { get; init; } }

    public sealed class CatalogCandidate { public string Label { get; init; } }

    public sealed class CatalogProcessDiagnostic
    {
        public string Label { get; init; }
        public int Rank { get; init; }
        public double Raw { get; init; }
        public string Stage { get; init; }
        public int Positive { get; init; }
        public int Unique { get; init; }
        public int Content { get; init; }
        public int Required { get; init; }
        public CatalogSignalDiagnostic[] Signals { get; init; }
    }

    public sealed class CatalogSignalDiagnostic
    {
        public string SignalRef { get; init; }
        public string Channel { get; init; }
        public bool Negative { get; init; }
        public double Contribution { get; init; }
    }

    public sealed class AdditionalSignalsDiagnostic
    {
        public string Mode { get; init; }
        public AdditionalSignalHit[] Hits { get; init; }
        public AdditionalSignalCandidate[] Candidates { get; init; }
        public AdditionalSignalRuleDiagnostic[] RuleDiagnostics { get; init; }
    }

    public sealed class AdditionalSignalHit
    {
        public string[] ProcessKeys { get; init; }
        public string RuleRef { get; init; }
        public string CategoryRef { get; init; }
        public int? Page { get; init; }
        public string Effect { get; init; }
        public double Weight { get; init; }
    }

    public sealed class AdditionalSignalCandidate
    {
        public string Label { get; init; }
        public double Support { get; init; }
        public double Oppose { get; init; }
        public int SupportRules { get; init; }
        public int OpposeRules { get; init; }
        public double StructuredSupport { get; init; }
        public int Categories { get; init; }
    }

    public sealed class AdditionalSignalRuleDiagnostic
    {
        public string RuleRef { get; init; }
        public string CategoryRef { get; init; }
        public string DetectorKind { get; init; }
        public int SuppliedPages { get; init; }
        public int EligiblePages { get; init; }
        public int NonemptyEligiblePages { get; init; }
        public int PatternMatches { get; init; }
        public int MatchesOverMaximumSpan { get; init; }
        public int MaximumDistinctValuesOnPage { get; init; }
        public int WindowStartsEvaluated { get; init; }
        public int MaximumDistinctValuesInWindow { get; init; }
        public int InsufficientDistinctWindows { get; init; }
        public int FieldAnchorMatches { get; init; }
        public int FieldCodeMatches { get; init; }
        public int FieldWindowsWithoutCode { get; init; }
        public int ContextChecks { get; init; }
        public int RequiredContextRejected { get; init; }
        public int ExcludedContextRejected { get; init; }
        public int AcceptedWindows { get; init; }
        public int MatchedProcesses { get; init; }
    }

    public static class ModelCatalogMatcher
    {
        /// <summary>The model text: the page texts in page order, one page a line.</summary>
        public static string Text(IReadOnlyDictionary<int, string> pages) =>
            string.Join("\n", pages.OrderBy(p => p.Key).Select(p => p.Value));
    }

    public static class ModelConfigurationValidator
    {
        public static void Validate(string modelFolder, PredictionMethod method, WorkProcessRecognitionMode mode) => throw NotJoined.Model();
    }

    public record WorkProcessRecognition(string Status, WorkProcessSuggestion[] Candidates)
    {
        public static WorkProcessRecognition Disabled { get; } = new WorkProcessRecognition("Disabled", Array.Empty<WorkProcessSuggestion>());
        public string Reason { get; init; }
        public string Method { get; init; }
        public double? Score { get; init; }
        public double? Margin { get; init; }
        public RankedWorkProcessCandidate[] RankedCandidates { get; init; }
        public WorkProcessEvidence[] Evidence { get; init; }
    }

    public record WorkProcessSuggestion(string Key, string SourceRecordId, string Name);

    public record RankedWorkProcessCandidate
    {
        public string Key { get; init; }
        public string Name { get; init; }
        public double Score { get; init; }
        public bool StrongEvidence { get; init; }
    }

    public record WorkProcessEvidence
    {
        public string WorkProcessKey { get; init; }
        public string RuleRef { get; init; }
        public string FamilyRef { get; init; }
        public int? Page { get; init; }
        public double Contribution { get; init; }
        public string Reason { get; init; }
    }

    public sealed class WorkProcessComparison { public WorkProcessRecognition Ranked { get; init; } }

    public static class WorkProcessEvaluation
    {
        public static WorkProcessComparison Compare(ModelSnapshot model, string predictedMainProcessKey, string expectedMainProcess, string expectedWorkProcess, IReadOnlyDictionary<int, string> pages) => throw NotJoined.Model();
        public static object Summary(IEnumerable<WorkProcessComparison> comparisons) => throw NotJoined.Model();
    }

    public record BertFusionRecipe(double Weight, double RankConstant);

    public record BertFusionBinding(string SvmManifestSha256, string BertFilesSha256, string CatalogSha256, string SvmTextProfile, string BertTextProfile, string[] Labels, BertFusionRecipe Recipe, string ModelId)
    {
        public string SourceMethod { get; init; }
        public string[] BertActiveLabels { get; init; }
        public string PairId { get; init; }
    }

    public record BertFusionEvidence(string[] Labels, double[] SvmScores, double[] BertScores, bool BertUnknown)
    {
        public bool SvmAvailable { get; init; }
        public bool BertAvailable { get; init; }
        public string[] BertActiveLabels { get; init; }
    }

    public sealed class BertFusionAcceptance { }

    public class BertFusionPolicy
    {
        public static BertFusionPolicy Load(string modelRoot, BertFusionBinding binding) => throw NotJoined.Model();
        public BertFusionBinding Binding { get; init; }
        public string VersionId { get; init; }
        public BertFusionAcceptance Acceptance { get; init; }
        public string CalibrationDatasetId { get; init; }
        public string TestDatasetId { get; init; }
        public bool ProposalsOnly { get; init; }
    }

    public static class BertFusion
    {
        public static void ValidateCoverage(IReadOnlyList<string> labels, IReadOnlyList<string> classifierActiveLabels) => throw NotJoined.Model();
        public static ModelPrediction Decide(BertFusionEvidence evidence, BertFusionBinding binding, string versionId, BertFusionAcceptance acceptance, string calibrationDatasetId, string testDatasetId, bool enableAutomaticAcceptance, string svmTextProfile, string bertTextProfile) => throw NotJoined.Model();
    }
}
