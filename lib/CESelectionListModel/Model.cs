/*
 * Declares the data shapes that the model runtime reads from its JSON files and returns from
 * prediction. Apart from hashing, none of these types has behaviour. They are init-only holders
 * that nest into two result trees. ModelPrediction carries a ModelPredictionDiagnostic, which
 * gathers the SVM, hybrid, catalog and additional-signal details. WorkProcessRecognition carries
 * suggestions, ranked candidates and evidence. ModelJson supplies the one serializer configuration
 * and the SHA-256 hex hashing that the rest of the runtime shares.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CESelectionListModel
{
    // The selection-list model runtime (linear SVM/hybrid ranking, work-process recognition, BERT
    // fusion): the shapes CEActExtraction reads and the model version's files. Loading and
    // prediction are in ModelSnapshot.cs, the fusion with the ONNX classifier in BertFusion.cs.

    public enum PredictionMethod { Svm, Hybrid }

    public enum WorkProcessRecognitionMode { Off, Ranked }

    public static class ModelJson
    {
        /// <summary>
        /// Web defaults write camelCase names and match property names case-insensitively when
        /// reading, and WriteIndented formats the output. The one shared instance becomes read-only
        /// after its first use by the serializer, so settings must not be changed later.
        /// </summary>
        public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };

        /// <summary>
        /// A null text is hashed as empty text, so null and "" give the same hash. Text is hashed
        /// as its UTF-8 bytes, so the same string always gives the same hash.
        /// </summary>
        public static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text ?? ""));

        /// <summary>
        /// SHA-256 gives 32 bytes, written as 64 lowercase hex characters.
        /// </summary>
        public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Dispose releases nothing, so a using block around a lease frees no resource; the lease only
    /// hands out its Snapshot.
    /// </summary>
    public sealed class ModelLease : IDisposable
    {
        public ModelSnapshot Snapshot { get; init; }
        public void Dispose() { }
    }

    public sealed class ModelManifest
    {
        public string ModelId { get; init; }
        public string VersionId { get; init; }
        public IReadOnlyDictionary<string, string> Files { get; init; }
    }

    /// <summary>
    /// The hybrid layer (hybrid.json): its labels, and how the SVM score and the frozen catalog's
    /// signal score are weighted into the hybrid score.
    /// </summary>
    public sealed class HybridModel
    {
        public bool AutomaticGroupingApplied { get; init; }
        public SignalSummary Signals { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a hybrid.json without this list reads as empty rather
        /// than null.
        /// </summary>
        public TrainingLabelSupport[] TrainingSupport { get; init; } = [];
        public HybridMatcher Matcher { get; init; }
        /// <summary>
        /// Both weights default to 1 when the JSON omits them, so an absent weight counts the SVM
        /// and catalog scores equally.
        /// </summary>
        public double SvmWeight { get; init; } = 1;
        public double CatalogWeight { get; init; } = 1;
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

    /// <summary>
    /// The linear SVM (svm.json): the vocabulary with each term's inverse document frequency, and
    /// per class a bias and one weight per vocabulary term.
    /// </summary>
    public sealed class FeatureModel
    {
        public string[] Classes { get; init; }
        public string[] Vocabulary { get; init; }
        /// <summary>
        /// Arrays are index-aligned. Classes[i], Bias[i] and Weights[i] belong to one class, and
        /// Weights[i][j] and Idf[j] belong to Vocabulary[j]. For example, with 3 classes and 1000
        /// terms, Weights is 3 rows of 1000.
        /// </summary>
        public double[] Idf { get; init; }
        public double[] Bias { get; init; }
        public double[][] Weights { get; init; }
    }

    /// <summary>
    /// When a prediction may be accepted (policy.json): the method and text profile it was
    /// calibrated for, the datasets it was calibrated and tested on, the lowest top score and margin
    /// of an automatic match, and the top score below which a document is unmatched.
    /// </summary>
    public sealed class AcceptancePolicy
    {
        public string Method { get; init; }
        public string TextProfile { get; init; }
        /// <summary>
        /// AcceptanceThreshold and UnmatchedBelow stay null when the JSON omits them, which keeps
        /// them distinct from an explicit 0. MinimumMargin has no null state and defaults to 0.
        /// </summary>
        public double? AcceptanceThreshold { get; init; }
        public double MinimumMargin { get; init; }
        public double? UnmatchedBelow { get; init; }
        public string CalibrationDatasetId { get; init; }
        public string TestDatasetId { get; init; }
    }

    /// <summary>
    /// As a record it supports with-expressions. Its equality compares the array properties by
    /// reference, not by content.
    /// </summary>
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

    /// <summary>
    /// Status and Candidates are positional and set by the constructor. The remaining properties
    /// are set only through initializers or with-expressions.
    /// </summary>
    public record WorkProcessRecognition(string Status, WorkProcessSuggestion[] Candidates)
    {
        /// <summary>
        /// One shared instance with an empty candidate list. Its properties are init-only, so a
        /// with-expression copies it rather than changing it.
        /// </summary>
        public static WorkProcessRecognition Disabled { get; } = new WorkProcessRecognition("Disabled", Array.Empty<WorkProcessSuggestion>());
        public string Reason { get; init; }
        public string Method { get; init; }
        public double? Score { get; init; }
        public double? Margin { get; init; }
        /// <summary>
        /// RankedCandidates and Evidence default to empty arrays, so a recognition built without
        /// them reads as empty rather than null.
        /// </summary>
        public RankedWorkProcessCandidate[] RankedCandidates { get; init; } = [];
        public WorkProcessEvidence[] Evidence { get; init; } = [];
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

    /// <summary>A test document's work process ranked within its expected main process, against the expected work process.</summary>
    public sealed class WorkProcessComparison
    {
        public WorkProcessRecognition Ranked { get; init; }
        public string PredictedMainProcess { get; init; }
        public string ExpectedMainProcess { get; init; }
        public string ExpectedWorkProcess { get; init; }
        public bool MainProcessCorrect { get; init; }
        public bool Correct { get; init; }
        public bool InTopThree { get; init; }
    }
}
