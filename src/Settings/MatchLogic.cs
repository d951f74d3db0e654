/*
 * Comparator kinds Contains, Equals, StartsWith, EndsWith and the logic operators MATCH, AND, OR,
 * NOT.
 */
namespace CEActExtraction.Settings
{
    public enum MatchComparators : int
    {
        Contains, Equals, StartsWith, EndsWith
    }

    public enum MatchLogic : int
    {
        MATCH, AND, OR, NOT
    }
}
