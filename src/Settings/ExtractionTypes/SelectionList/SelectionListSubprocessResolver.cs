/*
 * Decides which configured subprocesses of a candidate's process are evidenced by the text in a
 * set of named channels, and then which valuation rule applies to them. Resolve scans the channels
 * for each subprocess's negative and positive signals through FindOccurrences, drops occurrences
 * covered by an overriding subprocess, and rejects the result when two matches share an exclusive
 * group. For the surviving subprocesses it takes the highest-priority eligible rules of each. When
 * those rules disagree, it may fall back to the longest retention period, compared through
 * TryComparablePeriod. The normalization function given at construction is applied to signal
 * phrases and trigger fields before they are compared.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public sealed class SelectionListSubprocessResolver
{
    /// <summary>
    /// Applied to each signal's phrase and to trigger code and description; the channel texts are
    /// not passed through it here.
    /// </summary>
    private readonly Func<string, string> _normalize;

    public SelectionListSubprocessResolver(Func<string, string> normalize)
    {
        _normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
    }

    /// <summary>
    /// Returns NotConfigured when the process has no subprocesses, and an unresolved
    /// InsufficientEvidence or Ambiguous result when matching fails. Otherwise the subprocess
    /// status is Resolved and ValuationStatus tells how far rule selection got. With
    /// retainAmbiguousMatches set, an exclusive-group conflict still lists the conflicting
    /// subprocesses.
    /// </summary>
    public SelectionListSubprocessResolution Resolve(
        SelectionListCandidate candidate,
        IReadOnlyDictionary<string, string> channels,
        bool retainAmbiguousMatches = false)
    {
        var process = candidate.Process;
        if (process.Subprocesses.Count == 0)
            return new SelectionListSubprocessResolution { Status = SelectionListSubprocessStatus.NotConfigured };

        List<SubprocessMatch> matches;
        // FindOccurrences is lazy, so its regex timeouts surface inside this try when Any and
        // ToList enumerate it; a single timeout abandons the whole resolution.
        try
        {
            matches = new List<SubprocessMatch>();
            foreach (var subprocess in process.Subprocesses)
            {
                // One hit of any negative signal in any channel removes the subprocess before its
                // positive signals are counted.
                if (subprocess.NegativeSignals.Any(signal => FindOccurrences(signal, channels).Any()))
                    continue;
                var occurrences = subprocess.PositiveSignals
                    .SelectMany(signal => FindOccurrences(signal, channels))
                    .ToList();
                if (HasRequiredEvidence(subprocess, occurrences))
                    matches.Add(new SubprocessMatch(subprocess, occurrences));
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return Unresolved(SelectionListSubprocessStatus.InsufficientEvidence);
        }

        // Overriding is computed against the unpruned matches, so an overriding subprocess still
        // suppresses others even if its own occurrences are pruned. Example: if B overrides A and
        // both matched the span 10 to 20 in one channel, A's occurrence there is dropped, and A
        // survives only if its remaining occurrences still meet HasRequiredEvidence.
        var foundMatches = matches;
        matches = foundMatches
            .Select(match =>
            {
                var specific = foundMatches
                    .Where(other => other.Subprocess.OverridesSubprocessKeys.Contains(
                        match.Subprocess.SubprocessKey, StringComparer.OrdinalIgnoreCase))
                    .SelectMany(other => other.Occurrences)
                    .ToList();
                // An occurrence is suppressed only when an overriding occurrence is in the same
                // channel and fully encloses its span.
                return new SubprocessMatch(match.Subprocess, match.Occurrences
                    .Where(occurrence => !specific.Any(other => other.Channel == occurrence.Channel
                        && other.Start <= occurrence.Start && other.End >= occurrence.End))
                    .ToList());
            })
            .Where(match => HasRequiredEvidence(match.Subprocess, match.Occurrences))
            .ToList();
        if (matches.Count == 0)
            return Unresolved(SelectionListSubprocessStatus.InsufficientEvidence);
        // Two or more surviving matches sharing a non-blank exclusive group, compared
        // case-insensitively, make the result ambiguous; blank groups never conflict.
        if (matches.Where(match => !string.IsNullOrWhiteSpace(match.Subprocess.ExclusiveGroup))
            .GroupBy(match => match.Subprocess.ExclusiveGroup!, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1))
        {
            if (!retainAmbiguousMatches)
                return Unresolved(SelectionListSubprocessStatus.Ambiguous);
            // Unlike Unresolved, this keeps the conflicting subprocesses in key order and reports
            // the valuation as NotConfigured rather than Ambiguous.
            return new SelectionListSubprocessResolution
            {
                Status = SelectionListSubprocessStatus.Ambiguous,
                Subprocesses = matches.Select(m => m.Subprocess).OrderBy(s => s.SubprocessKey, StringComparer.Ordinal).ToArray(),
                ValuationStatus = SelectionListValuationStatus.NotConfigured
            };
        }

        var selected = matches.Select(match => match.Subprocess)
            .OrderBy(subprocess => subprocess.SubprocessKey, StringComparer.Ordinal).ToList();
        // Evidence keeps one entry per signal ID and channel, taken from the first occurrence in
        // match order, so a signal hit several times in one channel contributes its weight once.
        var evidence = matches.SelectMany(match => match.Occurrences)
            .DistinctBy(occurrence => (occurrence.Signal.SignalId, occurrence.Channel))
            .Select(occurrence => new SelectionListEvidence
            {
                SignalId = occurrence.Signal.SignalId,
                Channel = occurrence.Channel,
                Group = occurrence.Signal.Group,
                Contribution = occurrence.Signal.Weight
            })
            .OrderBy(item => item.SignalId, StringComparer.Ordinal)
            .ThenBy(item => item.Channel, StringComparer.Ordinal)
            .ToList();
        var applicableRules = new List<SelectionListValuationRule>();

        // An early return in this loop ends the whole resolution with subprocesses and evidence
        // still reported, but with no rule IDs, because ValuationRuleIds is filled only for a
        // Resolved valuation.
        foreach (var match in matches)
        {
            if (match.Subprocess.ValuationRuleIds.Count == 0)
                return Resolved(SelectionListValuationStatus.NotConfigured);
            // Rule conditions see the candidate's matched groups plus the groups of this
            // subprocess's own surviving occurrences, not those of other matches; the set compares
            // case-insensitively.
            var groups = new HashSet<string>(candidate.MatchedGroups, StringComparer.OrdinalIgnoreCase);
            groups.UnionWith(match.Occurrences.Select(occurrence => occurrence.Signal.Group).Where(group => !string.IsNullOrWhiteSpace(group)));
            var eligible = process.ValuationRules.Where(rule =>
                rule.Enabled
                && match.Subprocess.ValuationRuleIds.Contains(rule.RuleId, StringComparer.OrdinalIgnoreCase)
                && ConditionsMatch(rule.Conditions, groups)).ToList();
            if (eligible.Count == 0)
                return Resolved(SelectionListValuationStatus.InsufficientEvidence);

            // Several top-priority rules are allowed only when they share one action, canonical
            // period and trigger; for example P1Y and P12M both canonicalize to months:12 and do
            // not conflict.
            var priority = eligible.Max(rule => rule.Priority);
            var highestPriority = eligible.Where(rule => rule.Priority == priority).ToList();
            if (highestPriority.Select(ValuationIdentity).Distinct(StringComparer.Ordinal).Count() != 1)
                return Resolved(SelectionListValuationStatus.Ambiguous);
            applicableRules.AddRange(highestPriority);
        }

        // A rule shared by several subprocesses is kept once, compared case-insensitively by ID.
        applicableRules = applicableRules
            .DistinctBy(rule => rule.RuleId, StringComparer.OrdinalIgnoreCase)
            .OrderBy(rule => rule.RuleId, StringComparer.Ordinal)
            .ToList();

        var selectedRules = applicableRules;
        // Subprocesses whose rules disagree can be reconciled only under the LongestRetention
        // policy, when every rule destroys with a known trigger and all triggers are identical.
        if (applicableRules.Select(ValuationIdentity).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            var canUseLongestRetention = process.SubprocessValuationPolicy == "LongestRetention"
                && applicableRules.All(rule =>
                    rule.Action == "Destroy" && HasKnownTrigger(rule))
                && applicableRules.Select(TriggerIdentity).Distinct(StringComparer.Ordinal).Count() == 1;
            if (!canUseLongestRetention)
                return Resolved(SelectionListValuationStatus.Ambiguous);

            var periods = new List<(SelectionListValuationRule Rule, string Unit, decimal Value)>();
            foreach (var rule in applicableRules)
            {
                if (!TryComparablePeriod(rule.Period, out var unit, out var value))
                    return Resolved(SelectionListValuationStatus.Ambiguous);
                periods.Add((rule, unit!, value));
            }

            // Years-and-months and days are never converted into each other, so P1Y against P400D
            // stays ambiguous. Example: P2Y gives 24 months and P1Y6M gives 18, so the P2Y rule is
            // selected; ties keep every rule at the longest value.
            if (periods.Select(period => period.Unit).Distinct(StringComparer.Ordinal).Count() != 1)
                return Resolved(SelectionListValuationStatus.Ambiguous);
            var longest = periods.Max(period => period.Value);
            selectedRules = periods.Where(period => period.Value == longest).Select(period => period.Rule).ToList();
        }

        // Holds whether or not the longest-retention fallback ran: a selected destroy rule without
        // a period or with an unknown trigger cannot be resolved.
        if (selectedRules.Any(rule => rule.Action == "Destroy"
            && (string.IsNullOrWhiteSpace(rule.Period) || !HasKnownTrigger(rule))))
        {
            return Resolved(SelectionListValuationStatus.InsufficientEvidence);
        }
        return Resolved(SelectionListValuationStatus.Resolved, selectedRules);

        // Captures selected, evidence and applicableRules. ValuationRule is the first determining
        // rule, while DeterminingValuationRuleId is set only when exactly one rule determines the
        // outcome, so several equivalent rules leave it null.
        SelectionListSubprocessResolution Resolved(
            SelectionListValuationStatus status,
            List<SelectionListValuationRule>? determiningRules = null) => new()
            {
                Status = SelectionListSubprocessStatus.Resolved,
                Subprocesses = selected,
                Evidence = evidence,
                ValuationStatus = status,
                ValuationRule = determiningRules?.FirstOrDefault(),
                DeterminingValuationRuleId = determiningRules?.Count == 1 ? determiningRules[0].RuleId : null,
                ValuationRuleIds = status == SelectionListValuationStatus.Resolved
                    ? applicableRules.Select(rule => rule.RuleId).ToList()
                    : new List<string>()
            };
    }

    /// <summary>
    /// Result for failures before any subprocess is accepted: no subprocesses or evidence, and a
    /// valuation status of Ambiguous when the subprocess status is Ambiguous, otherwise
    /// InsufficientEvidence.
    /// </summary>
    private static SelectionListSubprocessResolution Unresolved(
        SelectionListSubprocessStatus status) => new()
        {
            Status = status,
            ValuationStatus = status == SelectionListSubprocessStatus.Ambiguous
                ? SelectionListValuationStatus.Ambiguous
                : SelectionListValuationStatus.InsufficientEvidence
        };

    /// <summary>
    /// Distinct signals are counted by ID case-insensitively, so two hits of one signal count once.
    /// Every required group needs at least one occurrence whose signal belongs to it, and empty
    /// requirements with a zero minimum accept an empty list.
    /// </summary>
    private static bool HasRequiredEvidence(
        SelectionListSubprocess subprocess, List<Occurrence> occurrences) =>
        occurrences.Select(o => o.Signal.SignalId).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            >= subprocess.MinimumDistinctSignals
        && subprocess.RequiredSignalGroups.All(group => occurrences.Any(occurrence =>
            string.Equals(occurrence.Signal.Group, group, StringComparison.OrdinalIgnoreCase)));

    private IEnumerable<Occurrence> FindOccurrences(
        SelectionListSignal signal, IReadOnlyDictionary<string, string> channels)
    {
        // Signals with zero or negative weight never produce occurrences, and a phrase that
        // normalizes to blank disables the signal in every mode, regex included.
        if (signal.Weight <= 0)
            yield break;
        var phrase = _normalize(signal.Value);
        if (string.IsNullOrWhiteSpace(phrase))
            yield break;
        // Regex mode matches the raw signal value, not the normalized phrase, case-insensitively
        // and with a 250 ms timeout that reaches Resolve as RegexMatchTimeoutException.
        Regex? regex = string.Equals(signal.MatchMode, "regex", StringComparison.OrdinalIgnoreCase)
            ? new Regex(signal.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(250))
            : null;
        foreach (var (channel, text) in channels)
        {
            // An empty channel list means the signal applies to every channel.
            if (signal.Channels.Count > 0 && !signal.Channels.Contains(channel, StringComparer.OrdinalIgnoreCase))
                continue;
            if (regex != null)
            {
                foreach (Match match in regex.Matches(text))
                {
                    // Zero-length matches would give an empty span, so they are not counted.
                    if (match.Length > 0)
                        yield return new Occurrence(signal, channel, match.Index, match.Index + match.Length);
                }
                continue;
            }
            if (string.Equals(signal.MatchMode, "tokenSet", StringComparison.OrdinalIgnoreCase))
            {
                // Token-set mode needs every distinct phrase token within 200 characters after a
                // starting token; tokens are whitespace-delimited and compared ordinally, so case
                // must already agree.
                var tokens = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
                var tokenMatches = Regex.Matches(text, "\\S+", RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(250))
                    .Cast<Match>()
                    .Where(match => tokens.Contains(match.Value, StringComparer.Ordinal))
                    .ToList();
                // Each token hit starts its own window, so overlapping occurrences are yielded.
                // Example with tokens a and b in "b x a b": starting at b(0) gives span 0 to 5,
                // a(4) gives 4 to 7, and b(6) has no a after it.
                foreach (var start in tokenMatches)
                {
                    var window = tokenMatches.Where(match => match.Index >= start.Index
                        && match.Index - start.Index <= 200).ToList();
                    if (tokens.All(token => window.Any(match => match.Value == token)))
                    {
                        // The span ends at the furthest end among the first hit of each token
                        // inside the window.
                        var end = tokens.Max(token => window.First(match => match.Value == token).Index
                            + window.First(match => match.Value == token).Length);
                        yield return new Occurrence(signal, channel, start.Index, end);
                    }
                }
                continue;
            }
            // Plain phrase search: an ordinal hit counts only when bounded by a single space or
            // the text edge, so channel text is expected to be normalized the same way as the
            // phrase. Restarting at the end of a counted hit gives non-overlapping hits; "a a" in
            // "a a a" is found once, at 0. After an unbounded hit the search goes on at the next
            // character, so a bounded hit overlapping it is still found.
            for (var start = 0;
                 start < text.Length && (start = text.IndexOf(phrase, start, StringComparison.Ordinal)) >= 0;)
            {
                var end = start + phrase.Length;
                var bounded = (start == 0 || text[start - 1] == ' ') && (end == text.Length || text[end] == ' ');
                if (bounded)
                    yield return new Occurrence(signal, channel, start, end);
                start = bounded ? end : start + 1;
            }
        }
    }

    /// <summary>
    /// Null or empty conditions always pass; otherwise every All group must be present, at least
    /// one Any group when any are listed, and no None group. These lookups use the set's
    /// case-insensitive comparer.
    /// </summary>
    private static bool ConditionsMatch(SelectionListValuationConditions conditions, HashSet<string> groups) =>
        conditions is null || conditions.IsEmpty
        || conditions.AllSignalGroups.All(groups.Contains)
        && (conditions.AnySignalGroups.Count == 0 || conditions.AnySignalGroups.Any(groups.Contains))
        && !conditions.NoneSignalGroups.Any(groups.Contains);

    /// <summary>
    /// Two rules with equal identities would give the same valuation; comparable periods are
    /// canonicalized so that equivalent spellings agree.
    /// </summary>
    private string ValuationIdentity(SelectionListValuationRule rule) =>
        rule.Action + "|" + CanonicalPeriod(rule.Period) + "|" + TriggerIdentity(rule);

    private string TriggerIdentity(SelectionListValuationRule rule) =>
        _normalize(rule.Trigger?.Code) + "|" + _normalize(rule.Trigger?.Description);

    /// <summary>
    /// A trigger counts as known when code and description are non-blank, the code is not
    /// unresolved, and a source-defined trigger's description is not merely the rule's Raw text
    /// after trimming, compared case-insensitively.
    /// </summary>
    private static bool HasKnownTrigger(SelectionListValuationRule rule) =>
        !string.IsNullOrWhiteSpace(rule.Trigger?.Code)
        && !string.IsNullOrWhiteSpace(rule.Trigger.Description)
        && rule.Trigger.Code != "unresolved"
        && (rule.Trigger.Code != "source-defined"
            || !string.Equals(rule.Trigger.Description?.Trim(), rule.Raw?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// P1Y6M becomes months:18 and P45D becomes days:45; a period that is not comparable is
    /// returned unchanged, null included.
    /// </summary>
    private static string? CanonicalPeriod(string? period) =>
        TryComparablePeriod(period, out var unit, out var value)
            ? unit + ":" + value.ToString(CultureInfo.InvariantCulture)
            : period;

    private static bool TryComparablePeriod(string? period, out string? unit, out decimal value)
    {
        unit = null;
        value = decimal.Zero;
        // Accepts only whole-number P durations with years, months and days in that order and no
        // time part.
        var match = Regex.Match(period ?? string.Empty, "^P(?:(\\d+)Y)?(?:(\\d+)M)?(?:(\\d+)D)?$",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // A bare P matches the pattern with no groups and is rejected.
        if (!match.Success || !match.Groups.Cast<Group>().Skip(1).Any(group => group.Success))
            return false;
        // Days cannot be combined with years or months, because the two units are never converted
        // into each other.
        if (match.Groups[3].Success && (match.Groups[1].Success || match.Groups[2].Success))
            return false;
        // Digit strings beyond the decimal range, or a years times twelve product that overflows,
        // are reported as not comparable.
        try
        {
            var years = match.Groups[1].Success ? decimal.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            var months = match.Groups[2].Success ? decimal.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            var days = match.Groups[3].Success ? decimal.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
            unit = match.Groups[3].Success ? "days" : "months";
            value = unit == "days" ? days : years * 12 + months;
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Start and End are character offsets into the channel text, Start inclusive and End
    /// exclusive.
    /// </summary>
    private sealed record Occurrence(SelectionListSignal Signal, string Channel, int Start, int End);

    /// <summary>
    /// Pairs a subprocess with its occurrences; it is rebuilt after override pruning with the
    /// filtered list.
    /// </summary>
    private sealed record SubprocessMatch(
        SelectionListSubprocess Subprocess, List<Occurrence> Occurrences);
}
