using System.Collections.Generic;
using CEScriptObjects;

// The candidate types of the locator BeperktModel: this intake files personnel and permit
// documents only, so only those processes may be suggested.
public class CandidateTypes : LocatorScriptBase
{
    public override List<SCAlternative> Execute(List<string> targetText, List<SCDocument> docs, bool ignorePageRestrictions, string fileCriteria)
    {
        return new List<SCAlternative> { new SCAlternative("GEM-1.1", 100, 0), new SCAlternative("GEM-3.1", 100, 0) };
    }
}
