/*
 * Status enums for the selection list: the overall decision, the subprocess and valuation
 * outcomes, and the agreement state of a top-three valuation.
 */
namespace CEActExtraction.Settings.ExtractionTypes.SelectionList
{
    public enum SelectionListDecisionStatus : int
    {
        AutoMatch,
        Review,
        Unmatched
    }

    public enum SelectionListSubprocessStatus : int
    {
        Disabled,
        NotConfigured,
        InsufficientEvidence,
        Ambiguous,
        Resolved,
        NoPositiveSubprocessApplicability
    }

    public enum SelectionListValuationStatus : int
    {
        Resolved,
        Ambiguous,
        InsufficientEvidence,
        NotConfigured
    }

    public enum SelectionListTopThreeValuationStatus : int
    {
        /// <summary>
        /// InsufficientCandidates is 0, so it is the default value of an unset status.
        /// </summary>
        InsufficientCandidates = 0,
        Unmatched = 1,
        NotConfigured = 2,
        InsufficientEvidence = 3,
        Ambiguous = 4,
        Agreed = 5
    }
}
