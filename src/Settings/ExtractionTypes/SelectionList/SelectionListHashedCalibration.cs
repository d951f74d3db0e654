using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/*
 * SelectionListHashedCalibration.cs
 *
 * Purpose:
 *   Loads the optional hashed-feature selection-list calibration artifact.
 *
 * Description:
 *   The artifact is independent of final labels and process identifiers.
 *   Rule-derived evidence is labelled only to identify sensitive reducer
 *   channels. The extractor uses process and hash-key identifiers for artifact
 *   integrity checks and writes only nested diagnostic scores to the existing
 *   decision contract. It carries no request labels, client procedures, exact
 *   dates, entity names, extraction results, selected lists, or decision
 *   outcome.
 */

/// <summary>
/// The hashed score model and compact thresholds embedded with the definitions.
/// </summary>
public sealed class SelectionListHashedCalibration
{
    /// <summary>
    /// Stable trained-model identifier.
    /// </summary>
    public string? ModelId { get; set; }

    /// <summary>
    /// Model training generation within the release. This does not imply semantic versioning.
    /// </summary>
    public string? ModelVersion { get; set; }

    /// <summary>
    /// Algorithm identifier expected in both artifacts.
    /// </summary>
    public string Algorithm { get; set; } = "linear-ridge-hmac-ngram-v1";

    /// <summary>
    /// Feature-hashing algorithm identifier.
    /// </summary>
    public string FeatureAlgorithm { get; set; } = "HMAC-SHA256-feature-hashing-v1";

    /// <summary>
    /// Hashing key identifier.
    /// </summary>
    public string? FeatureHashKeyId { get; set; }

    /// <summary>
    /// Signal reducers used by every shipped channel.
    /// </summary>
    public List<string> Channels { get; set; } = new();

    /// <summary>
    /// Pre-hash numeric transform used by document channels.
    /// </summary>
    public string InputNormalization { get; set; } = "signed-log1p-l2-v1";

    /// <summary>
    /// Text reducer used before token hashing.
    /// </summary>
    public SelectionListNormalization FeatureTextNormalization { get; set; } = SelectionListNormalization.None;

    /// <summary>
    /// Hashed token bucket count shared by producer and consumer.
    /// </summary>
    public int FeatureBucketCount { get; set; }

    /// <summary>
    /// Ridge coefficient used by training.
    /// </summary>
    public double Ridge { get; set; } = 0.1;

    /// <summary>
    /// Largest number of positive non-zero features a process is trimmed to.
    /// </summary>
    public int MaxFeaturesPerProcess { get; set; } = 1024;

    /// <summary>
    /// Additive per-process score bias applied after the global score calculation.
    /// </summary>
    public double ProcessBoost { get; set; } = 48.0;

    /// <summary>
    /// Softmax temperature.
    /// </summary>
    public double Temperature { get; set; } = 0.1;

    /// <summary>
    /// Minimum final top score for an automatic match.
    /// </summary>
    public double AutoMatchMinimumScore { get; set; } = 0.30;

    /// <summary>
    /// Minimum margin over the runner-up for automatic matching.
    /// </summary>
    public double AutoMatchMinimumMargin { get; set; } = 0.20;

    /// <summary>
    /// Global automatic-match policy; diagnostics can still be recorded if false.
    /// </summary>
    public bool AutoMatchEnabled { get; set; } = true;

    /// <summary>
    /// Requires a competitive margin between the final and unfiltered winners.
    /// The unfiltered comparison is diagnostic and remains available even when
    /// this gate rejects automatic matching.
    /// </summary>
    public bool RequireUnfilteredMargin { get; set; }

    /// <summary>
    /// Requires the model's top process and list to agree with the already
    /// prepared deterministic denominator result. A disagreement is recorded
    /// as a diagnostic, but the deterministic result is retained.
    /// </summary>
    public bool RequireRuleAutoMatchAgreement { get; set; }

    /// <summary>
    /// Optional per-process threshold overrides.
    /// </summary>
    public List<SelectionListCalibrationProfile> Profiles { get; set; } = new();

    /// <summary>
    /// SHA-256 hash of the output catalog this evidence artifact describes.
    /// </summary>
    public string? CatalogSha256 { get; set; }

    /// <summary>
    /// SHA-256 hash of the source definitions used to derive the catalog.
    /// </summary>
    public string? GoldenSetSha256 { get; set; }

    /// <summary>
    /// Number of documents used for fitting.
    /// </summary>
    public int TrainingRowCount { get; set; }

    /// <summary>
    /// Optional validation measurement; this is not a decision threshold.
    /// </summary>
    public double ValidationTopOneAccuracy { get; set; }

    /// <summary>
    /// Optional validation measurement; this is not a decision threshold.
    /// </summary>
    public double ValidationTopThreeAccuracy { get; set; }
}

/// <summary>
/// Optional per-process calibration values.
/// The global artifact remains the fallback when this profile is absent.
/// </summary>
public sealed class SelectionListCalibrationProfile
{
    /// <summary>
    /// Internal process identifier.
    /// </summary>
    public string? ProcessKey { get; set; }

    /// <summary>
    /// Calibrated minimum top score for this profile.
    /// </summary>
    public double? AutoMatchMinimumScore { get; set; }

    /// <summary>
    /// Calibrated competitive margin for this profile.
    /// </summary>
    public double? AutoMatchMinimumMargin { get; set; }

    /// <summary>
    /// Rows trained for this profile. Informational audit only.
    /// </summary>
    public int TrainingRowCount { get; set; }

    /// <summary>
    /// Validation rows used during calibration. Informational audit only.
    /// </summary>
    public int ValidationSampleCount { get; set; }

    /// <summary>
    /// Explicit per-process automatic-match policy.
    /// </summary>
    public bool AutoMatchEnabled { get; set; } = true;

    /// <summary>
    /// Sparse learned coefficients for this process profile.
    /// </summary>
    public List<SelectionListCalibrationFeature> Features { get; set; } = new();
}

/// <summary>
/// One non-zero coefficient in an exported sparse profile.
/// </summary>
public sealed class SelectionListCalibrationFeature
{
    /// <summary>
    /// Bucket index in the artifact hashing space.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Learned coefficient for this bucket.
    /// </summary>
    public double Weight { get; set; }
}

/// <summary>
/// Nested informational scores produced by the hashed calibrator.
/// </summary>
public sealed class SelectionListCalibrationResult
{
    /// <summary>
    /// Model identity of the artifact that produced these scores, copied so a stored result can be
    /// traced back to its calibration.
    /// </summary>
    public string? ModelId { get; init; }
    public string? ModelVersion { get; init; }
    /// <summary>
    /// Hash-key identifier that was in force when scoring; results from different keys live in
    /// different bucket spaces and are not comparable.
    /// </summary>
    public string? FeatureHashKeyId { get; init; }
    /// <summary>
    /// Process with the highest final score; may be null when no process was scored.
    /// </summary>
    public string? TopProcessKey { get; init; }
    /// <summary>
    /// Final top score that is compared with the minimum top-score threshold, either from the
    /// matching profile or from the global fallback.
    /// </summary>
    public double TopScore { get; init; }
    /// <summary>
    /// Gap between the top score and the runner-up, compared with the minimum margin threshold. A
    /// margin of 0.25 passes the 0.20 default, and 0.15 fails it.
    /// </summary>
    public double ScoreMargin { get; init; }
    /// <summary>
    /// The same margin taken before evidence filtering. It stays filled in even when the
    /// unfiltered-margin gate rejects automatic matching.
    /// </summary>
    public double UnfilteredScoreMargin { get; init; }
    /// <summary>
    /// Left settable, unlike the other members, so a later gate can record why automatic matching
    /// was refused after the result has been built.
    /// </summary>
    public string? AutoMatchRejectionReason { get; set; }
    /// <summary>
    /// Mirrors the rule-agreement setting used for this run. When it is true and the model
    /// disagrees, the deterministic result is kept.
    /// </summary>
    public bool RuleAutoMatchAgreementRequired { get; init; }
    /// <summary>
    /// Process keys are matched case-insensitively, so keys that differ only in letter case share
    /// one entry.
    /// </summary>
    public Dictionary<string, double> ProcessScores { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);
}
