using System.Globalization;
using System.Text.Json;

namespace CESelectionListModel
{
    /// <summary>Weighted reciprocal-rank fusion: a label gets (1 - Weight) / (RankConstant + its SVM rank) plus Weight / (RankConstant + its classifier rank).</summary>
    public record BertFusionRecipe(double Weight, double RankConstant);

    /// <summary>What a fusion is bound to: the SVM model, the classifier's files, the catalog, both text profiles, the labels and the recipe.</summary>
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

    /// <summary>The lowest fused score and margin of a fused automatic match.</summary>
    public sealed class BertFusionAcceptance
    {
        public double MinimumScore { get; init; }
        public double MinimumMargin { get; init; }
    }

    /// <summary>
    /// A fusion policy fitted for one SVM model and classifier pair. The model root's
    /// fusion-policy.json holds the fitted policies (a JSON array); without one for the pair, the
    /// fusion runs unfitted: the locator's recipe, proposals only.
    /// </summary>
    public class BertFusionPolicy
    {
        public const string FileName = "fusion-policy.json";

        public static BertFusionPolicy Load(string modelRoot, BertFusionBinding binding)
        {
            var path = Path.Combine(modelRoot, FileName);
            var fitted = File.Exists(path) ? JsonSerializer.Deserialize<BertFusionPolicy[]>(File.ReadAllBytes(path), ModelJson.Options) : [];
            var policy = fitted.FirstOrDefault(p => p.Binding.SvmManifestSha256 == binding.SvmManifestSha256
                && p.Binding.BertFilesSha256 == binding.BertFilesSha256 && p.Binding.CatalogSha256 == binding.CatalogSha256
                && p.Binding.Labels.SequenceEqual(binding.Labels))
                ?? new BertFusionPolicy { Binding = binding, VersionId = "unfitted", ProposalsOnly = true };
            var bound = policy.Binding with { SourceMethod = binding.SourceMethod, BertActiveLabels = binding.BertActiveLabels };
            return new BertFusionPolicy
            {
                Binding = bound with { PairId = PairId(bound) }, VersionId = policy.VersionId, Acceptance = policy.Acceptance,
                CalibrationDatasetId = policy.CalibrationDatasetId, TestDatasetId = policy.TestDatasetId, ProposalsOnly = policy.ProposalsOnly
            };
        }

        private static string PairId(BertFusionBinding b) => ModelJson.Hash(string.Join("\n", b.SvmManifestSha256, b.BertFilesSha256, b.CatalogSha256,
            b.SvmTextProfile, b.BertTextProfile, string.Join("|", b.Labels), b.Recipe.Weight.ToString("R", CultureInfo.InvariantCulture),
            b.Recipe.RankConstant.ToString("R", CultureInfo.InvariantCulture), b.ModelId));

        public BertFusionBinding Binding { get; init; }
        public string VersionId { get; init; }
        public BertFusionAcceptance Acceptance { get; init; }
        public string CalibrationDatasetId { get; init; }
        public string TestDatasetId { get; init; }
        public bool ProposalsOnly { get; init; }
    }

    public static class BertFusion
    {
        /// <summary>The classifier's active labels must be labels of the model, at least one of them.</summary>
        public static void ValidateCoverage(IReadOnlyList<string> labels, IReadOnlyList<string> classifierActiveLabels)
        {
            if (classifierActiveLabels.Count == 0 || classifierActiveLabels.Any(label => !labels.Contains(label)))
                throw new InvalidDataException("The linked classifier's active labels must be process keys of this SelectionList model, at least one of them.");
        }

        /// <summary>
        /// Fuses the SVM ranking and the classifier's ranking (of its active labels only) by the
        /// binding's recipe; equal fused scores keep the SVM order. Review unless both sides have
        /// evidence, the classifier does not call the document unknown, a fitted acceptance exists,
        /// automatic acceptance is on, both text profiles are the ones the policy was fitted for, it
        /// was calibrated and tested on separate datasets, and the top fused score and margin reach
        /// the acceptance.
        /// </summary>
        public static ModelPrediction Decide(BertFusionEvidence evidence, BertFusionBinding binding, string versionId, BertFusionAcceptance acceptance, string calibrationDatasetId, string testDatasetId, bool enableAutomaticAcceptance, string svmTextProfile, string bertTextProfile)
        {
            var labels = evidence.Labels;
            var svmRanks = Ranks(evidence.SvmScores, _ => true);
            var bertRanks = Ranks(evidence.BertScores, i => evidence.BertActiveLabels?.Contains(labels[i]) ?? true);
            var (weight, k) = (binding.Recipe.Weight, binding.Recipe.RankConstant);
            var scores = labels.Select((_, i) => (evidence.SvmAvailable ? (1 - weight) / (k + svmRanks[i]) : 0)
                + (evidence.BertAvailable && bertRanks[i] > 0 ? weight / (k + bertRanks[i]) : 0)).ToArray();
            var order = Enumerable.Range(0, labels.Length).OrderByDescending(i => scores[i]).ThenBy(i => svmRanks[i]).ToArray();
            var top = order.Length == 0 ? 0 : scores[order[0]];
            double? margin = order.Length > 1 ? top - scores[order[1]] : null;
            var reason = !evidence.SvmAvailable || !evidence.BertAvailable ? "FUSION_MISSING_INPUT_REVIEW_ONLY"
                : evidence.BertUnknown ? "BERT_UNKNOWN_REVIEW_ONLY"
                : acceptance == null ? "FUSION_NOT_CERTIFIED"
                : !enableAutomaticAcceptance ? "REVIEW_ONLY"
                : binding.SvmTextProfile != svmTextProfile || binding.BertTextProfile != bertTextProfile ? "TEXT_PROFILE_MISMATCH"
                : ModelSnapshot.Certification(calibrationDatasetId, testDatasetId)
                    ?? (top < acceptance.MinimumScore || margin < acceptance.MinimumMargin ? "BELOW_ACCEPTANCE_THRESHOLD" : "CERTIFIED_FUSION_MATCH");
            return new ModelPrediction
            {
                ProcessKey = reason == "CERTIFIED_FUSION_MATCH" ? labels[order[0]] : null,
                TopThree = order.Take(3).Select(i => labels[i]).ToArray(),
                Score = order.Length == 0 ? null : top, Margin = margin, Scores = scores, ScoreLabels = labels,
                DecisionStatus = reason == "CERTIFIED_FUSION_MATCH" ? "AutoMatch" : "Review", Reason = reason,
                ModelId = binding.ModelId, VersionId = versionId, Method = "svm-bert-fusion"
            };
        }

        /// <summary>1-based ranks by descending score among the indexes ranked (equal scores keep their order); 0 for the others.</summary>
        private static int[] Ranks(double[] scores, Func<int, bool> ranked)
        {
            var ranks = new int[scores.Length];
            var rank = 0;
            foreach (var i in ModelSnapshot.Rank(scores).Where(ranked)) ranks[i] = ++rank;
            return ranks;
        }
    }
}
