/*
 * Init-only record of one ranked candidate process: key, title, score, the valuation rule and
 * status, and the subprocess status.
 */
using System.Collections.Generic;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList
{
    public sealed class SelectionListCandidateValuation
    {
        public int Rank { get; init; }

        public string ProcessKey { get; init; }

        public string ProcessTitle { get; init; }

        public double Score { get; init; }

        /// <summary>
        /// Defaults to an empty array rather than null when not initialized.
        /// </summary>
        public IReadOnlyList<string> ValuationRuleIds { get; init; } = System.Array.Empty<string>();

        public SelectionListValuationRule ValuationRule { get; init; }

        public SelectionListValuationStatus ValuationStatus { get; init; }

        public SelectionListSubprocessStatus SubprocessStatus { get; init; }
    }
}
