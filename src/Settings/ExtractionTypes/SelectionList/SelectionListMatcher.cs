/*
 * Ranks the catalog's processes against a document's text channels, decides whether the best one
 * is an automatic match, needs review or is unmatched, and then resolves its valuation rule. The
 * constructor keeps processes that fit the active actors, compiles every signal once with its IDF
 * weight and shared-process count, and builds a token-to-process index. Match uses that index,
 * together with optional preselection and calibration scores, to pick candidates, scores each with
 * Score, ranks them and applies the catalog's threshold, margin and signal-count gates. Catalog
 * values and document text both pass through NormalizeForMatch, so both sides compare the same
 * tokens. Diagnostic probes and the top-three valuation comparison add report data after ranking
 * without changing it, and CreateDiagnosticFeatureSnapshot separately turns channels into keyed,
 * hashed bucket counts.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public sealed class SelectionListMatcher
{
    /// <summary>
    /// Replaces every run of characters that are neither letters nor decimal digits with one space,
    /// so punctuation and symbols act as token separators. The 250 ms timeout bounds each call.
    /// </summary>
    private static readonly Regex NonWordRegex = new(
        @"[^\p{L}\p{Nd}]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));
    private static readonly Regex WhiteSpaceRegex = new(
        @"\s+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Used by the feature snapshot to collapse every digit run to a single "0", so "nr12" and
    /// "nr345" both become "nr0" and hash to the same feature.
    /// </summary>
    private static readonly Regex DigitsRegex = new(
        @"\p{Nd}+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Splits raw text into passages after '.', '!', '?' or ';' (the lookbehind keeps the mark on
    /// the passage before it), at a blank line (optionally indented, with either line ending) and
    /// at a form feed.
    /// </summary>
    private static readonly Regex PassageBoundary = new(
        @"(?<=[.!?;])|\r?\n[\t ]*\r?\n|\f",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Both mode names count as proximity. CompileSignal stores either one as "proximity", so later
    /// checks compare against that single lowercased value.
    /// </summary>
    internal static bool IsProximityMode(string mode) =>
        string.Equals(mode, "proximity", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(mode, "proximityDocument", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Builds the key used to count how many processes share a signal. For proximity signals, the
    /// alternatives inside each group and the groups themselves are normalized and sorted
    /// ordinally, so a reordered but equivalent definition gives the same key. The span limit is
    /// part of that key. Other signals use their normalized value.
    /// </summary>
    private string SignalIdentity(SelectionListSignal signal)
    {
        if (IsContextRegexMode(signal.MatchMode)) return ContextRegexIdentity(signal);
        return IsProximityMode(signal.MatchMode)
            ? $"proximity:{signal.MaxTokenSpan}:{string.Join("&&", signal.TermGroups.Select(group => string.Join("||", group.AnyOf.Select(NormalizeForMatch).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))).Order(StringComparer.Ordinal))}:document:{string.Join("&&", signal.DocumentTermGroups.Select(group => string.Join("||", group.AnyOf.Select(NormalizeForMatch).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))).Order(StringComparer.Ordinal))}"
            : NormalizeForMatch(signal.Value);
    }
    /// <summary>
    /// Returns the ids of the document-level term groups that have at least one phrase occurring
    /// anywhere in the content channels. A signal counts as document-satisfied only when this list
    /// has as many entries as the signal has document groups, so an empty definition returns early
    /// and is satisfied.
    /// </summary>
    private IReadOnlyList<string> MatchDocumentContext(
        CompiledSignal signal,
        IReadOnlyDictionary<string, NormalizedChannel> channels)
    {
        if (signal.DocumentTermGroups.Length == 0) return Array.Empty<string>();
        // Only content channels whose weight is above zero are searched. A channel with overflow
        // pages contributes each page segment instead of its own text, so a phrase never matches
        // across a page boundary.
        var segments = channels
            .Where(item => IsContentChannel(item.Key) && GetChannelWeight(item.Key) > 0)
            .SelectMany(item => item.Value.ContextSegments ?? new[] { item.Value })
            .ToArray();
        // phrase[0] is always present because CompileSignal rejects empty phrases. The
        // start-plus-length check keeps the token-by-token comparison inside the segment.
        return signal.DocumentTermGroups.Where(group =>
                segments.Any(segment => group.Phrases.Any(phrase =>
                    segment.Positions.TryGetValue(phrase[0], out var starts) &&
                    starts.Any(start => start + phrase.Length <= segment.Tokens.Length &&
                        phrase.Select((token, offset) => token == segment.Tokens[start + offset]).All(equal => equal)))))
            .Select(group => group.GroupId)
            .ToArray();
    }
    /// <summary>
    /// Finds which term groups occur in the channel and the smallest token window that holds one
    /// hit from every group. Observed groups accumulate over all segments, but windows are measured
    /// only inside a single segment. A null MinimumTokenSpan means no segment held all groups.
    /// </summary>
    private static ContextMatch MatchContext(CompiledSignal signal, NormalizedChannel channel)
    {
        var observed = new HashSet<int>();
        int? minimumTokenSpan = null;
        // A channel without ContextSegments is searched as its own single segment.
        foreach (var segment in channel.ContextSegments ?? [channel])
        {
            // Each hit records the inclusive token range of one phrase occurrence. A token range
            // can produce hits for several groups when their phrases overlap.
            var hits = new List<(int Group, int Start, int End)>();
            for (var groupIndex = 0; groupIndex < signal.TermGroups.Length; groupIndex++)
            foreach (var phrase in signal.TermGroups[groupIndex].Phrases)
            {
                if (!segment.Positions.TryGetValue(phrase[0], out var starts)) continue;
                foreach (var start in starts)
                {
                    // Skips starts where the phrase would run past the end of the segment. The
                    // first token is already known to match through the position lookup, so the
                    // comparison starts at offset 1.
                    if (start + phrase.Length > segment.Tokens.Length) continue;
                    var matched = true;
                    for (var offset = 1; offset < phrase.Length; offset++)
                        if (segment.Tokens[start + offset] != phrase[offset]) { matched = false; break; }
                    if (!matched) continue;
                    observed.Add(groupIndex);
                    hits.Add((groupIndex, start, start + phrase.Length - 1));
                }
            }
            // Despite its name, each slot ends up holding the latest start seen so far for its
            // group; -1 marks a group not yet seen.
            var earliest = Enumerable.Repeat(-1, signal.TermGroups.Length).ToArray();
            var matchedGroups = 0;
            // Sweeps hits in order of end position. Once every group has been seen, the window
            // from the smallest of the groups' latest starts up to the current end covers one hit
            // per group. Example with groups A and B and hits A[2..2], B[7..8], A[9..9]: the
            // window after B spans 8-2+1=7 tokens, the window after the second A spans 9-7+1=3,
            // and the minimum is 3.
            foreach (var hit in hits.OrderBy(hit => hit.End).ThenBy(hit => hit.Start))
            {
                if (earliest[hit.Group] < 0) matchedGroups++;
                earliest[hit.Group] = Math.Max(earliest[hit.Group], hit.Start);
                if (matchedGroups != earliest.Length) continue;
                var span = hit.End - earliest.Min() + 1;
                minimumTokenSpan = minimumTokenSpan is null ? span : Math.Min(minimumTokenSpan.Value, span);
            }
        }
        // Group ids are returned in group-definition order, not in the order they were found.
        return new ContextMatch(observed.Order().Select(index => signal.TermGroups[index].GroupId).ToArray(), minimumTokenSpan);
    }
    internal static bool IsContextRegexMode(string? mode) => string.Equals(mode, "contextRegex", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Context patterns match case-insensitively and use the non-backtracking engine, with a 250 ms
    /// timeout on each match.
    /// </summary>
    internal static Regex CompileContextRegex(string pattern) => new(
        pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
        TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Each passage is normalized the same way as channel text. Because normalization strips the
    /// question mark, " ?" is appended to passages whose raw text ends with '?', so a context
    /// pattern can still test for questions. Passages that normalize to nothing are dropped.
    /// </summary>
    private static IEnumerable<string> CreateContextPassages(string raw) =>
        PassageBoundary.Split(raw ?? string.Empty)
            .Select(part => Normalize(part) is { Length: > 0 } value
                ? value + (part.TrimEnd().EndsWith('?') ? " ?" : "") : string.Empty)
            .Where(part => part.Length > 0);

    /// <summary>
    /// Identity for context-regex signals. It uses the raw pattern and the sorted exclusion
    /// patterns, and its document groups go through Normalize only, without synonyms or stop-word
    /// removal.
    /// </summary>
    private static string ContextRegexIdentity(SelectionListSignal signal) =>
        $"contextRegex:{signal.Value}:exclude:{string.Join("||", signal.ContextExcludePatterns.Order(StringComparer.Ordinal))}:document:{string.Join("&&", signal.DocumentTermGroups.Select(group => string.Join("||", group.AnyOf.Select(Normalize).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))).Order(StringComparer.Ordinal))}";
    /// <summary>
    /// Maps each indexed signal token (longer than one character) to the indices of the compiled
    /// processes whose positive or negative signals contain it. Match uses it to retrieve
    /// candidates without scoring every process.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _candidateIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Indices here and in the sets below are positions in _processes, which holds only processes
    /// that fit the active actors.
    /// </summary>
    private readonly Dictionary<string, int> _processIndexByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<int>> _processIndicesBySelectionList = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Processes with any regex-based signal are always candidates, because their matches cannot be
    /// predicted from tokens.
    /// </summary>
    private readonly HashSet<int> _regexProcesses = [];
    private readonly SelectionListCatalog _catalog;
    private readonly HashSet<string> _stopWords;
    private readonly CompiledProcess[] _processes;
    private readonly SelectionListPreselector? _preselector;
    private readonly SelectionListCalibrationEvaluator? _calibrationEvaluator;
    private readonly CompiledDiagnosticProbe[] _diagnosticProbes;
    /// <summary>
    /// Set only when some compiled signal has mode "proximity". NormalizeChannels builds per-page
    /// segments only when this flag or the context-regex flag is set.
    /// </summary>
    private readonly bool _hasProximitySignals;
    private readonly bool _hasContextRegexSignals;
    /// <summary>
    /// When set, feature snapshots normalize text with the calibration's rules instead of the
    /// catalog's. _featureTextNormalizationSha256 fingerprints whichever rule set is in use.
    /// </summary>
    private readonly SelectionListNormalization? _featureTextNormalization;
    private readonly string _featureTextNormalizationSha256;
    /// <summary>
    /// Order matters: stop words are normalized first because NormalizeForMatch reads _stopWords
    /// while processes compile, and the context-regex flag needs both compiled processes and
    /// compiled probes. A null catalog throws ArgumentNullException.
    /// </summary>
    public SelectionListMatcher(
        SelectionListCatalog catalog,
        SelectionListPreselectionCatalog? preselection = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        // Stop words are compared with tokens after Normalize, so they get the same folding here.
        // Entries that normalize to nothing are dropped.
        _stopWords = catalog.Normalization.StopWords
            .Select(Normalize)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Frequency tables are built only over processes that fit the active actors, so IDF and
        // sharing penalties reflect the processes that can actually be ranked.
        var activeProcesses = catalog.Processes.Where(IsApplicableToActiveActors).ToList();
        var tokenDocumentFrequency = BuildDocumentFrequencies(activeProcesses);
        var signalProcessFrequency = BuildSignalProcessFrequencies(activeProcesses);
        _processes = activeProcesses
            .Select((process, index) => Compile(process, index, tokenDocumentFrequency, signalProcessFrequency, activeProcesses.Count))
            .ToArray();
        // Negative signals count too, because Score evaluates them with the same proximity
        // matcher.
        _hasProximitySignals = _processes.Any(p => p.Positive.Concat(p.Negative).Any(s => s.MatchMode == "proximity"));
        // The preselector receives this instance's NormalizeForMatch, so its rules see the
        // catalog's synonyms and stop words.
        _preselector = preselection is null ? null : new SelectionListPreselector(preselection, NormalizeForMatch);
        _calibrationEvaluator = preselection?.Calibration is null ? null : new SelectionListCalibrationEvaluator(preselection.Calibration);
        _featureTextNormalization = preselection?.Calibration?.FeatureTextNormalization;
        // Falls back to the catalog's normalization when calibration supplies none, matching the
        // choice made in CreateDiagnosticFeatureSnapshot.
        _featureTextNormalizationSha256 = SelectionListFeatureNormalization.Fingerprint(_featureTextNormalization ?? catalog.Normalization);
        _diagnosticProbes = CompileDiagnosticProbes();
        // Probe signals are included so that context passages are built for probes even when no
        // process signal uses context regex.
        _hasContextRegexSignals = _processes.SelectMany(p => p.Positive.Concat(p.Negative)).Concat(_diagnosticProbes.SelectMany(p => p.Signals)).Any(s => s.MatchMode == "contextregex");

        // Later processes with the same key overwrite earlier ones in _processIndexByKey, while
        // every process is added to its selection-list set.
        foreach (var process in _processes)
        {
            _processIndexByKey[process.Process.ProcessKey] = process.Index;
            if (!_processIndicesBySelectionList.TryGetValue(process.Process.SelectionListId, out var selectionListProcesses))
                _processIndicesBySelectionList[process.Process.SelectionListId] = selectionListProcesses = [];
            selectionListProcesses.Add(process.Index);
            foreach (var signal in process.Positive.Concat(process.Negative))
            {
                if (signal.Regex is not null)
                    _regexProcesses.Add(process.Index);
                // Single-character tokens are not indexed, so a signal made only of such tokens
                // retrieves its process only through a regex, preselection or calibration.
                foreach (var token in signal.Tokens.Where(token => token.Length > 1))
                {
                    if (!_candidateIndex.TryGetValue(token, out var indices))
                        _candidateIndex[token] = indices = [];
                    indices.Add(process.Index);
                }
            }
        }
    }

    /// <summary>
    /// Normalizes the document, gathers candidate processes, scores and ranks them, applies the
    /// automatic-match gates to the best one, and fills the result with valuation, subprocess,
    /// top-three and diagnostic details. topN limits the returned Candidates list but is raised to
    /// at least 1. Subprocess resolution runs only when resolveSubprocesses is true.
    /// </summary>
    public SelectionListMatchResult Match(
        SelectionListDocument document,
        int topN = 5,
        SelectionListDiagnosticFeatureSnapshot? hashedFeatures = null,
        bool resolveSubprocesses = false)
    {
        // Normalized once and shared by retrieval, scoring, valuation and probes.
        var channels = NormalizeChannels(document);
        // Blank entries are ignored and the rest are trimmed. Keys not in the catalog still count
        // toward CandidateTypeValueCount and still switch the filter on, which can leave no
        // candidates at all.
        var allowedProcessKeys = (document.AllowedProcessKeys ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidateTypeFilterApplied = allowedProcessKeys.Count > 0;
        var candidateTypeIndices = allowedProcessKeys
            .Where(_processIndexByKey.ContainsKey)
            .Select(processKey => _processIndexByKey[processKey])
            .ToHashSet();
        // Page text is normalized only when the preselector asks for page evidence; otherwise it
        // receives null.
        var preselection = _preselector?.Evaluate(
            channels.ToDictionary(item => item.Key, item => item.Value.Text, StringComparer.OrdinalIgnoreCase),
            _preselector.RequiresPageEvidence
                ? document.Pages.ToDictionary(item => item.Key, item => NormalizeForMatch(item.Value))
                : null);
        // The calibration evaluator is told which processes may apply to this document, after the
        // candidate-type filter has been applied.
        var documentApplicableProcessKeys = _processes
            .Where(process => IsApplicableToDocument(process.Process, document, preselection))
            .Select(process => process.Process.ProcessKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (candidateTypeFilterApplied) documentApplicableProcessKeys.IntersectWith(allowedProcessKeys);
        var calibration = _calibrationEvaluator?.Evaluate(hashedFeatures, documentApplicableProcessKeys);
        // Starts from the regex processes and then adds token, preselection and calibration hits.
        var candidateIndices = new HashSet<int>(_regexProcesses);

        // Token lookup is case-insensitive on both sides, so any channel token, including filename
        // and metadata tokens, can retrieve a process.
        foreach (var channel in channels.Values)
        foreach (var token in channel.TokenCounts.Keys)
        {
            if (_candidateIndex.TryGetValue(token, out var indices))
                candidateIndices.UnionWith(indices);
        }
        // Any process the preselector scored, or any process in a list it scored, becomes a
        // candidate even without a matching token.
        if (preselection is not null)
        {
            foreach (var scoredProcessKey in preselection.ProcessScores.Keys)
                if (_processIndexByKey.TryGetValue(scoredProcessKey, out var index))
                    candidateIndices.Add(index);
            foreach (var scoredListId in preselection.SelectionListScores.Keys)
                if (_processIndicesBySelectionList.TryGetValue(scoredListId, out var indices))
                    candidateIndices.UnionWith(indices);
        }
        if (calibration is not null)
        {
            foreach (var scoredProcessKey in calibration.ProcessScores.Keys)
                if (_processIndexByKey.TryGetValue(scoredProcessKey, out var index))
                    candidateIndices.Add(index);
        }
        // The candidate-type filter is applied last, so no retrieval route can bring back an
        // excluded process.
        if (candidateTypeFilterApplied) candidateIndices.IntersectWith(candidateTypeIndices);
        var ranked = new List<SelectionListCandidate>();
        var scoredCandidates = new Dictionary<string, SelectionListCandidate>(StringComparer.OrdinalIgnoreCase);
        // Applicability is checked again per candidate because retrieval ignores date, actor and
        // list restrictions. Every evaluated score is kept for diagnostics, but only positive raw
        // scores are ranked.
        foreach (var index in candidateIndices)
        {
            if (!IsApplicableToDocument(_processes[index].Process, document, preselection)) continue;
            var score = Score(_processes[index], channels, preselection, calibration);
            scoredCandidates[score.Process.ProcessKey] = score;
            // A candidate whose negative signals outweigh its positives, or which matched nothing,
            // is left out of the ranking.
            if (score.RawScore <= 0) continue;
            ranked.Add(score);
        }

        // Evaluate diagnostic probes before threshold/review/conflict and valuation gates.
        var ordered = ranked
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.DistinctPositiveSignals)
            .ThenBy(candidate => candidate.Process.ProcessKey, StringComparer.Ordinal)
            .ToList();
        // Probes look at the ranked shortlist only; their result is reported and does not change
        // the ranking or the decision.
        var diagnosticProbes = EvaluateDiagnosticProbes(ordered, channels, document);

        // Ranks are 1-based positions in the ordered list.
        var ranks = ordered.Select((candidate, index) => (Candidate: candidate, Rank: index + 1))
            .ToDictionary(item => item.Candidate.Process.ProcessKey, StringComparer.OrdinalIgnoreCase);
        // Explains the fate of every catalog process, including those dropped by the active-actor
        // filter. Reasons are checked in pipeline order and the first failing stage is reported.
        // Applicability is tested first without preselection, so a process rejected only by the
        // preselection hard filter is reported as "PreselectionFilter".
        IReadOnlyList<SelectionListProcessDiagnostic> processDiagnostics = _catalog.Processes
            .Select(process => {
                var reason = candidateTypeFilterApplied && !allowedProcessKeys.Contains(process.ProcessKey)
                    ? "CandidateTypeFilter"
                    : !IsApplicableToActiveActors(process)
                        ? "ActiveActorFilter"
                        : !IsApplicableToDocument(process, document, null)
                            ? "DocumentApplicabilityFilter"
                            : !IsApplicableToDocument(process, document, preselection)
                                ? "PreselectionFilter"
                                : !_processIndexByKey.TryGetValue(process.ProcessKey, out var processIndex) || !candidateIndices.Contains(processIndex)
                                    ? "NoRetrievalSignal"
                                    : !ranks.ContainsKey(process.ProcessKey)
                                        ? "NoPositiveScore"
                                        : "Ranked";
                var diagnostic = ranks.TryGetValue(process.ProcessKey, out var rank)
                    ? new SelectionListProcessDiagnostic(process.ProcessKey, reason, rank.Rank, rank.Candidate.Score)
                    : new SelectionListProcessDiagnostic(process.ProcessKey, reason);
                // Rule-level score details are attached to every process that was scored,
                // including those that ended with no positive score.
                if (scoredCandidates.TryGetValue(process.ProcessKey, out var score)) diagnostic = diagnostic with {
                    RuleRawScore = score.RuleRawScore, CalibrationScore = score.CalibrationScore,
                    RuleDistinctPositiveSignals = score.RuleDistinctPositiveSignals, RuleUniquePositiveSignals = score.RuleUniquePositiveSignals,
                    ContentPositiveSignals = score.ContentPositiveSignals, ContextDiagnostics = score.ContextDiagnostics,
                    RequiredSignalGroupsPresent = process.Enrichment.RequiredSignalGroups.All(score.MatchedGroups.Contains) };
                return diagnostic;
            })
            .OrderBy(item => item.ProcessKey, StringComparer.Ordinal)
            .ToList();

        // With no positive candidate the result is Unmatched with no best candidate, and
        // subprocess status becomes NoPositiveSubprocessApplicability when resolution was
        // requested.
        if (ordered.Count == 0)
        {
            return new SelectionListMatchResult
            {
                DecisionStatus = SelectionListDecisionStatus.Unmatched,
                TopThreeValuation = new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.Unmatched },
                DiagnosticProbes = diagnosticProbes,
                DecisionReasons = new[] { "NoPositiveCandidate" },
                ProcessDiagnostics = processDiagnostics,
                ValuationStatus = SelectionListValuationStatus.NotConfigured,
                SubprocessResolution = new SelectionListSubprocessResolution { Status = resolveSubprocesses ? SelectionListSubprocessStatus.NoPositiveSubprocessApplicability : SelectionListSubprocessStatus.Disabled },
                CandidateTypeFilterApplied = candidateTypeFilterApplied,
                CandidateTypeValueCount = allowedProcessKeys.Count,
                CandidateTypeCatalogMatchCount = candidateTypeIndices.Count,
                Preselection = preselection,
                Calibration = calibration
            };
        }

        var best = ordered[0];
        // Margin relative to the best raw score, calibration included. Example: best 4.0 and
        // second 3.0 give (4-3)/4 = 0.25.
        var secondScore = ordered.Count > 1 ? ordered[1].RawScore : 0d;
        // Clamped below at zero when reported, since a best score of zero or less gives a margin
        // of zero.
        var margin = best.RawScore <= 0 ? 0 : (best.RawScore - secondScore) / best.RawScore;
        var hasRequiredSignal = best.Process.Enrichment.RequiredSignalGroups.All(best.MatchedGroups.Contains);

        var scoring = _catalog.Scoring;
        // A strong calibration vote can make the match automatic by itself, even when the rule
        // gates below fail.
        var calibrationAccepted = _calibrationEvaluator?.IsStrongAutoMatch(calibration, best.Process.ProcessKey) == true;
        // Uses the highest rule-only score among the other candidates, which need not be the
        // second-ranked candidate, because ranking also includes calibration.
        var secondRuleRawScore = ordered.Skip(1).Select(candidate => candidate.RuleRawScore).DefaultIfEmpty(0d).Max();
        var ruleMargin = best.RuleRawScore <= 0 ? 0d : (best.RuleRawScore - secondRuleRawScore) / best.RuleRawScore;
        var autoMatchReasons = new List<string>();
        // Each rule gate adds its own reason, so every failing gate is reported, not only the
        // first.
        if (best.RuleScore < scoring.AutoMatchThreshold) autoMatchReasons.Add("BelowAutoMatchThreshold");
        if (ruleMargin < scoring.MinimumMargin) autoMatchReasons.Add("InsufficientMargin");
        if (best.RuleDistinctPositiveSignals < scoring.MinimumDistinctSignals) autoMatchReasons.Add("InsufficientDistinctSignals");
        if (best.RuleUniquePositiveSignals < scoring.MinimumUniquePositiveSignals) autoMatchReasons.Add("InsufficientUniqueSignals");
        if (best.ContentPositiveSignals < scoring.MinimumContentSignalsForAutoMatch) autoMatchReasons.Add("InsufficientContentSignals");
        if (!hasRequiredSignal) autoMatchReasons.Add("MissingRequiredSignalGroups");
        // A calibration conflict is checked only when all rule gates pass, because it matters only
        // when the rules alone would accept.
        var calibrationConflict = autoMatchReasons.Count == 0 && (_calibrationEvaluator?.HasRuleAutoMatchConflict(calibration, best.Process.ProcessKey) ?? false);
        if (calibrationConflict) autoMatchReasons.Add("RuleAutoMatchCalibrationConflict");

        // AutoMatch when calibration accepts or no reason was recorded; otherwise Review when
        // calibration conflicts or the combined score reaches the review threshold; otherwise
        // Unmatched.
        var decision = calibrationAccepted || autoMatchReasons.Count == 0
            ? SelectionListDecisionStatus.AutoMatch
            : calibrationConflict || best.Score >= _catalog.Scoring.ReviewThreshold
                ? SelectionListDecisionStatus.Review
                : SelectionListDecisionStatus.Unmatched;
        // For an automatic match the failure reasons are replaced by a single acceptance reason
        // naming which path accepted.
        if (decision == SelectionListDecisionStatus.AutoMatch)
            autoMatchReasons = [calibrationAccepted ? "AutoMatchCalibration" : "AutoMatchRules"];
        else
        {
            // With a calibration result present, the evaluator's specific rejection reason, if
            // any, is added after the generic one.
            if (calibration is not null)
            {
                autoMatchReasons.Add("CalibrationNotAccepted");
                var rejection = _calibrationEvaluator!.GetAutoMatchRejectionReason(calibration, best.Process.ProcessKey);
                if (rejection is not null) autoMatchReasons.Add(rejection);
            }
            if (best.Score < scoring.ReviewThreshold) autoMatchReasons.Add("BelowReviewThreshold");
        }
        // Valuation is resolved only for an automatic match; review and unmatched results report
        // InsufficientEvidence with no rule.
        var valuation = decision != SelectionListDecisionStatus.AutoMatch
            ? (Status: SelectionListValuationStatus.InsufficientEvidence, Rule: (SelectionListValuationRule?)null)
            : ResolveValuation(best, channels);
        var subprocessResolution = new SelectionListSubprocessResolution { Status = resolveSubprocesses ? SelectionListSubprocessStatus.NoPositiveSubprocessApplicability : SelectionListSubprocessStatus.Disabled };
        var valuationRuleId = valuation.Rule?.RuleId;
        IReadOnlyList<string> valuationRuleIds = valuation.Rule is not null ? [valuation.Rule.RuleId] : Array.Empty<string>();
        // When subprocess resolution is configured for the best process, its valuation replaces
        // the rule-based one, including the set of contributing rule ids.
        if (resolveSubprocesses && decision == SelectionListDecisionStatus.AutoMatch)
        {
            subprocessResolution = new SelectionListSubprocessResolver(NormalizeForMatch).Resolve(
                best, channels.ToDictionary(item => item.Key, item => item.Value.Text, StringComparer.OrdinalIgnoreCase), retainAmbiguousMatches: false);
            if (subprocessResolution.Status != SelectionListSubprocessStatus.NotConfigured)
            {
                valuation = (subprocessResolution.ValuationStatus, subprocessResolution.ValuationRule);
                valuationRuleId = subprocessResolution.DeterminingValuationRuleId;
                valuationRuleIds = subprocessResolution.ValuationRuleIds;
            }
        }
        // Top-three valuations are computed for Review and AutoMatch results, independently of the
        // best candidate's own valuation above.
        var topThreeCandidates = ResolveTopThree(ordered, channels, decision, resolveSubprocesses);
        return new SelectionListMatchResult
        {
            TopThreeCandidates = topThreeCandidates,
            TopThreeValuation = CompareTopThreeValuations(topThreeCandidates, decision),
            DecisionStatus = decision,
            DecisionReasons = autoMatchReasons,
            ProcessDiagnostics = processDiagnostics,
            TopThreeProcessKeys = ordered.Take(3).Select(candidate => candidate.Process.ProcessKey).ToList(),
            DiagnosticProbes = diagnosticProbes,
            ValuationStatus = valuation.Status,
            BestCandidate = best,
            ValuationRule = valuation.Rule,
            DeterminingValuationRuleId = valuationRuleId,
            ValuationRuleIds = valuationRuleIds,
            SubprocessResolution = subprocessResolution,
            ScoreMargin = Math.Max(0, margin),
            CandidateTypeFilterApplied = candidateTypeFilterApplied,
            CandidateTypeValueCount = allowedProcessKeys.Count,
            CandidateTypeCatalogMatchCount = candidateTypeIndices.Count,
            Preselection = preselection,
            Calibration = calibration,
            Candidates = ordered.Take(Math.Max(1, topN)).ToList()
        };
    }

    /// <summary>
    /// Folds compatible characters (FormKC), lowercases with Dutch culture rules, turns every
    /// non-letter, non-digit run into a space and collapses whitespace. Example: "Akte, Nr. 12"
    /// becomes "akte nr 12". Null, empty or whitespace input returns an empty string.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var normalized = value.Normalize(NormalizationForm.FormKC)
            .ToLower(CultureInfo.GetCultureInfo("nl-NL"));
        normalized = NonWordRegex.Replace(normalized, " ");
        return WhiteSpaceRegex.Replace(normalized, " ").Trim();
    }

    /// <summary>
    /// Produces per-channel feature buckets for the calibration model. Each channel is normalized,
    /// digit runs are collapsed, and every unigram and adjacent bigram is HMAC'd with the given key
    /// into a signed bucket. A blank key or a bucket count of zero or less yields no buckets, a
    /// zero bucket count and a null KeyId, while character and token counts are still reported.
    /// </summary>
    public SelectionListDiagnosticFeatureSnapshot CreateDiagnosticFeatureSnapshot(
        SelectionListDocument document,
        string? featureHashKey,
        int bucketCount)
    {
        // With calibration normalization configured, channels are built here with those rules
        // instead of the catalog's, so the snapshot matches what the calibration model was trained
        // on. Filename, path and metadata override any same-named document channel.
        var channels = _featureTextNormalization is null ? NormalizeChannels(document) :
            new Dictionary<string, string>(document.Channels, StringComparer.OrdinalIgnoreCase) {
                ["filename"] = document.FileName ?? string.Empty,
                ["path"] = document.OriginalPath ?? string.Empty,
                ["metadata"] = document.Metadata ?? string.Empty
            }.ToDictionary(item => item.Key, item => new NormalizedChannel(NormalizeForMatch(item.Value, _featureTextNormalization)), StringComparer.OrdinalIgnoreCase);
        // The pepper never leaves the analysis process. A stable,
        // non-reversible key identifier is persisted only to prove that two
        // snapshots were bucketed under the same transient key.
        var validHash = !string.IsNullOrWhiteSpace(featureHashKey) && bucketCount > 0;
        var keyBytes = validHash ? System.Text.Encoding.UTF8.GetBytes(featureHashKey!) : Array.Empty<byte>();
        // The key id is the first 16 hex characters of the SHA-256 of the key bytes.
        var keyId = validHash
            ? Convert.ToHexString(SHA256.HashData(keyBytes)).ToLowerInvariant()[..16]
            : null;
        using var hmac = validHash ? new HMACSHA256(keyBytes) : null!;
        var snapshot = new SelectionListDiagnosticFeatureSnapshot
        {
            KeyId = keyId,
            BucketCount = validHash ? bucketCount : 0,
            TextNormalizationSource = _featureTextNormalization is null ? "catalog" : "calibration",
            TextNormalizationSha256 = _featureTextNormalizationSha256
        };

        // Channels are visited in ordinal name order so that snapshots list them in a stable
        // order.
        foreach (var (name, channel) in channels.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            var tokens = channel.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Tokens are kept only when they are longer than one character and contain a letter,
            // after digit collapsing, so "ab12" becomes "ab0" and pure numbers are dropped.
            var featureTokens = tokens
                .Select(token => DigitsRegex.Replace(token, "0"))
                .Where(token => token.Length > 1 && token.Any(char.IsLetter))
                .ToArray();
            var buckets = new Dictionary<int, int>();
            if (validHash)
            {
                // Size 1 hashes single tokens and size 2 hashes adjacent pairs; the "1:" or "2:"
                // prefix keeps a unigram and a bigram with the same text apart.
                for (var size = 1; size <= 2; size++)
                for (var i = 0; i + size <= featureTokens.Length; i++)
                {
                    var featureText = size == 1 ? featureTokens[i] : featureTokens[i] + " " + featureTokens[i + 1];
                    var featureValue = System.Text.Encoding.UTF8.GetBytes($"{size}:{featureText}");
                    var mac = hmac.ComputeHash(featureValue);
                    // The bucket is the first four MAC bytes read as a little-endian unsigned
                    // integer, modulo the bucket count. Example: bytes 10 00 00 00 give 16, and
                    // with 10 buckets that lands in bucket 6.
                    var bucket = (int)(BinaryPrimitives.ReadUInt32LittleEndian(mac) % (uint)bucketCount);
                    // The low bit of the fifth MAC byte chooses the sign, so colliding features
                    // can cancel instead of always adding up.
                    var sign = (mac[4] & 1) == 0 ? 1 : -1;
                    // Each bucket is clamped to the range -3..3 after every update, so a repeated
                    // feature cannot dominate.
                    buckets[bucket] = Math.Clamp(buckets.GetValueOrDefault(bucket) + sign, -3, 3);
                }
            }
            // Buckets that cancel to zero are omitted, and the rest are listed by bucket number.
            snapshot.Channels.Add(new SelectionListDiagnosticChannel
            {
                Name = name,
                CharacterCount = channel.Text.Length,
                TokenCount = tokens.Length,
                FeatureBuckets = buckets.Where(item => item.Value != 0).OrderBy(item => item.Key)
                    .Select(item => new SelectionListDiagnosticBucket { Bucket = item.Key, Value = item.Value }).ToList()
            });
        }
        return snapshot;
    }

    /// <summary>
    /// Sums the weighted contributions of a process's positive and negative signals over the
    /// channels, then preselection boosts, then calibration. The rule-level values are captured
    /// before calibration is added, so RuleRawScore includes preselection but not calibration. The
    /// raw total is mapped into 0..1 by raw/(raw+ScoreNormalization).
    /// </summary>
    private SelectionListCandidate Score(
        CompiledProcess process,
        IReadOnlyDictionary<string, NormalizedChannel> channels,
        SelectionListPreselectionResult? preselection,
        SelectionListCalibrationResult? calibration)
    {
        double raw = 0;
        var positiveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uniquePositiveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var evidence = new List<SelectionListEvidence>();
        var preselectionScore = 0.0;
        var contextDiagnostics = new List<SelectionListContextDiagnostic>();

        // Selection-list boosts and process boosts are capped separately. Only process-specific
        // preselection rules count as unique positive signals.
        void AddPreselection(IEnumerable<SelectionListPreselectionContribution> selectionListValues, IEnumerable<SelectionListPreselectionContribution> processValues)
        {
            AddGroup(selectionListValues.ToList(), _preselector?.SelectionListBoostCap ?? 0, processSpecific: false);
            AddGroup(processValues.ToList(), _preselector?.ProcessBoostCap ?? 0, processSpecific: true);
        }
        // When the weights sum above the cap, every contribution is scaled down proportionally.
        // Example: weights 4 and 2 with cap 3 are scaled by 0.5 into 2 and 1. A group whose total
        // or cap is zero or less adds nothing.
        void AddGroup(List<SelectionListPreselectionContribution> values, double cap, bool processSpecific)
        {
            var total = values.Sum(item => item.Weight);
            if (total <= 0 || cap <= 0) return;
            // Math.Min(1, ...) means totals below the cap are never scaled up.
            var scale = Math.Min(1, cap / total);
            foreach (var item in values)
            {
                var contribution = item.Weight * scale;
                raw += contribution;
                preselectionScore += contribution;
                var signalId = "preselection:" + item.RuleId;
                positiveIds.Add(signalId);
                if (processSpecific) uniquePositiveIds.Add(signalId);
                evidence.Add(new SelectionListEvidence
                {
                    SignalId = signalId,
                    Channel = "preselection",
                    Group = string.IsNullOrWhiteSpace(item.Group) ? "preselection" : "preselection:" + item.Group,
                    Contribution = contribution
                });
            }
        }

        // Positive signals are added before negative ones, but both feed the same raw total.
        foreach (var signal in process.Positive)
            AddSignal(signal, negative: false);
        foreach (var signal in process.Negative)
            AddSignal(signal, negative: true);

        // Local function that evaluates one signal on every allowed channel and adds its chosen
        // contributions to the running total. A signal with weight zero or less is skipped
        // entirely.
        void AddSignal(CompiledSignal signal, bool negative)
        {
            if (signal.Weight <= 0) return;
            // Document-level term groups are checked once per signal across all content channels,
            // so this requirement does not depend on the channel being scored.
            var documentMatches = MatchDocumentContext(signal, channels);
            var documentSatisfied = documentMatches.Count == signal.DocumentTermGroups.Length;
            var matches = new List<(string Channel, double Contribution)>();
            foreach (var channelItem in channels)
            {
                var channel = channelItem.Value;
                // An empty channel list on a signal means every channel may match.
                if (signal.Channels.Count > 0 && !signal.Channels.Contains(channelItem.Key)) continue;
                var channelWeight = GetChannelWeight(channelItem.Key);
                if (channelWeight <= 0) continue;
                var count = 0;
                // Proximity counts once per channel, and only when the smallest window holding all
                // term groups fits within MaxTokenSpan. A null span compares as false, so an
                // incomplete match never counts.
                if (signal.MatchMode == "proximity")
                {
                    var proximity = MatchContext(signal, channel);
                    // The diagnostic is marked as page-scoped when the channel is a first-three
                    // page or has per-page segments.
                    var proximitySatisfied = proximity.MinimumTokenSpan <= signal.MaxTokenSpan;
                    if (proximity.ObservedGroups.Count > 0) contextDiagnostics.Add(new SelectionListContextDiagnostic(
                        signal.SignalId, channelItem.Key, proximity.ObservedGroups, proximity.MinimumTokenSpan, proximitySatisfied,
                        channelItem.Key is "page1" or "page2" or "page3" || channel.ContextSegments is not null) {
                            ObservedDocumentGroups = documentMatches,
                            DocumentContextSatisfied = documentSatisfied
                        });
                    count = proximitySatisfied && documentSatisfied ? 1 : 0;
                }
                else
                    count = documentSatisfied ? CountMatches(signal, channel) : 0;
                if (count == 0) continue;
                // Repeats give diminishing returns: 1 match gives factor 1, 2 give 2, and 3 or 4
                // give 2 as well, because the log is capped at 1 and counts are capped at 4.
                var frequency = 1 + Math.Min(Math.Log2(count), 1);
                var contribution = signal.Weight * channelWeight * signal.Idf * frequency;
                // Positive signals shared by k processes are multiplied by
                // (1/k)^SharedSignalPenaltyPower. Example: k=2 with power 1 halves the
                // contribution. Negative signals are never penalized this way. Example without
                // sharing: weight 1.5, channel weight 2, idf 1.69 and two matches give
                // 1.5*2*1.69*2 = 10.14.
                if (!negative && signal.SharedProcessCount > 1)
                    contribution *= Math.Pow(1d / signal.SharedProcessCount, _catalog.Scoring.SharedSignalPenaltyPower);
                if (negative) contribution = -contribution;
                matches.Add((channelItem.Key, contribution));
            }

            // Non-content channels always contribute. Of the content channels, only the
            // MaxContentChannelsPerSignal largest by absolute contribution count, ties broken by
            // channel name, so text repeated on several pages is not counted many times.
            var emitted = matches.Where(match => !IsContentChannel(match.Channel))
                .Concat(matches.Where(match => IsContentChannel(match.Channel))
                    .OrderByDescending(match => Math.Abs(match.Contribution)).ThenBy(match => match.Channel, StringComparer.Ordinal)
                    .Take(_catalog.Scoring.MaxContentChannelsPerSignal));
            var emittedPositive = false;
            foreach (var (channelName, contribution) in emitted)
            {
                emittedPositive = true;
                raw += contribution;
                evidence.Add(new SelectionListEvidence
                {
                    SignalId = signal.SignalId,
                    Channel = channelName,
                    Group = signal.Group,
                    Negative = negative,
                    Contribution = contribution
                });
            }
            // A positive signal counts as distinct once it has emitted anything. It is unique only
            // when no other process shares it, and its group becomes available to required-group
            // and valuation-condition checks.
            if (!negative && emittedPositive)
            {
                positiveIds.Add(signal.SignalId);
                if (signal.SharedProcessCount == 1) uniquePositiveIds.Add(signal.SignalId);
                if (!string.IsNullOrWhiteSpace(signal.Group)) groups.Add(signal.Group);
            }
        }

        // Counted before preselection and calibration evidence is added, and only from signals
        // that matched in content channels with a positive contribution.
        var contentPositiveSignals = evidence.Where(item => !item.Negative && item.Contribution > 0 && IsContentChannel(item.Channel))
            .Select(item => item.SignalId).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        // Preselection contributions are matched to this process by selection-list id and by
        // process key, case-insensitively.
        if (preselection is not null)
            AddPreselection(
                preselection.Contributions.Where(item => string.Equals(item.SelectionListId, process.Process.SelectionListId, StringComparison.OrdinalIgnoreCase)),
                preselection.Contributions.Where(item => string.Equals(item.ProcessKey, process.Process.ProcessKey, StringComparison.OrdinalIgnoreCase)));

        // Snapshot of the rule-based totals; everything added after this line is treated as
        // calibration.
        var ruleRawScore = raw;
        var ruleDistinctPositiveSignals = positiveIds.Count;
        var ruleUniquePositiveSignals = uniquePositiveIds.Count;

        // Only a positive calibration contribution is added, so calibration can raise a score but
        // never lower it.
        var calibrationContribution = _calibrationEvaluator?.GetContribution(calibration, process.Process.ProcessKey) ?? 0;
        if (calibrationContribution > 0)
        {
            raw += calibrationContribution;
            var calibrationSignalId = "calibration:" + calibration!.ModelId;
            positiveIds.Add(calibrationSignalId);
            uniquePositiveIds.Add(calibrationSignalId);
            groups.Add("calibration");
            evidence.Add(new SelectionListEvidence
            {
                SignalId = calibrationSignalId,
                Channel = "calibration",
                Group = "calibration",
                Contribution = calibrationContribution
            });
        }

        // Example: raw 2 with ScoreNormalization 2 gives 0.5; as raw grows the score approaches 1
        // without reaching it.
        var score = raw <= 0 ? 0 : raw / (raw + _catalog.Scoring.ScoreNormalization);
        return new SelectionListCandidate
        {
            Process = process.Process,
            RawScore = raw,
            Score = Math.Clamp(score, 0, 1),
            PreselectionScore = preselectionScore,
            CalibrationScore = raw - ruleRawScore,
            RuleRawScore = ruleRawScore,
            RuleScore = ruleRawScore <= 0 ? 0 : ruleRawScore / (ruleRawScore + _catalog.Scoring.ScoreNormalization),
            RuleDistinctPositiveSignals = ruleDistinctPositiveSignals,
            RuleUniquePositiveSignals = ruleUniquePositiveSignals,
            ContentPositiveSignals = contentPositiveSignals,
            DistinctPositiveSignals = positiveIds.Count,
            UniquePositiveSignals = uniquePositiveIds.Count,
            MatchedGroups = groups,
            ContextDiagnostics = contextDiagnostics,
            Evidence = evidence.OrderByDescending(item => Math.Abs(item.Contribution)).ToList()
        };
    }

    /// <summary>
    /// The three first pages and the remaining-pages text hold document content; filename, path,
    /// metadata and any other channel do not.
    /// </summary>
    private static bool IsContentChannel(string channel) =>
        channel is "page1" or "page2" or "page3" or "remaining";

    /// <summary>
    /// Returns a match count capped at 4 for most modes. Context-regex signals return 0 or 1 by
    /// passage, regex signals count matches in the normalized channel text, token sets use the
    /// rarest required token, and exact phrases are found on whole-token boundaries.
    /// </summary>
    private static int CountMatches(CompiledSignal signal, NormalizedChannel channel)
    {
        // A passage counts only when the pattern matches it and no exclusion pattern matches that
        // same passage, so an exclusion in one sentence does not block a match in another.
        if (signal.MatchMode == "contextregex") return channel.ContextPassages.Any(passage =>
            signal.Regex!.IsMatch(passage) && !signal.ContextExclusions.Any(exclusion => exclusion.IsMatch(passage))) ? 1 : 0;
        // The regex runs on the normalized channel text, which is lowercase and has punctuation
        // replaced by spaces.
        if (signal.Regex is not null)
            return Math.Min(4, signal.Regex.Matches(channel.Text).Count);
        // Every token must be present. The count is the smallest occurrence count among them,
        // capped at 4. Example: tokens seen 3 and 1 times give 1. A set with no tokens never
        // matches.
        if (signal.MatchMode == "tokenset")
            return signal.Tokens.Count == 0 || signal.Tokens.Any(token => !channel.TokenCounts.ContainsKey(token))
                ? 0
                : Math.Min(4, signal.Tokens.Min(token => channel.TokenCounts[token]));

        // Padding with spaces makes the phrase match only on whole-token boundaries, since
        // normalized text has single spaces only. The search resumes at the match's closing
        // space, so occurrences do not overlap and a repeat right after it still counts. A phrase
        // that normalizes to nothing never matches.
        if (string.IsNullOrEmpty(signal.NormalizedValue)) return 0;
        var needle = " " + signal.NormalizedValue + " ";
        var haystack = " " + channel.Text + " ";
        var count = 0;
        var start = 0;
        while (count < 4 && (start = haystack.IndexOf(needle, start, StringComparison.Ordinal)) >= 0)
        {
            count++;
            start += needle.Length - 1;
        }
        return count;
    }

    /// <summary>
    /// Picks one enabled valuation rule for a candidate. Rules must first meet their signal-group
    /// conditions. Among those, the rules whose selection criteria occur most often in the text
    /// win; if no criterion occurs, only rules without criteria stay. Remaining ties go to the
    /// highest priority, and a tie at that priority is Ambiguous.
    /// </summary>
    private (SelectionListValuationStatus Status, SelectionListValuationRule? Rule) ResolveValuation(
        SelectionListCandidate candidate,
        IReadOnlyDictionary<string, NormalizedChannel> channels)
    {
        var configuredRules = candidate.Process.ValuationRules.Where(rule => rule.Enabled).ToList();
        if (configuredRules.Count == 0)
            return (SelectionListValuationStatus.NotConfigured, null);

        // Conditions are tested against the groups of the candidate's emitted positive signals,
        // including "calibration" when calibration contributed.
        var matchingRules = configuredRules.Where(rule => ConditionsMatch(rule.Conditions, candidate.MatchedGroups)).ToList();
        if (matchingRules.Count == 0)
            return (SelectionListValuationStatus.InsufficientEvidence, null);

        // The official title is ignored as a criterion only when the process defines more than one
        // valuation rule, disabled ones included.
        var rulesWithCriterionMatches = matchingRules.Select(rule => new
        {
            Rule = rule,
            CriteriaMatches = CountSelectionCriteria(rule.SelectionCriteria, channels, candidate.Process.Official.Title, ignoreProcessTitleFallback: candidate.Process.ValuationRules.Count > 1)
        }).ToList();
        // Example: rule A with 3 criterion hits and rule B with 1 leaves only A. If both had 0,
        // only rules that have no criteria at all would stay.
        var strongestCriteria = rulesWithCriterionMatches.Max(item => item.CriteriaMatches);
        var candidateRules = strongestCriteria > 0
            ? rulesWithCriterionMatches.Where(item => item.CriteriaMatches == strongestCriteria).Select(item => item.Rule).ToList()
            : rulesWithCriterionMatches.Where(item => item.Rule.SelectionCriteria.Count == 0).Select(item => item.Rule).ToList();
        if (candidateRules.Count == 0)
            return (SelectionListValuationStatus.InsufficientEvidence, null);

        // Two or more candidate rules at the same top priority make the result Ambiguous with no
        // rule.
        var highestPriority = candidateRules.Max(rule => rule.Priority);
        var winners = candidateRules.Where(rule => rule.Priority == highestPriority).ToList();
        return winners.Count == 1
            ? (SelectionListValuationStatus.Resolved, winners[0])
            : (SelectionListValuationStatus.Ambiguous, null);
    }

    private string NormalizeSelectionCriterion(string value) => NormalizeForMatch(value);

    /// <summary>
    /// Counts whole-token occurrences of every criterion across all channels, filename, path and
    /// metadata included. The count is shared by all criteria and stops at 100 in total. Criteria
    /// that normalize to nothing are skipped.
    /// </summary>
    private int CountSelectionCriteria(IEnumerable<string> criteria, IReadOnlyDictionary<string, NormalizedChannel> channels, string processTitle, bool ignoreProcessTitleFallback)
    {
        const int maximumCounted = 100;
        var count = 0;
        var normalizedTitle = NormalizeSelectionCriterion(processTitle);
        foreach (var criterion in criteria)
        {
            var normalizedCriterion = NormalizeSelectionCriterion(criterion);
            if (string.IsNullOrWhiteSpace(normalizedCriterion)) continue;
            // For a disambiguating rule, the official title is a code fallback, not
            // independent printed criterion evidence. Other criteria still count.
            if (ignoreProcessTitleFallback && string.Equals(normalizedCriterion, normalizedTitle, StringComparison.Ordinal)) continue;
            // Space padding on both sides limits matches to whole tokens. Resuming at the closing
            // space lets adjacent repeats count while occurrences never overlap.
            var needle = " " + normalizedCriterion + " ";
            foreach (var channel in channels.Values)
            {
                var haystack = " " + channel.Text + " ";
                var start = 0;
                while (count < maximumCounted && (start = haystack.IndexOf(needle, start, StringComparison.Ordinal)) >= 0)
                {
                    count++;
                    start += needle.Length - 1;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Null or empty conditions always pass. Otherwise every AllSignalGroups entry must be present,
    /// at least one AnySignalGroups entry must be present when that list has entries, and no
    /// NoneSignalGroups entry may be present.
    /// </summary>
    private static bool ConditionsMatch(SelectionListValuationConditions? conditions, ISet<string> groups)
    {
        if (conditions is null || conditions.IsEmpty) return true;
        if (!conditions.AllSignalGroups.All(groups.Contains)) return false;
        if (conditions.AnySignalGroups.Count > 0 && !conditions.AnySignalGroups.Any(groups.Contains)) return false;
        return conditions.NoneSignalGroups.All(group => !groups.Contains(group));
    }

    /// <summary>
    /// Normalizes every document channel plus the filename, path and metadata, which override
    /// same-named channels. Context passages and per-page segments are built only when some signal
    /// needs them.
    /// </summary>
    private Dictionary<string, NormalizedChannel> NormalizeChannels(SelectionListDocument document)
    {
        var raw = new Dictionary<string, string>(document.Channels, StringComparer.OrdinalIgnoreCase)
        {
            ["filename"] = document.FileName ?? string.Empty,
            ["path"] = document.OriginalPath ?? string.Empty,
            ["metadata"] = document.Metadata ?? string.Empty
        };
        var result = new Dictionary<string, NormalizedChannel>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in raw)
        {
            var normalized = NormalizeForMatch(item.Value);
            result[item.Key] = new NormalizedChannel(normalized);
            // Context passages come from the raw pages behind the channel: pages 1 to 3 map to
            // page1..page3 and every other page to "remaining". Without such pages the channel's
            // own raw text is used.
            if (_hasContextRegexSignals && IsContentChannel(item.Key))
            {
                var pages = document.Pages
                    .Where(page => item.Key == (page.Key is >= 1 and <= 3 ? "page" + page.Key : "remaining"))
                    .OrderBy(page => page.Key).Select(page => page.Value).ToArray();
                result[item.Key].ContextPassages = (pages.Length == 0 ? [item.Value] : pages)
                    .SelectMany(CreateContextPassages).ToArray();
            }
            // Only the remaining-pages channel gets segments, one per page after page 3 and each
            // normalized separately, so proximity windows and document phrases cannot join the end
            // of one page to the start of the next.
            if (_hasProximitySignals || _hasContextRegexSignals)
            {
                if (item.Key == "remaining")
                {
                    var overflow = document.Pages.Where(page => page.Key > 3).OrderBy(page => page.Key).Select(page => new NormalizedChannel(NormalizeForMatch(page.Value))).ToArray();
                    if (overflow.Length > 0) result[item.Key].ContextSegments = overflow;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Channels without a configured weight get weight 1. A weight of zero or less turns a channel
    /// off for scoring and for document-context checks.
    /// </summary>
    private double GetChannelWeight(string channel)
    {
        return _catalog.Scoring.ChannelWeights.TryGetValue(channel, out var weight) ? weight : 1;
    }

    /// <summary>
    /// With no active actors configured every process applies. Otherwise a process is excluded when
    /// any excluded actor is active, and kept when it names no included actors or at least one
    /// named actor is active.
    /// </summary>
    private bool IsApplicableToActiveActors(SelectionListProcess process)
    {
        if (_catalog.ActiveActorIds.Count == 0) return true;
        var active = _catalog.ActiveActorIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (process.Applicability.ExcludedActorIds.Any(active.Contains)) return false;
        var includedActorIds = process.ActorIds
            .Concat(process.Applicability.IncludedActorIds)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return includedActorIds.Count == 0 || includedActorIds.Any(active.Contains);
    }

    /// <summary>
    /// Rejects a process when the document names another selection list, when the preselection hard
    /// filter leaves the process's list out (only when the document names no list), when the
    /// document's actor is excluded or not among included actors, or when the document date falls
    /// outside the effective range.
    /// </summary>
    private static bool IsApplicableToDocument(
        SelectionListProcess process,
        SelectionListDocument document,
        SelectionListPreselectionResult? preselection)
    {
        if (!string.IsNullOrWhiteSpace(document.SelectionListId) &&
            !string.Equals(process.SelectionListId, document.SelectionListId, StringComparison.OrdinalIgnoreCase))
            return false;
        // The hard filter never overrides a list id given on the document itself.
        if (string.IsNullOrWhiteSpace(document.SelectionListId) && preselection?.HardFilterApplied == true &&
            !preselection.AllowedSelectionListIds.Contains(process.SelectionListId))
            return false;

        // A document without an actor skips the actor checks entirely.
        if (!string.IsNullOrWhiteSpace(document.ActorId))
        {
            if (process.Applicability.ExcludedActorIds.Contains(document.ActorId, StringComparer.OrdinalIgnoreCase)) return false;
            var includedActorIds = process.ActorIds
                .Concat(process.Applicability.IncludedActorIds)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (includedActorIds.Count > 0 && !includedActorIds.Contains(document.ActorId, StringComparer.OrdinalIgnoreCase)) return false;
        }

        // Bounds are parsed with the invariant culture and compared by calendar date only. A
        // missing or unparseable bound leaves that side of the range open, and documents without a
        // date skip this check.
        if (document.DocumentDate is { } documentDate)
        {
            if (DateTime.TryParse(process.Applicability.EffectiveFrom, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var from) && documentDate.Date < from.Date) return false;
            if (DateTime.TryParse(process.Applicability.EffectiveTo, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var to) && documentDate.Date > to.Date) return false;
        }
        return true;
    }

    /// <summary>
    /// The index given here is the process's position among active processes and is what every
    /// index set refers to.
    /// </summary>
    private CompiledProcess Compile(
        SelectionListProcess process,
        int index,
        IReadOnlyDictionary<string, int> documentFrequency,
        IReadOnlyDictionary<string, int> signalProcessFrequency,
        int processCount)
    {
        var positiveSignals = GetPositiveSignals(process);
        return new CompiledProcess
        {
            Index = index,
            Process = process,
            Positive = positiveSignals
                .Select(signal => CompileSignal(signal, documentFrequency, signalProcessFrequency, processCount))
                .ToArray(),
            Negative = process.Enrichment.NegativeSignals
                .Select(signal => CompileSignal(signal, documentFrequency, signalProcessFrequency, processCount))
                .ToArray()
        };
    }

    /// <summary>
    /// Probe signals are compiled with empty frequency tables and a process count of 1. That gives
    /// them a shared count of 1, and their IDF is never used because probes only call CountMatches.
    /// </summary>
    private CompiledDiagnosticProbe[] CompileDiagnosticProbes()
    {
        if (_catalog.DiagnosticProbes?.Enabled != true) return Array.Empty<CompiledDiagnosticProbe>();
        return _catalog.DiagnosticProbes.Probes.Select(probe => new CompiledDiagnosticProbe(
            probe.ProbeId,
            probe.ProcessKeys.ToHashSet(StringComparer.OrdinalIgnoreCase),
            probe.Signals.Select(signal => CompileSignal(signal.AsCatalogSignal(), new Dictionary<string, int>(), new Dictionary<string, int>(), 1)).ToArray())).ToArray();
    }

    /// <summary>
    /// Runs the probes linked to the top-ranked candidates, or every probe when the scope is
    /// "allDocuments", over the content channels. It records which signals hit where, within a
    /// shared 1000 ms budget for the whole call.
    /// </summary>
    private SelectionListDiagnosticProbeResult EvaluateDiagnosticProbes(
        IReadOnlyList<SelectionListCandidate> ranked,
        IReadOnlyDictionary<string, NormalizedChannel> channels,
        SelectionListDocument document)
    {
        var settings = _catalog.DiagnosticProbes;
        if (settings is null) return new();
        if (!settings.Enabled) return new() { Status = "Disabled", ProbeSetId = settings.ProbeSetId };
        // The shortlist holds at most TopCandidateCount keys from the ranked list, already in rank
        // order.
        var shortlist = ranked.Take(settings.TopCandidateCount).Select(candidate => candidate.Process.ProcessKey).ToArray();
        var allDocuments = string.Equals(settings.Scope, "allDocuments", StringComparison.OrdinalIgnoreCase);
        var probes = _diagnosticProbes.Where(probe => allDocuments || shortlist.Any(probe.ProcessKeys.Contains)).OrderBy(probe => probe.ProbeId, StringComparer.Ordinal).ToArray();
        if (probes.Length == 0) return new() { ProbeSetId = settings.ProbeSetId, CandidateProcessKeys = shortlist, Status = shortlist.Length == 0 ? "NoCandidates" : "NoApplicableProbes" };

        var watch = Stopwatch.StartNew();
        // When the document has pages, each page becomes its own entry (later pages all named
        // "remaining"), so probes see per-page text. Otherwise the normalized content channels are
        // used as they are.
        var contentChannels = (document.Pages.Count > 0 ? document.Pages.OrderBy(page => page.Key).Select(page =>
            new KeyValuePair<string, NormalizedChannel>(
                page.Key is >= 1 and <= 3 ? "page" + page.Key : "remaining",
                new NormalizedChannel(NormalizeForMatch(page.Value)) {
                    ContextPassages = _hasContextRegexSignals ? CreateContextPassages(page.Value).ToArray() : Array.Empty<string>()
                })) : channels)
            .Where(item => IsContentChannel(item.Key)).ToArray();
        var observations = new List<SelectionListDiagnosticProbeObservation>();
        foreach (var probe in probes)
        {
            var hits = new List<SelectionListDiagnosticProbeHit>();
            var matchedChannel = false;
            string? status = null;
            // One stopwatch covers every probe. Once it passes 1000 ms, each later probe that
            // reaches an eligible channel is marked BudgetExceeded before matching anything.
            try
            {
                foreach (var signal in probe.Signals)
                {
                    foreach (var (channelName, channel) in contentChannels)
                    {
                        if (signal.Channels.Count > 0 && !signal.Channels.Contains(channelName)) continue;
                        // Channels with nothing to search (no passages for context regex, blank
                        // text otherwise) are skipped and do not count as content.
                        if (signal.MatchMode == "contextregex" ? channel.ContextPassages.Length == 0 : string.IsNullOrWhiteSpace(channel.Text)) continue;
                        matchedChannel = true;
                        if (watch.ElapsedMilliseconds >= 1000) { status = "BudgetExceeded"; break; }
                        if (CountMatches(signal, channel) > 0) hits.Add(new SelectionListDiagnosticProbeHit(signal.SignalId, channelName));
                    }
                    if (status is not null) break;
                }
            }
            catch (RegexMatchTimeoutException) { status = "TimedOut"; }
            // A timeout or budget stop wins over every other status, and its hits are discarded.
            // NoContent means no eligible channel was reached at all.
            var probeStatus = status ?? (!matchedChannel ? "NoContent" : hits.Count > 0 ? "Matched" : "NotMatched");
            observations.Add(new SelectionListDiagnosticProbeObservation(probe.ProbeId, probeStatus,
                status is null ? hits.Distinct().OrderBy(hit => hit.SignalId, StringComparer.Ordinal).ThenBy(hit => hit.Channel, StringComparer.Ordinal).ToArray() : Array.Empty<SelectionListDiagnosticProbeHit>()));
        }
        // The set is Incomplete when any probe timed out or ran over budget, and Completed
        // otherwise.
        return new() { ProbeSetId = settings.ProbeSetId, Status = observations.Count == 0 ? "NoApplicableProbes" : observations.Any(item => item.Status is "TimedOut" or "BudgetExceeded") ? "Incomplete" : "Completed", CandidateProcessKeys = shortlist, Observations = observations };
    }

    /// <summary>
    /// Turns a catalog signal into matching form: a normalized value and tokens, compiled term
    /// groups, an IDF weight, the number of processes sharing it, an optional regex and a canonical
    /// match mode.
    /// </summary>
    private CompiledSignal CompileSignal(
        SelectionListSignal signal,
        IReadOnlyDictionary<string, int> documentFrequency,
        IReadOnlyDictionary<string, int> signalProcessFrequency,
        int processCount)
    {
        var normalized = NormalizeForMatch(signal.Value);
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        CompiledTermGroup[] termGroups = Array.Empty<CompiledTermGroup>();
        CompiledTermGroup[] documentGroups = Array.Empty<CompiledTermGroup>();
        var proximity = IsProximityMode(signal.MatchMode);
        var contextRegex = IsContextRegexMode(signal.MatchMode);
        // Proximity and context-regex signals take their matching tokens from the term groups
        // instead of the value, so retrieval and IDF follow the terms actually searched for.
        if (proximity || contextRegex)
        {
            termGroups = signal.TermGroups.Select(group => new CompiledTermGroup(group.GroupId,
                group.AnyOf.Select(NormalizeForMatch).Distinct(StringComparer.Ordinal).Select(value => value.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray())).ToArray();
            documentGroups = signal.DocumentTermGroups.Select(group => new CompiledTermGroup(group.GroupId,
                group.AnyOf.Select(NormalizeForMatch).Distinct(StringComparer.Ordinal).Select(value => value.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray())).ToArray();
            // Empty phrases are rejected here because the phrase matchers index phrase[0] without
            // checking length.
            if (termGroups.Concat(documentGroups).Any(group => group.Phrases.Any(phrase => phrase.Length == 0)))
                throw new ArgumentException($"Signal '{signal.SignalId}': a context phrase is empty after normalization.");
            tokens = termGroups.SelectMany(group => group.Phrases).SelectMany(phrase => phrase).Distinct().ToArray();
        }
        // Average of 1 + ln((N+1)/(df+1)) over the tokens. Example: 9 processes and a token in 4
        // give 1 + ln(2) ≈ 1.69. A signal without tokens gets 1.
        var averageIdf = tokens.Length == 0
            ? 1
            : tokens.Average(token => 1 + Math.Log((processCount + 1d) / (documentFrequency.GetValueOrDefault(token) + 1d)));
        // Context regex uses the non-backtracking compile; plain "regex" mode uses the standard
        // engine. Other modes get no regex.
        var regex = contextRegex ? CompileContextRegex(signal.Value) : string.Equals(signal.MatchMode, "regex", StringComparison.OrdinalIgnoreCase)
            ? new Regex(signal.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)) : null;

        return new CompiledSignal
        {
            SignalId = signal.SignalId,
            NormalizedValue = normalized,
            Tokens = tokens,
            MatchMode = proximity ? "proximity" : (signal.MatchMode ?? "exactPhrase").Replace("-", string.Empty).ToLowerInvariant(),
            Weight = signal.Weight,
            TermGroups = termGroups,
            DocumentTermGroups = documentGroups,
            MaxTokenSpan = signal.MaxTokenSpan,
            Channels = signal.Channels.ToHashSet(StringComparer.OrdinalIgnoreCase),
            Group = signal.Group,
            Idf = contextRegex ? 2d : Math.Clamp(averageIdf, 1, proximity ? 2 : 4),
            SharedProcessCount = signalProcessFrequency.GetValueOrDefault(SignalIdentity(signal), 1),
            Regex = regex,
            ContextExclusions = contextRegex ? signal.ContextExcludePatterns.Select(CompileContextRegex).ToArray() : Array.Empty<Regex>()
        };
    }

    /// <summary>
    /// Combines the enrichment's positive signals with generated ones: the official title (weight
    /// 1.5), examples (1.0), document-type hints (1.2), every valuation criterion, disabled rules
    /// included (1.1), and confusion distinctions (1.0). The ids are derived from the process key
    /// and 1-based positions.
    /// </summary>
    private List<SelectionListSignal> GetPositiveSignals(SelectionListProcess process)
    {
        var signals = new List<SelectionListSignal>(process.Enrichment.PositiveSignals);
        // Generation order matters: a value already present, after Normalize, is skipped, so an
        // enrichment signal or an earlier generated one keeps its own weight and group.
        AddOfficialSignal(signals, $"{process.ProcessKey}.official.title", process.Official.Title, 1.5, "official-title");
        for (var i = 0; i < process.Official.Examples.Count; i++)
            AddOfficialSignal(signals, $"{process.ProcessKey}.official.example.{i + 1}", process.Official.Examples[i], 1.0, "official-example");
        for (var i = 0; i < process.Enrichment.DocumentTypeHints.Count; i++)
            AddOfficialSignal(signals, $"{process.ProcessKey}.doctype.{i + 1}", process.Enrichment.DocumentTypeHints[i], 1.2, "document-type");
        for (var i = 0; i < process.ValuationRules.Count; i++)
            for (var j = 0; j < process.ValuationRules[i].SelectionCriteria.Count; j++)
                AddOfficialSignal(signals, $"{process.ProcessKey}.valuation.{i + 1}.criterion.{j + 1}", process.ValuationRules[i].SelectionCriteria[j], 1.1, "valuation-criterion");
        for (var i = 0; i < process.Enrichment.ConfusedWith.Count; i++)
        {
            // Up to three distinct non-blank distinctions are joined into one token-set signal,
            // which then needs every token present. Fewer than two distinctions produce no signal.
            var distinctions = process.Enrichment.ConfusedWith[i].Distinctions.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            if (distinctions.Count >= 2)
                AddOfficialSignal(signals, $"{process.ProcessKey}.confusion.{i + 1}.distinction", string.Join(" ", distinctions), 1.0, "distinction", "tokenSet");
        }
        return signals;
    }

    /// <summary>
    /// Counts, for every signal identity, how many active processes carry it among their positive
    /// signals, generated ones included. Each process counts once per identity, and negative
    /// signals are not counted.
    /// </summary>
    private Dictionary<string, int> BuildSignalProcessFrequencies(IEnumerable<SelectionListProcess> processes)
    {
        var frequencies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in processes)
        {
            var signalValues = GetPositiveSignals(process).Select(SignalIdentity)
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var value in signalValues)
                frequencies[value] = frequencies.GetValueOrDefault(value) + 1;
        }
        return frequencies;
    }

    /// <summary>
    /// Counts, for every normalized token, how many active processes mention it in any signal
    /// value, proximity term, title, example, hint, valuation criterion or distinction. These
    /// counts drive the IDF in CompileSignal.
    /// </summary>
    private Dictionary<string, int> BuildDocumentFrequencies(IEnumerable<SelectionListProcess> processes)
    {
        var frequencies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in processes)
        {
            var phrases = process.Enrichment.PositiveSignals.Where(signal => !IsContextRegexMode(signal.MatchMode)).Select(signal => signal.Value)
                .Concat(process.Enrichment.PositiveSignals.Concat(process.Enrichment.NegativeSignals).Where(signal => IsProximityMode(signal.MatchMode)).SelectMany(signal => signal.TermGroups).SelectMany(group => group.AnyOf))
                .Concat(process.Enrichment.NegativeSignals.Where(signal => !IsContextRegexMode(signal.MatchMode)).Select(signal => signal.Value))
                .Concat([process.Official.Title])
                .Concat(process.Official.Examples)
                .Concat(process.Enrichment.DocumentTypeHints)
                .Concat(process.ValuationRules.SelectMany(rule => rule.SelectionCriteria))
                .Concat(process.Enrichment.ConfusedWith.Select(confusion => string.Join(" ", confusion.Distinctions.Take(3))));
            // Distinct per process, so a token repeated inside one process still raises its
            // frequency by only 1.
            var tokens = phrases.SelectMany(value => NormalizeForMatch(value).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var token in tokens)
                frequencies[token] = frequencies.GetValueOrDefault(token) + 1;
        }
        return frequencies;
    }

    /// <summary>
    /// Removes the catalog's stop words from an already normalized, space-separated value and
    /// returns the input unchanged when there are none or the value is blank.
    /// </summary>
    private string RemoveStopWords(string value)
    {
        if (_stopWords.Count == 0 || string.IsNullOrWhiteSpace(value)) return value;
        return string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(token => !_stopWords.Contains(token)));
    }

    /// <summary>
    /// Variant that applies a given normalization rule set, with its stop words normalized on the
    /// spot, instead of the catalog's.
    /// </summary>
    internal static string NormalizeForMatch(string? value, SelectionListNormalization normalization)
        => NormalizeForMatch(value, normalization.Synonyms,
            normalization.StopWords.Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase));

    private string NormalizeForMatch(string? value) => NormalizeForMatch(value, _catalog.Normalization.Synonyms, _stopWords);

    /// <summary>
    /// Normalizes, then applies synonyms in order on whole tokens, then drops stop words. Later
    /// synonyms see the output of earlier ones, so a chain from a to b and b to c turns a into c.
    /// </summary>
    private static string NormalizeForMatch(string? value, IEnumerable<SelectionListSynonym> synonyms, IReadOnlySet<string> stopWords)
    {
        var normalized = Normalize(value);
        foreach (var synonym in synonyms)
        {
            var from = Normalize(synonym.From);
            var to = Normalize(synonym.To);
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) continue;
            // The lookarounds on the padding spaces restrict replacement to complete tokens or
            // token sequences, so a synonym for "akte" leaves "aktes" alone.
            normalized = Regex.Replace(" " + normalized + " ", "(?<= )" + Regex.Escape(from) + "(?= )", to).Trim();
        }
        // Stop words are removed after synonyms, so a synonym can map a term onto a stop word and
        // remove it.
        if (stopWords.Count == 0 || string.IsNullOrWhiteSpace(normalized)) return normalized;
        return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(token => !stopWords.Contains(token)));
    }

    /// <summary>
    /// Adds a generated signal unless its value is blank or already present after Normalize. The
    /// default mode is exact phrase.
    /// </summary>
    private static void AddOfficialSignal(
        List<SelectionListSignal> signals,
        string id,
        string? value,
        double weight,
        string group,
        string matchMode = "exactPhrase")
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var canonical = Normalize(value);
        // Duplicates are compared with Normalize, without synonyms or stop-word removal, so values
        // that differ only in those respects are both kept.
        if (signals.Any(signal => string.Equals(Normalize(signal.Value), canonical, StringComparison.Ordinal))) return;
        signals.Add(new SelectionListSignal
        {
            SignalId = id,
            Value = value,
            MatchMode = matchMode,
            Weight = weight,
            Group = group,
            Source = "official"
        });
    }

    /// <summary>
    /// Resolves a valuation for each of the first three ranked candidates, for comparison by
    /// CompareTopThreeValuations. Subprocess resolution overrides the rule-based valuation when
    /// configured, and any resolved rule that is not a complete directive is downgraded. An
    /// Unmatched decision returns an empty list.
    /// </summary>
    private List<SelectionListCandidateValuation> ResolveTopThree(
        List<SelectionListCandidate> ranked,
        IReadOnlyDictionary<string, NormalizedChannel> channels,
        SelectionListDecisionStatus decision,
        bool resolveSubprocesses)
    {
        if (decision == SelectionListDecisionStatus.Unmatched) return new();
        var textChannels = resolveSubprocesses
            ? channels.ToDictionary(item => item.Key, item => item.Value.Text, StringComparer.OrdinalIgnoreCase)
            : null;
        var resolver = resolveSubprocesses ? new SelectionListSubprocessResolver(NormalizeForMatch) : null;
        // Rank is the 1-based position in the ranked list.
        return ranked.Take(3).Select((candidate, index) => {
            var (status, rule) = ResolveValuation(candidate, channels);
            var configured = candidate.Process.ValuationRules.Where(r => r.Enabled).ToList();
            // A single enabled rule without conditions, whose criteria all equal the official
            // title, resolves directly. A rule with no criteria also passes, since All over an
            // empty list is true.
            if (configured.Count == 1 && (configured[0].Conditions is null || configured[0].Conditions!.IsEmpty)
                && configured[0].SelectionCriteria.All(value => !string.IsNullOrWhiteSpace(value)
                    && NormalizeSelectionCriterion(value) == NormalizeSelectionCriterion(candidate.Process.Official.Title)))
            {
                status = SelectionListValuationStatus.Resolved;
                rule = configured[0];
            }
            IReadOnlyList<string> ruleIds = rule is null ? Array.Empty<string>() : new[] { rule.RuleId };
            var subprocessStatus = SelectionListSubprocessStatus.Disabled;
            // Subprocess status stays Disabled when resolution was not requested.
            if (resolver is not null)
            {
                var subprocess = resolver.Resolve(candidate, textChannels!, retainAmbiguousMatches: false);
                subprocessStatus = subprocess.Status;
                if (subprocess.Status != SelectionListSubprocessStatus.NotConfigured)
                {
                    status = subprocess.ValuationStatus;
                    rule = subprocess.ValuationRule;
                    ruleIds = subprocess.ValuationRuleIds;
                }
            }
            if (status == SelectionListValuationStatus.Resolved && !HasCompleteValuation(rule))
            {
                // A valuation must be a complete official directive, never a naked
                // action token.
                status = SelectionListValuationStatus.InsufficientEvidence;
                rule = null;
                ruleIds = Array.Empty<string>();
            }
            return new SelectionListCandidateValuation { Rank = index + 1, ProcessKey = candidate.Process.ProcessKey,
                ProcessTitle = candidate.Process.Official.Title, Score = candidate.Score, ValuationStatus = status, ValuationRule = rule, ValuationRuleIds = ruleIds,
                SubprocessStatus = subprocessStatus };
        }).ToList();
    }

    /// <summary>
    /// Compares the three candidate valuations. Checks run in order: unmatched decision, fewer than
    /// three candidates, any Ambiguous, any NotConfigured, any unresolved or incomplete rule, then
    /// rule equality. Only three complete, identical directives give Agreed, with the union of
    /// their rule ids sorted ordinally.
    /// </summary>
    private static SelectionListTopThreeValuation CompareTopThreeValuations(
        IReadOnlyList<SelectionListCandidateValuation> candidates,
        SelectionListDecisionStatus decision)
    {
        if (decision == SelectionListDecisionStatus.Unmatched) return new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.Unmatched };
        // Exactly three candidates are required, so a document with one or two ranked processes
        // never reaches agreement.
        if (candidates.Count != 3) return new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.InsufficientCandidates };
        if (candidates.Any(c => c.ValuationStatus == SelectionListValuationStatus.Ambiguous)) return new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.Ambiguous };
        if (candidates.Any(c => c.ValuationStatus == SelectionListValuationStatus.NotConfigured)) return new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.NotConfigured };
        if (candidates.Any(c => c.ValuationStatus != SelectionListValuationStatus.Resolved || !HasCompleteValuation(c.ValuationRule)))
            return new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.InsufficientEvidence };
        var first = candidates[0].ValuationRule!;
        // Rules are compared by their canonical directive text, not by rule id, so different rules
        // with the same directive still agree.
        if (candidates.Skip(1).Any(c => !SameValuation(first, c.ValuationRule!)))
            return new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.Ambiguous };
        return new SelectionListTopThreeValuation { Status = SelectionListTopThreeValuationStatus.Agreed, Rule = first, RuleIds = candidates.SelectMany(c => c.ValuationRuleIds).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.Ordinal).ToList() };
    }

    /// <summary>
    /// A directive is complete when it has raw text and is either "Preserve" with no period, or
    /// "Destroy" with a period and a trigger that has both code and description. Actions are
    /// compared case-sensitively; any other action fails.
    /// </summary>
    private static bool HasCompleteValuation(SelectionListValuationRule? rule)
    {
        if (rule is null || string.IsNullOrWhiteSpace(rule.Raw)) return false;
        if (rule.Action == "Preserve") return string.IsNullOrWhiteSpace(rule.Period);
        var complete = rule.Action == "Destroy" && !string.IsNullOrWhiteSpace(rule.Period)
            && !string.IsNullOrWhiteSpace(rule.Trigger?.Code) && !string.IsNullOrWhiteSpace(rule.Trigger.Description);
        var code = CanonicalValuationText(rule.Trigger?.Code);
        // Placeholder trigger codes fail even when every field is filled. The code is compared
        // after canonical folding, so case and spacing do not matter.
        if (code is "UNRESOLVED" or "NOT-APPLICABLE") return false;
        // A "SOURCE-DEFINED" trigger passes only when its description is not the raw directive
        // itself.
        return complete && (code != "SOURCE-DEFINED" || CanonicalValuationText(rule.Trigger!.Description) != CanonicalValuationText(rule.Raw));
    }
    /// <summary>
    /// Folds compatible characters, collapses any whitespace to single spaces and uppercases
    /// invariantly. Example: " destroy\t after " becomes "DESTROY AFTER". Null or blank gives an
    /// empty string.
    /// </summary>
    private static string CanonicalValuationText(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : string.Join(' ', value.Normalize(NormalizationForm.FormKC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    /// <summary>
    /// Two directives are the same when raw text, action, period, trigger code and trigger
    /// description all match after canonical folding. A missing trigger compares as empty.
    /// </summary>
    private static bool SameValuation(SelectionListValuationRule first, SelectionListValuationRule other) => CanonicalValuationText(first.Raw) == CanonicalValuationText(other.Raw)
        && CanonicalValuationText(first.Action) == CanonicalValuationText(other.Action)
        && CanonicalValuationText(first.Period) == CanonicalValuationText(other.Period)
        && CanonicalValuationText(first.Trigger?.Code) == CanonicalValuationText(other.Trigger?.Code)
        && CanonicalValuationText(first.Trigger?.Description) == CanonicalValuationText(other.Trigger?.Description);

    /// <summary>
    /// Each phrase is an array of normalized tokens; a group matches when any one of its phrases
    /// occurs.
    /// </summary>
    private sealed record CompiledTermGroup(string GroupId, string[][] Phrases);

    /// <summary>
    /// ObservedGroups lists the groups seen anywhere in the channel; MinimumTokenSpan is the
    /// smallest window holding all groups, or null when none does.
    /// </summary>
    private sealed record ContextMatch(IReadOnlyList<string> ObservedGroups, int? MinimumTokenSpan);

    /// <summary>
    /// ProcessKeys decides for which shortlisted processes the probe runs, compared
    /// case-insensitively.
    /// </summary>
    private sealed record CompiledDiagnosticProbe(string ProbeId, HashSet<string> ProcessKeys, CompiledSignal[] Signals);

    /// <summary>
    /// Holds one channel's normalized text, its token counts, and position data built lazily on
    /// first use.
    /// </summary>
    private sealed class NormalizedChannel
    {
        private Dictionary<string, int[]>? _positions;
        private string[]? _tokens;

        public NormalizedChannel(string text)
        {
            Text = text;
            // Counts are keyed case-insensitively; since text is already lowercased, this mostly
            // affects lookups made with tokens that are not.
            TokenCounts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .GroupBy(token => token, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Raw-derived passages used only by context-regex matching; empty unless built by
        /// NormalizeChannels or the probe setup.
        /// </summary>
        public string[] ContextPassages { get; set; } = Array.Empty<string>();
        public string Text { get; }
        public Dictionary<string, int> TokenCounts { get; }
        /// <summary>
        /// When set, phrase and proximity matching search these page segments instead of this
        /// channel's text.
        /// </summary>
        public NormalizedChannel[]? ContextSegments { get; set; }
        public string[] Tokens => _tokens ??= Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        /// <summary>
        /// Maps each token to the ascending indices where it occurs, with ordinal comparison, as
        /// MatchContext and MatchDocumentContext expect.
        /// </summary>
        public Dictionary<string, int[]> Positions => _positions ??= Tokens
            .Select((token, index) => (token, index))
            .GroupBy(item => item.token, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(item => item.index).ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Index is the position in _processes, used as key in every index set.
    /// </summary>
    private sealed class CompiledProcess
    {
        public int Index { get; init; }
        public SelectionListProcess Process { get; init; } = null!;
        public CompiledSignal[] Positive { get; init; } = Array.Empty<CompiledSignal>();
        public CompiledSignal[] Negative { get; init; } = Array.Empty<CompiledSignal>();
    }

    /// <summary>
    /// Compiled matching form of one signal. MatchMode is lowercased with dashes removed, and both
    /// proximity modes are stored as "proximity".
    /// </summary>
    private sealed class CompiledSignal
    {
        public string SignalId { get; init; } = null!;
        public string NormalizedValue { get; init; } = null!;
        public IReadOnlyList<string> Tokens { get; init; } = Array.Empty<string>();
        public string MatchMode { get; init; } = null!;
        public double Weight { get; init; }
        public HashSet<string> Channels { get; init; } = null!;
        public string? Group { get; init; }
        /// <summary>
        /// Clamped to 1..4 for plain signals and 1..2 for proximity, and fixed at 2 for context
        /// regex.
        /// </summary>
        public double Idf { get; init; }
        /// <summary>
        /// Number of active processes carrying an equivalent positive signal, at least 1. A value
        /// of 1 marks the signal as unique to its process.
        /// </summary>
        public int SharedProcessCount { get; init; }
        public Regex? Regex { get; init; }
        public int MaxTokenSpan { get; init; }
        public Regex[] ContextExclusions { get; init; } = Array.Empty<Regex>();
        public CompiledTermGroup[] TermGroups { get; init; } = Array.Empty<CompiledTermGroup>();
        public CompiledTermGroup[] DocumentTermGroups { get; init; } = Array.Empty<CompiledTermGroup>();
    }
}
