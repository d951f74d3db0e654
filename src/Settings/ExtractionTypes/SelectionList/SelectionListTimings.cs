/*
 * A mutable, serializable record of elapsed milliseconds for each matching phase, plus a cache-hit
 * flag.
 */
namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

[Serializable]
public sealed class SelectionListTimings
{
    public double CandidateScriptMilliseconds { get; set; }
    public double TextExtractionMilliseconds { get; set; }
    public double FeatureExtractionMilliseconds { get; set; }
    public double MatchingMilliseconds { get; set; }
    public bool CacheHit { get; set; }
}
