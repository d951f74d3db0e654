/*
 * Scores document text against a catalog of preselection rules to rank selection lists and
 * processes, and may narrow the candidates to a single selection list. The constructor compiles
 * each rule's signals once with the supplied normalizer. Evaluate first checks that enough of a
 * rule's signals appear anywhere in the channels. For rules that demand locality, it then
 * re-checks them within one page or channel through FindLocalMatch and FindOccurrences. Matching
 * rules add target weights to selection-list or process scores, and only rules that allow hard
 * filtering feed the ranking that decides whether one selection list is allowed exclusively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList
{
    /// <summary>
    /// Keeps the catalog for its scoring settings plus the rules compiled from it; Evaluate keeps
    /// nothing between calls.
    /// </summary>
    internal sealed class SelectionListPreselector
    {
        private readonly SelectionListPreselectionCatalog _catalog;
        /// <summary>
        /// One entry per catalog rule, in catalog order, which is also the order of MatchedRules
        /// and Contributions; a null rule or signal list becomes an empty one.
        /// </summary>
        private readonly CompiledRule[] _rules;

        public SelectionListPreselector(
            SelectionListPreselectionCatalog catalog,
            Func<string, string> normalize)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            // Compiling here builds every regex up front, so an invalid regex pattern in the
            // catalog throws during construction rather than during evaluation.
            _rules = (catalog.Rules ?? new List<SelectionListPreselectionRule>())
                .Select(rule => new CompiledRule
                {
                    Rule = rule,
                    Signals = (rule.Signals ?? new List<SelectionListPreselectionSignal>())
                        .Select(signal => Compile(signal, normalize))
                        .ToArray()
                })
                .ToArray();
        }

        /// <summary>
        /// Both caps are only exposed here; Evaluate does not apply them to the scores it returns.
        /// </summary>
        public double SelectionListBoostCap => _catalog.Scoring.SelectionListBoostCap;

        public double ProcessBoostCap => _catalog.Scoring.ProcessBoostCap;

        /// <summary>
        /// True when any rule needs positional checks, telling the caller to pass pages; without
        /// pages FindLocalMatch falls back to the page1 to page3 channels.
        /// </summary>
        public bool RequiresPageEvidence =>
            _rules.Any(rule => rule.Rule.RequireSamePage || rule.Rule.MaximumSignalSpan > 0);

        /// <summary>
        /// channels maps channel names to text and pages maps page numbers to text.
        /// AllowedSelectionListIds holds one id when the hard filter fires and is empty otherwise.
        /// </summary>
        public SelectionListPreselectionResult Evaluate(
            IReadOnlyDictionary<string, string> channels,
            IReadOnlyDictionary<int, string> pages = null)
        {
            // Every score map ignores key case, so ids differing only in case accumulate into one
            // entry.
            var selectionListScores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var processScores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var hardFilterScores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var hardFilterGroups = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var hardFilterRules = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var matchedRules = new List<SelectionListPreselectionMatch>();
            var contributions = new List<SelectionListPreselectionContribution>();

            foreach (var compiledRule in _rules)
            {
                var matchedSignalIds = new List<string>();
                var matchedChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var signal in compiledRule.Signals)
                {
                    // Takes the first channel, in dictionary enumeration order, that the signal
                    // allows and whose text matches; an empty channel set allows any. Only that
                    // one channel is recorded per signal.
                    var channel = channels.FirstOrDefault(item =>
                        (signal.Channels.Count == 0 || signal.Channels.Contains(item.Key))
                        && IsMatch(signal, item.Value)).Key;
                    if (channel != null)
                    {
                        matchedSignalIds.Add(signal.Signal.SignalId);
                        matchedChannels.Add(channel);
                    }
                }

                // A MinimumSignalMatches of zero means every signal must match; with three
                // signals, minimum 0 requires three, while minimum 2 accepts any two.
                var required = compiledRule.Rule.MinimumSignalMatches == 0
                    ? compiledRule.Signals.Length
                    : compiledRule.Rule.MinimumSignalMatches;
                // This loose whole-document check runs first, so rules failing it never reach the
                // positional search.
                if (matchedSignalIds.Count < required) continue;

                if (compiledRule.Rule.RequireSamePage || compiledRule.Rule.MaximumSignalSpan > 0)
                {
                    // Locality replaces the loose result with the ids found in the single page or
                    // channel that satisfied the rule; a null result means no single place did, so
                    // the rule is dropped.
                    var (localSignalIds, localChannel) = FindLocalMatch(compiledRule, channels, pages, required);
                    if (localSignalIds == null) continue;
                    matchedSignalIds = localSignalIds;
                    matchedChannels = new HashSet<string> { localChannel };
                }

                matchedRules.Add(new SelectionListPreselectionMatch
                {
                    RuleId = compiledRule.Rule.RuleId,
                    Group = compiledRule.Rule.Group,
                    AllowHardFilter = compiledRule.Rule.AllowHardFilter,
                    MatchedSignalIds = matchedSignalIds.OrderBy(value => value, StringComparer.Ordinal).ToList(),
                    Channels = matchedChannels.OrderBy(value => value, StringComparer.Ordinal).ToList()
                });

                // Each target of a matching rule is recorded as a contribution, whichever score
                // map it feeds.
                foreach (var target in compiledRule.Rule.Targets)
                {
                    contributions.Add(new SelectionListPreselectionContribution
                    {
                        RuleId = compiledRule.Rule.RuleId,
                        Group = compiledRule.Rule.Group,
                        SelectionListId = target.SelectionListId,
                        ProcessKey = target.ProcessKey,
                        Weight = target.Weight
                    });

                    // A target with a non-blank selection list id scores that list; otherwise its
                    // weight goes to its process key, so no target feeds both maps.
                    if (!string.IsNullOrWhiteSpace(target.SelectionListId))
                    {
                        selectionListScores[target.SelectionListId] =
                            selectionListScores.GetValueOrDefault(target.SelectionListId) + target.Weight;
                        // Only rules allowing hard filtering count toward the hard-filter score
                        // and its group and rule tallies checked below.
                        if (compiledRule.Rule.AllowHardFilter)
                        {
                            hardFilterScores[target.SelectionListId] =
                                hardFilterScores.GetValueOrDefault(target.SelectionListId) + target.Weight;

                            if (!hardFilterGroups.TryGetValue(target.SelectionListId, out var groups))
                            {
                                hardFilterGroups[target.SelectionListId] = groups =
                                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            }
                            // The sets deduplicate, so a rule hitting the same list through
                            // several targets counts once, as does its group.
                            groups.Add(compiledRule.Rule.Group);

                            if (!hardFilterRules.TryGetValue(target.SelectionListId, out var ruleIds))
                            {
                                hardFilterRules[target.SelectionListId] = ruleIds =
                                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            }
                            ruleIds.Add(compiledRule.Rule.RuleId);
                        }
                    }
                    else
                    {
                        processScores[target.ProcessKey] =
                            processScores.GetValueOrDefault(target.ProcessKey) + target.Weight;
                    }
                }
            }

            var allowedSelectionListIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hardFilterApplied = false;
            var scoring = _catalog.Scoring;
            // A threshold of zero or less switches the hard filter off entirely.
            if (scoring.HardFilterThreshold > 0 && hardFilterScores.Count > 0)
            {
                // Equal scores are ordered by ordinal key so the chosen top list is deterministic.
                var ranked = hardFilterScores
                    .OrderByDescending(item => item.Value)
                    .ThenBy(item => item.Key, StringComparer.Ordinal)
                    .ToList();
                var top = ranked[0];
                var runnerUpScore = ranked.Count > 1 ? ranked[1].Value : 0;
                // Margin is the top score's relative lead: top 6 and runner-up 4 give (6 - 4) / 6,
                // about 0.33, and a sole candidate gets 1.
                var margin = top.Value <= 0 ? 0 : (top.Value - runnerUpScore) / top.Value;
                var distinctGroups = hardFilterGroups.GetValueOrDefault(top.Key)?.Count ?? 0;
                var distinctRules = hardFilterRules.GetValueOrDefault(top.Key)?.Count ?? 0;
                // All four conditions must hold for the top list; if any fails, no list is allowed
                // and HardFilterApplied stays false.
                if (top.Value >= scoring.HardFilterThreshold
                    && margin >= scoring.HardFilterMinimumMargin
                    && distinctGroups >= scoring.HardFilterMinimumDistinctGroups
                    && distinctRules >= scoring.HardFilterMinimumRules)
                {
                    allowedSelectionListIds.Add(top.Key);
                    hardFilterApplied = true;
                }
            }

            return new SelectionListPreselectionResult
            {
                HardFilterApplied = hardFilterApplied,
                AllowedSelectionListIds = allowedSelectionListIds,
                SelectionListScores = selectionListScores,
                ProcessScores = processScores,
                MatchedRules = matchedRules,
                Contributions = contributions
            };
        }

        /// <summary>
        /// Searches one text at a time for enough distinct signals of the rule, optionally within a
        /// character span, and returns the first text that qualifies with its channel label, or
        /// nulls when none does.
        /// </summary>
        private static (List<string> SignalIds, string Channel) FindLocalMatch(
            CompiledRule rule,
            IReadOnlyDictionary<string, string> channels,
            IReadOnlyDictionary<int, string> pages,
            int required)
        {
            var candidates = new List<(string Channel, string Text)>();
            // Given pages, each is searched alone in page order; pages up to 3 are labelled page
            // plus their number so channel-restricted signals still apply, and later pages are all
            // labelled remaining.
            if (pages != null && pages.Count > 0)
            {
                candidates.AddRange(pages
                    .OrderBy(item => item.Key)
                    .Select(item => (item.Key <= 3 ? "page" + item.Key : "remaining", item.Value)));
            }
            else
            {
                candidates.AddRange(channels
                    .Where(item => item.Key == "page1" || item.Key == "page2" || item.Key == "page3")
                    .OrderBy(item => item.Key, StringComparer.Ordinal)
                    .Select(item => (item.Key, item.Value)));
            }

            // Unless the rule demands the same page, the filename, path and metadata channels are
            // tried too, after the page texts.
            if (!rule.Rule.RequireSamePage)
            {
                candidates.AddRange(channels
                    .Where(item => item.Key == "filename" || item.Key == "path" || item.Key == "metadata")
                    .OrderBy(item => item.Key, StringComparer.Ordinal)
                    .Select(item => (item.Key, item.Value)));
            }

            foreach (var (channel, text) in candidates)
            {
                var occurrences = new List<Occurrence>();
                foreach (var signal in rule.Signals)
                {
                    // A signal is searched only in texts whose label it allows, with an empty
                    // channel set allowing all.
                    if (signal.Channels.Count <= 0 || signal.Channels.Contains(channel))
                    {
                        occurrences.AddRange(FindOccurrences(signal, text));
                    }
                }

                // With no span limit, the required number of distinct signals only has to occur
                // somewhere in this one text.
                if (rule.Rule.MaximumSignalSpan == 0)
                {
                    var signalIds = occurrences
                        .Select(item => item.Id)
                        .Distinct(StringComparer.Ordinal)
                        .ToList();
                    if (signalIds.Count < required) continue;
                    return (signalIds, channel);
                }

                // Sweeps occurrences by end, keeping each signal's largest start seen so far;
                // signals whose start lies within MaximumSignalSpan characters before the current
                // end count as together. With span 50, A at 10 to 20 then B at 40 to 55 gives
                // cutoff 5, so both count; span 30 gives cutoff 25 and only B.
                var lastStarts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var occurrence in occurrences.OrderBy(item => item.End))
                {
                    lastStarts[occurrence.Id] = Math.Max(
                        lastStarts.GetValueOrDefault(occurrence.Id, -1),
                        occurrence.Start);
                    var inSpan = lastStarts
                        .Where(item => item.Value >= occurrence.End - rule.Rule.MaximumSignalSpan)
                        .Select(item => item.Key)
                        .ToList();
                    if (inSpan.Count >= required)
                    {
                        // These ids come back unordered; Evaluate sorts them.
                        return (inSpan, channel);
                    }
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Yields each position where a signal occurs as start and exclusive end offsets, lazily,
        /// so a regex timeout surfaces while the caller enumerates.
        /// </summary>
        private static IEnumerable<Occurrence> FindOccurrences(
            CompiledSignal signal,
            string source)
        {
            if (signal.MatchMode != "tokenset")
            {
                foreach (Match match in signal.OccurrenceRegex.Matches(source))
                {
                    // Zero-length regex matches are skipped, as they give no span to measure.
                    if (match.Length > 0)
                    {
                        yield return new Occurrence(signal.Signal.SignalId, match.Index, match.Index + match.Length);
                    }
                }
            }
            else
            {
                // Tokens are whitespace-delimited runs compared ordinally; once all required
                // tokens have been seen, each further required token yields an occurrence from the
                // earliest of their latest starts to this token's end. In "a x b a" with tokens a
                // and b, b yields 0 to 5 and the second a yields 4 to 7.
                var required = signal.Tokens.ToHashSet(StringComparer.Ordinal);
                var latest = new Dictionary<string, (int Start, int End)>(StringComparer.Ordinal);
                foreach (Match token in Regex.Matches(source, @"\S+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)))
                {
                    if (!required.Contains(token.Value)) continue;
                    latest[token.Value] = (token.Index, token.Index + token.Length);
                    if (latest.Count == required.Count)
                    {
                        yield return new Occurrence(
                            signal.Signal.SignalId,
                            latest.Values.Min(item => item.Start),
                            token.Index + token.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes the value once; the mode string loses hyphens and is lowercased, defaulting
        /// to exactphrase when absent.
        /// </summary>
        private static CompiledSignal Compile(
            SelectionListPreselectionSignal signal,
            Func<string, string> normalize)
        {
            var normalizedValue = normalize(signal.Value);
            var options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            return new CompiledSignal
            {
                Signal = signal,
                NormalizedValue = normalizedValue,
                Tokens = normalizedValue.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                MatchMode = (signal.MatchMode ?? "exactPhrase").Replace("-", string.Empty).ToLowerInvariant(),
                Channels = (signal.Channels ?? new List<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase),
                Regex = string.Equals(signal.MatchMode, "regex", StringComparison.OrdinalIgnoreCase)
                    ? new Regex(
                        signal.Value,
                        options,
                        TimeSpan.FromMilliseconds(250))
                    : null,
                OccurrenceRegex = new Regex(
                    string.Equals(signal.MatchMode, "regex", StringComparison.OrdinalIgnoreCase)
                        ? signal.Value
                        : @"(?<!\S)" + Regex.Escape(normalizedValue) + @"(?!\S)",
                    options,
                    TimeSpan.FromMilliseconds(250))
            };
        }

        /// <summary>
        /// Whole-text presence test used by Evaluate's first pass; positions come from
        /// FindOccurrences instead.
        /// </summary>
        private static bool IsMatch(
            CompiledSignal signal,
            string source)
        {
            if (signal.Regex != null) return signal.Regex.IsMatch(source);
            // Tokenset ignores order and case: every signal token must appear among the source's
            // space-separated words, and a signal with no tokens never matches.
            if (signal.MatchMode == "tokenset")
            {
                var tokens = source.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                return signal.Tokens.Length > 0 && signal.Tokens.All(tokens.Contains);
            }
            // Padding both sides with spaces makes the phrase match only on whole space-separated
            // words. This relies on normalize having reduced the text to single spaces. A phrase
            // that normalizes to nothing never matches.
            return signal.NormalizedValue.Length > 0 && $" {source} ".Contains($" {signal.NormalizedValue} ", StringComparison.Ordinal);
        }

        /// <summary>
        /// One signal hit inside one text, with End exclusive.
        /// </summary>
        private sealed record Occurrence(string Id, int Start, int End);

        /// <summary>
        /// Pairs a catalog rule with its compiled signals, kept in the rule's signal order.
        /// </summary>
        private sealed class CompiledRule
        {
            public SelectionListPreselectionRule Rule { get; init; }

            public CompiledSignal[] Signals { get; init; }
        }

        private sealed class CompiledSignal
        {
            public SelectionListPreselectionSignal Signal { get; init; }

            public string NormalizedValue { get; init; }

            /// <summary>
            /// The normalized value split on spaces, used by tokenset matching.
            /// </summary>
            public string[] Tokens { get; init; }

            public string MatchMode { get; init; }

            /// <summary>
            /// Empty means the signal may match in any channel.
            /// </summary>
            public HashSet<string> Channels { get; init; }

            public Regex Regex { get; init; }

            public Regex OccurrenceRegex { get; init; }
        }
    }
}
