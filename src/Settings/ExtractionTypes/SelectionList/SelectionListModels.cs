/*
 * Defines the mutable catalog model read with System.Text.Json and the init-only input and result
 * types for matching documents against that catalog. A catalog holds sources, actors,
 * normalization, scoring settings and processes. Each process nests applicability, official text,
 * valuation rules, enrichment signals and subprocesses. On the result side, a document supplies
 * text per channel and page, while candidates, evidence, diagnostics and a subprocess resolution
 * describe the outcome. Most collection and nested-object members start as empty instances, so a
 * member absent from the JSON or left unset leaves an empty value rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>
/// Root object of a catalog; each nested section defaults to an empty list or a new instance,
/// except DiagnosticProbes.
/// </summary>
public sealed class SelectionListCatalog
{
    /// <summary>
    /// Bound to the JSON key "$schema" through the attribute, since that key is not a valid C#
    /// identifier; all other members use their own names as keys.
    /// </summary>
    [JsonPropertyName("$schema")] public string Schema { get; set; }
    /// <summary>
    /// SchemaVersion and Language keep "1.0" and "nl-NL" when the JSON omits them.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.0";
    public string CatalogId { get; set; }
    public string CatalogVersion { get; set; }
    public string Language { get; set; } = "nl-NL";
    public string Customer { get; set; }
    public List<string> ActiveActorIds { get; set; } = new();
    public List<SelectionListSource> Sources { get; set; } = new();
    public List<SelectionListActor> Actors { get; set; } = new();
    public SelectionListNormalization Normalization { get; set; } = new();
    public SelectionListScoring Scoring { get; set; } = new();
    public List<SelectionListProcess> Processes { get; set; } = new();
    public List<SelectionListChange> ChangeLog { get; set; } = new();
    /// <summary>
    /// Has no initializer, so it stays null when absent, unlike Normalization and Scoring, which
    /// always start as new instances.
    /// </summary>
    public SelectionListDiagnosticProbeSettings DiagnosticProbes { get; set; }
}

/// <summary>
/// EffectiveFrom, EffectiveTo and Sha256 are kept as plain strings; nothing here parses or checks
/// their format.
/// </summary>
public sealed class SelectionListSource
{
    public string SourceId { get; set; }
    public string Title { get; set; }
    public string Authority { get; set; }
    public string PublicationId { get; set; }
    public string Url { get; set; }
    public string Sha256 { get; set; }
    public string EffectiveFrom { get; set; }
    public string EffectiveTo { get; set; }
}

/// <summary>
/// Aliases and OrganizationUnits start empty, so an actor with only an id and name still enumerates
/// without null checks.
/// </summary>
public sealed class SelectionListActor
{
    public string ActorId { get; set; }
    public string Name { get; set; }
    public List<string> Aliases { get; set; } = new();
    public List<string> OrganizationUnits { get; set; } = new();
}

/// <summary>
/// None is a computed property that builds a fresh instance on every read, so a caller that adds
/// stop words to it changes only its own copy.
/// </summary>
public sealed class SelectionListNormalization
{
    /// <summary>A normalisation without stop words or synonyms.</summary>
    public static SelectionListNormalization None => new();

    public List<string> StopWords { get; set; } = new();
    public List<SelectionListSynonym> Synonyms { get; set; } = new();
}

/// <summary>
/// One stop-word-free rewrite entry pairing a From value with a To value; Source and ReviewStatus
/// are free-form strings.
/// </summary>
public sealed class SelectionListSynonym
{
    public string From { get; set; }
    public string To { get; set; }
    public string Source { get; set; }
    public string ReviewStatus { get; set; }
}

/// <summary>
/// ChannelWeights uses OrdinalIgnoreCase, so "Page1" and "page1" reach the same entry. Its seven
/// preset weights range from 5.0 for filename to 1.0 for remaining. These entries and that comparer
/// come from the initializer and apply when the property is absent from the JSON.
/// </summary>
public sealed class SelectionListScoring
{
    public Dictionary<string, double> ChannelWeights { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["filename"] = 5.0,
        ["path"] = 3.0,
        ["metadata"] = 3.5,
        ["page1"] = 4.0,
        ["page2"] = 2.5,
        ["page3"] = 2.0,
        ["remaining"] = 1.0
    };

    public double AutoMatchThreshold { get; set; } = .65; // Fallback for legacy consumers; pack values take precedence.
    public double ReviewThreshold { get; set; } = .35; // Fallback for legacy consumers; pack values take precedence.
    /// <summary>
    /// MinimumMargin defaults to .15. MinimumContentSignalsForAutoMatch has no initializer and so
    /// is 0 unless the catalog sets it.
    /// </summary>
    public double MinimumMargin { get; set; } = .15;
    public int MinimumContentSignalsForAutoMatch { get; set; }
    /// <summary>
    /// The catalog-wide default here is 2, while SelectionListSubprocess defaults its own
    /// MinimumDistinctSignals to 1.
    /// </summary>
    public int MinimumDistinctSignals { get; set; } = 2;
    public int MinimumUniquePositiveSignals { get; set; } = 1;
    public int MaxContentChannelsPerSignal { get; set; } = 1;
    public double SharedSignalPenaltyPower { get; set; } = .5;
    public double ScoreNormalization { get; set; } = 12.0;
}

/// <summary>
/// ParentProcessKey refers to another process only by string key; no object link is held, so
/// resolving it needs a lookup over Processes.
/// </summary>
public sealed class SelectionListProcess
{
    public string ProcessKey { get; set; }
    public string SelectionListId { get; set; }
    public string SelectionListTitle { get; set; }
    public string Code { get; set; }
    public string ParentProcessKey { get; set; }
    public List<string> Path { get; set; } = new();
    public List<string> ActorIds { get; set; } = new();
    public SelectionListApplicability Applicability { get; set; } = new();
    public SelectionListOfficial Official { get; set; } = new();
    public List<SelectionListValuationRule> ValuationRules { get; set; } = new();
    public SelectionListEnrichment Enrichment { get; set; } = new();
    public List<SelectionListSubprocess> Subprocesses { get; set; } = new();
    public string SubprocessValuationPolicy { get; set; } = // Compatibility fallback for packs that omit the process policy.
        "RequireAgreement";
    /// <summary>
    /// The declaration of SubprocessValuationSourceReferences is split across lines; it is an
    /// ordinary list property that starts empty.
    /// </summary>
    public List<SelectionListSourceReference>
        SubprocessValuationSourceReferences
    { get; set; } = new();
}

/// <summary>
/// Subprocess matching settings mirror the enrichment signals of a process. OverridesSubprocessKeys
/// and ValuationRuleIds hold string keys, not object references.
/// </summary>
public sealed class SelectionListSubprocess
{
    public string SubprocessKey { get; set; }
    public string SourceRecordId { get; set; }
    public string Name { get; set; }
    public List<SelectionListSignal> PositiveSignals { get; set; } = new();
    public List<SelectionListSignal> NegativeSignals { get; set; } = new();
    public List<string> RequiredSignalGroups { get; set; } = new();
    public string ExclusiveGroup { get; set; }
    public int MinimumDistinctSignals { get; set; } = 1;
    public List<string> OverridesSubprocessKeys { get; set; } = new();
    public List<string> ValuationRuleIds { get; set; } = new();
    public List<SelectionListSourceReference> SourceReferences { get; set; } = new();
}

/// <summary>
/// Init-only result. Its list members default to Array.Empty, so an unset resolution can be
/// enumerated safely. ValuationRule and DeterminingValuationRuleId stay null when not given.
/// </summary>
public sealed class SelectionListSubprocessResolution
{
    public SelectionListSubprocessStatus Status { get; init; }
    public SelectionListValuationStatus ValuationStatus { get; init; }

    public IReadOnlyList<SelectionListSubprocess> Subprocesses { get; init; } =
        Array.Empty<SelectionListSubprocess>();

    public IReadOnlyList<SelectionListEvidence> Evidence { get; init; } =
        Array.Empty<SelectionListEvidence>();

    public IReadOnlyList<string> ValuationRuleIds { get; init; } =
        Array.Empty<string>();

    public SelectionListValuationRule ValuationRule { get; init; }
    public string DeterminingValuationRuleId { get; init; }
}

/// <summary>
/// The included and excluded actor lists both start empty. EffectiveFrom and EffectiveTo are
/// unparsed strings.
/// </summary>
public sealed class SelectionListApplicability
{
    public List<string> IncludedActorIds { get; set; } = new();
    public List<string> ExcludedActorIds { get; set; } = new();
    public string EffectiveFrom { get; set; }
    public string EffectiveTo { get; set; }
}

/// <summary>
/// Holds the official wording of a process: title, description, examples, scope and exclusions,
/// each list starting empty.
/// </summary>
public sealed class SelectionListOfficial
{
    public string Title { get; set; }
    public string Description { get; set; }
    public List<string> Examples { get; set; } = new();
    public List<string> Scope { get; set; } = new();
    public List<string> Exclusions { get; set; } = new();
    public List<SelectionListSourceReference> SourceReferences { get; set; } = new();
}

/// <summary>
/// Page is nullable, so a reference can name a section without a page number.
/// </summary>
public sealed class SelectionListSourceReference
{
    public string SourceId { get; set; }
    public int? Page { get; set; }
    public string Section { get; set; }
}

/// <summary>
/// Enabled defaults to true, so a rule whose JSON lacks the key counts as enabled. Priority
/// defaults to 0.
/// </summary>
public sealed class SelectionListValuationRule
{
    public string RuleId { get; set; }
    public bool Enabled { get; set; } = true;
    public SelectionListTrigger Trigger { get; set; } = new();
    public SelectionListValuationConditions Conditions { get; set; } = new();
    public string Action { get; set; }
    public string Raw { get; set; }
    public string Period { get; set; }
    public int Priority { get; set; }
    public List<string> SelectionCriteria { get; set; } = new();
    public List<SelectionListSourceReference> SourceReferences { get; set; } = new();
}

public sealed class SelectionListTrigger
{
    public string Code { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// Holds three lists of signal group names for the all, any and none cases.
/// </summary>
public sealed class SelectionListValuationConditions
{
    public List<string> AllSignalGroups { get; set; } = new();
    public List<string> AnySignalGroups { get; set; } = new();
    public List<string> NoneSignalGroups { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps this computed flag out of serialized output and out of reading. It is true
    /// only when all three lists have zero entries; for example, a single entry in NoneSignalGroups
    /// makes it false.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        AllSignalGroups.Count == 0 &&
        AnySignalGroups.Count == 0 &&
        NoneSignalGroups.Count == 0;
}

public sealed class SelectionListEnrichment
{
    public string ReviewStatus { get; set; }
    public List<SelectionListSignal> PositiveSignals { get; set; } = new();
    public List<SelectionListSignal> NegativeSignals { get; set; } = new();
    public List<string> RequiredSignalGroups { get; set; } = new();
    public List<string> DocumentTypeHints { get; set; } = new();
    public List<SelectionListConfusion> ConfusedWith { get; set; } = new();
    public List<SelectionListProvenance> Provenance { get; set; } = new();
}

/// <summary>
/// Defaults apply per signal when the JSON omits them: MatchMode "exactPhrase", MaxTokenSpan 40 and
/// Weight 1.
/// </summary>
public sealed class SelectionListSignal
{
    public string SignalId { get; set; }
    public string Value { get; set; }
    public string Group { get; set; }
    public string Source { get; set; }
    public string ReviewStatus { get; set; }
    public string MatchMode { get; set; } = "exactPhrase";
    public List<SelectionListTermGroup> TermGroups { get; set; } = new();
    public List<SelectionListTermGroup> DocumentTermGroups { get; set; } = new();
    public List<string> ContextExcludePatterns { get; set; } = new();
    public int MaxTokenSpan { get; set; } = 40;
    public double Weight { get; set; } = 1;
    public List<string> Channels { get; set; } = new();
}

/// <summary>
/// GroupId names a group whose AnyOf list holds alternative terms.
/// </summary>
public sealed class SelectionListTermGroup
{
    public string GroupId { get; set; }
    public List<string> AnyOf { get; set; } = new();
}

/// <summary>
/// Positional record with value-based equality. Its list members are compared by reference, not by
/// their contents.
/// </summary>
public sealed record SelectionListContextDiagnostic(string SignalId, string Channel, IReadOnlyList<string> ObservedGroups, int? MinimumTokenSpan, bool WithinWindow, bool PageScoped)
{
    public IReadOnlyList<string> ObservedDocumentGroups { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to true, so a diagnostic built without a document-level check is judged by
    /// WithinWindow alone.
    /// </summary>
    public bool DocumentContextSatisfied { get; init; }=true;
    /// <summary>
    /// Both conditions must hold. For example, WithinWindow true with DocumentContextSatisfied
    /// false gives false.
    /// </summary>
    public bool Matched=>WithinWindow&&DocumentContextSatisfied;
}

/// <summary>
/// ProcessKey names the process this one is confused with; Distinctions lists what tells the two
/// apart.
/// </summary>
public sealed class SelectionListConfusion
{
    public string ProcessKey { get; set; }
    public List<string> Distinctions { get; set; } = new();
}

public sealed class SelectionListProvenance
{
    public string Kind { get; set; }
    public string Source { get; set; }
    public string GeneratedAt { get; set; }
    public string ReviewStatus { get; set; }
}

public sealed class SelectionListChange
{
    public string Version { get; set; }
    public string Date { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// Init-only input describing one document. Channels maps channel names to text, and Pages maps
/// integer page keys to text. Both default to empty dictionaries, and DocumentDate may be null.
/// </summary>
public sealed class SelectionListDocument
{
    public string FileName { get; init; }
    public string OriginalPath { get; init; }
    public string Metadata { get; init; }
    public string ActorId { get; init; }
    public string SelectionListId { get; init; }

    public IReadOnlyCollection<string> AllowedProcessKeys { get; init; } =
        Array.Empty<string>();

    public IReadOnlyDictionary<string, string> Channels { get; init; } =
        new Dictionary<string, string>();

    public IReadOnlyDictionary<int, string> Pages { get; init; } =
        new Dictionary<int, string>();

    public DateTime? DocumentDate { get; init; }
}

/// <summary>
/// Negative marks evidence from a negative signal. Contribution carries its numeric share of the
/// score.
/// </summary>
public sealed class SelectionListEvidence
{
    public string SignalId { get; init; }
    public string Channel { get; init; }
    public string Group { get; init; }
    public bool Negative { get; init; }
    public double Contribution { get; init; }
}

/// <summary>
/// MatchedGroups compares with OrdinalIgnoreCase, so group names differing only in case count once.
/// ContextDiagnostics and Evidence start empty.
/// </summary>
public sealed class SelectionListCandidate
{
    public SelectionListProcess Process { get; init; }
    public double RawScore { get; init; }
    public double Score { get; init; }
    public double PreselectionScore { get; init; }
    public double CalibrationScore { get; init; }
    public double RuleRawScore { get; init; }
    public double RuleScore { get; init; }
    public int RuleDistinctPositiveSignals { get; init; }
    public int RuleUniquePositiveSignals { get; init; }
    public int ContentPositiveSignals { get; init; }
    public int DistinctPositiveSignals { get; init; }
    public int UniquePositiveSignals { get; init; }

    public List<SelectionListContextDiagnostic> ContextDiagnostics { get; init; } = new();

    public HashSet<string> MatchedGroups { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<SelectionListEvidence> Evidence { get; init; } = new();
}

/// <summary>
/// Mixes settable members (the two normalization fields) with init-only ones, so only
/// TextNormalizationSource and TextNormalizationSha256 can change after construction.
/// </summary>
public sealed class SelectionListDiagnosticFeatureSnapshot
{
    public string TextNormalizationSource { get; set; }
    public string TextNormalizationSha256 { get; set; }
    public string KeyId { get; init; }
    public int BucketCount { get; init; }
    public List<SelectionListDiagnosticChannel> Channels { get; init; } = new();
}

public sealed class SelectionListDiagnosticChannel
{
    public string Name { get; init; }
    public int CharacterCount { get; init; }
    public int TokenCount { get; init; }
    public List<SelectionListDiagnosticBucket> FeatureBuckets { get; init; } = new();
}

/// <summary>
/// Pairs an integer bucket index with an integer value inside a channel's FeatureBuckets list.
/// </summary>
public sealed class SelectionListDiagnosticBucket
{
    public int Bucket { get; init; }
    public int Value { get; init; }
}

/// <summary>
/// Init-only outcome of one match. Collections default to Array.Empty, and TopThreeValuation and
/// DiagnosticProbes default to new instances. BestCandidate, Preselection and Calibration stay null
/// unless given.
/// </summary>
public sealed class SelectionListMatchResult
{
    public SelectionListDecisionStatus DecisionStatus { get; init; }
    public SelectionListValuationStatus ValuationStatus { get; init; }
    public SelectionListCandidate BestCandidate { get; init; }
    public SelectionListValuationRule ValuationRule { get; init; }
    public string DeterminingValuationRuleId { get; init; }

    public IReadOnlyList<SelectionListCandidate> Candidates { get; init; } =
        Array.Empty<SelectionListCandidate>();

    public double ScoreMargin { get; init; }
    public bool CandidateTypeFilterApplied { get; init; }
    public int CandidateTypeValueCount { get; init; }
    public int CandidateTypeCatalogMatchCount { get; init; }
    public SelectionListPreselectionResult Preselection { get; init; }
    public SelectionListCalibrationResult Calibration { get; init; }

    public IReadOnlyList<SelectionListCandidateValuation> TopThreeCandidates { get; init; } =
        Array.Empty<SelectionListCandidateValuation>();

    public SelectionListTopThreeValuation TopThreeValuation { get; init; } = new();
    public SelectionListDiagnosticProbeResult DiagnosticProbes { get; init; } = new();
    public IReadOnlyList<string> DecisionReasons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TopThreeProcessKeys { get; init; } = Array.Empty<string>();

    public IReadOnlyList<SelectionListProcessDiagnostic> ProcessDiagnostics { get; init; } =
        Array.Empty<SelectionListProcessDiagnostic>();

    public IReadOnlyList<string> ValuationRuleIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Starts as a resolution whose Status is Disabled, so a result built without a resolution
    /// reports Disabled rather than the enum's default value.
    /// </summary>
    public SelectionListSubprocessResolution SubprocessResolution { get; init; } = new()
    {
        Status = SelectionListSubprocessStatus.Disabled
    };
}
