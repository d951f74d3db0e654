/*
 * Scores one document's hashed feature buckets against per-process weight profiles from a
 * calibration model and decides whether the top-scoring process may be auto-matched. The
 * constructor lays every model channel out as its own block in one flat feature index space.
 * Evaluate checks that the snapshot was built the way the model expects, log-scales and
 * length-normalizes the bucket values, takes a weighted sum per profile, ranks the results and
 * records why the top process would be rejected. The other public methods read an existing result,
 * applying model thresholds that a profile may override.
 */
using System.IO;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>
/// Evaluates a hashed calibration model against precomputed hashed document features.
/// </summary>
public sealed class SelectionListCalibrationEvaluator
{
    private readonly SelectionListHashedCalibration _model;
    private readonly Dictionary<string, int> _channelOffsets;
    private readonly string _featureTextNormalizationSha256;

    public SelectionListCalibrationEvaluator(SelectionListHashedCalibration model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // Fingerprinted once here; a null value turns off the normalization check in Evaluate.
        _featureTextNormalizationSha256 = model.FeatureTextNormalization is null ? null : SelectionListFeatureNormalization.Fingerprint(model.FeatureTextNormalization);
        // Each channel gets a block of FeatureBucketCount indices: with 1024 buckets and channels
        // [a, b], bucket 5 of b maps to 1029. Channel names that differ only by case make
        // ToDictionary throw.
        _channelOffsets = model.Channels.Select((channel, index) => (channel, index: index * model.FeatureBucketCount)).ToDictionary(item => item.channel, item => item.index, StringComparer.OrdinalIgnoreCase);
    }

    public SelectionListHashedCalibration Model => _model;

    public SelectionListCalibrationResult? Evaluate(SelectionListDiagnosticFeatureSnapshot snapshot, IEnumerable<string> allowedProcessKeys = null)
    {
        // A missing snapshot throws, while a snapshot with no usable values only yields null
        // below.
        if (snapshot is null)
            throw new InvalidDataException($"Calibration model '{_model.ModelId}' requires hashed document features.");
        if (!string.Equals(snapshot.KeyId, _model.FeatureHashKeyId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Calibration model '{_model.ModelId}' expects feature hash key id '{_model.FeatureHashKeyId}', but '{snapshot.KeyId ?? "none"}' was supplied.");
        if (snapshot.BucketCount != _model.FeatureBucketCount)
            throw new InvalidDataException($"Calibration model '{_model.ModelId}' expects {_model.FeatureBucketCount} feature buckets, but {snapshot.BucketCount} were supplied.");
        if (_featureTextNormalizationSha256 is not null && !string.Equals(snapshot.TextNormalizationSha256, _featureTextNormalizationSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Calibration model '{_model.ModelId}' requires features made with its declared text normalization.");

        var scaledValues = new Dictionary<int, double>();
        double sumSquares = 0;
        foreach (var channel in snapshot.Channels)
        {
            // Snapshot channels the model does not know are ignored.
            if (!_channelOffsets.TryGetValue(channel.Name, out var offset))
                continue;
            foreach (var bucket in channel.FeatureBuckets)
            {
                // Signed log scaling: 3 becomes ln 4 ≈ 1.386, -3 becomes -1.386, 0 stays 0.
                var scaled = Math.CopySign(Math.Log(1 + Math.Abs(bucket.Value)), bucket.Value);
                scaledValues[offset + bucket.Bucket] = scaled;
                sumSquares += scaled * scaled;
            }
        }
        // No matching channels or only zero values leave nothing to score.
        if (sumSquares <= 0)
            return null;

        // Dividing by the norm turns the values into a unit vector, so profile scores do not grow
        // with document size.
        var norm = Math.Sqrt(sumSquares);
        // Null means no filter; an empty list filters out every process and leads to null at the
        // ranking check.
        var allowed = allowedProcessKeys is null ? null : allowedProcessKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in _model.Profiles)
        {
            double score = 0;
            foreach (var feature in profile.Features)
            {
                // Profile features whose index the document never filled add nothing.
                if (scaledValues.TryGetValue(feature.Index, out var value))
                    score += value / norm * feature.Weight;
            }
            scores[profile.ProcessKey] = score;
        }
        // Equal scores are ordered by ordinal key so the top pick is deterministic.
        var ranked = scores.Where(item => allowed is null || allowed.Contains(item.Key)).OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).ToList();
        if (ranked.Count == 0)
            return null;
        // With scores A 0.8, B 0.5, C 0.9 and allowed {A, B}: top A, ScoreMargin 0.3,
        // UnfilteredScoreMargin 0.8 - 0.9 = -0.1. A lone candidate's ScoreMargin is its own score.
        var result = new SelectionListCalibrationResult
        {
            ModelId = _model.ModelId,
            ModelVersion = _model.ModelVersion,
            FeatureHashKeyId = _model.FeatureHashKeyId,
            RuleAutoMatchAgreementRequired = _model.RequireRuleAutoMatchAgreement,
            TopProcessKey = ranked[0].Key,
            TopScore = ranked[0].Value,
            ScoreMargin = ranked.Count > 1 ? ranked[0].Value - ranked[1].Value : ranked[0].Value,
            UnfilteredScoreMargin = ranked[0].Value - scores.Where(item => item.Key != ranked[0].Key).Select(item => item.Value).DefaultIfEmpty(0).Max(),
            ProcessScores = ranked.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase)
        };
        // Stored for the top key, so a null reason means the result already qualifies.
        result.AutoMatchRejectionReason = GetAutoMatchRejectionReason(result, result.TopProcessKey);
        return result;
    }

    public double GetContribution(SelectionListCalibrationResult result, string processKey)
    {
        // Null results, unknown keys and non-positive scores contribute nothing.
        if (result is null || !result.ProcessScores.TryGetValue(processKey, out var score) || score <= 0)
            return 0;
        // Temperature 0.1, top 0.8, score 0.6 gives -2 and a factor exp(-2) ≈ 0.135; the -50 floor
        // bounds the exponent.
        var relative = Math.Clamp((score - result.TopScore) / _model.Temperature, -50, 0);
        // Scores at or above the minimum get full strength; the 1e-6 floor keeps the divisor
        // positive.
        var strength = Math.Clamp(score / Math.Max(_model.AutoMatchMinimumScore, 1e-6), 0, 1);
        return _model.ProcessBoost * strength * Math.Exp(relative);
    }

    public bool IsStrongAutoMatch(SelectionListCalibrationResult result, string processKey)
    {
        return GetAutoMatchRejectionReason(result, processKey) is null;
    }

    public bool HasRuleAutoMatchConflict(SelectionListCalibrationResult result, string processKey)
    {
        // True only when agreement is required and calibration has a finite positive top pick that
        // differs from processKey.
        return _model.RequireRuleAutoMatchAgreement && result is not null && !string.IsNullOrWhiteSpace(result.TopProcessKey) &&
            double.IsFinite(result.TopScore) && result.TopScore > 0 && !string.Equals(result.TopProcessKey, processKey, StringComparison.OrdinalIgnoreCase);
    }

    public string GetAutoMatchRejectionReason(SelectionListCalibrationResult result, string processKey)
    {
        // Checks run in a fixed order and the first failure is returned; null means accepted.
        if (result is null)
            return "CalibrationUnavailable";
        if (!_model.AutoMatchEnabled)
            return "CalibrationAutoMatchDisabled";
        if (!string.Equals(result.TopProcessKey, processKey, StringComparison.OrdinalIgnoreCase))
            return "CalibrationCandidateNotTop";
        var profile = _model.Profiles.FirstOrDefault(item => string.Equals(item.ProcessKey, processKey, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
            return "CalibrationProfileMissing";
        if (!profile.AutoMatchEnabled)
            return "CalibrationProfileAutoMatchDisabled";
        // A profile's own minimum replaces the model default when it is set.
        if (!double.IsFinite(result.TopScore) || result.TopScore <= 0 || result.TopScore < (profile.AutoMatchMinimumScore ?? _model.AutoMatchMinimumScore))
            return "CalibrationBelowMinimumScore";
        // The unfiltered margin also counts processes excluded by allowedProcessKeys.
        var margin = _model.RequireUnfilteredMargin ? result.UnfilteredScoreMargin : result.ScoreMargin;
        if (!double.IsFinite(margin) || margin < (profile.AutoMatchMinimumMargin ?? _model.AutoMatchMinimumMargin))
            return "CalibrationInsufficientMargin";
        return null;
    }
}
