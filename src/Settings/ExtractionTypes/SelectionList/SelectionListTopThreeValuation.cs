/*
 * Init-only result of a top-three valuation: its status, its rule, and the rule ids, which default
 * to an empty array.
 */
using System.Collections.Generic;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList
{
    public sealed class SelectionListTopThreeValuation
    {
        public SelectionListTopThreeValuationStatus Status { get; init; }

        public SelectionListValuationRule Rule { get; init; }

        public IReadOnlyList<string> RuleIds { get; init; } = System.Array.Empty<string>();
    }
}
