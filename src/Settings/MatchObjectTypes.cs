/*
 * Match object kinds REGEX, FIXED and DICTIONARY, stored as int values 0 to 2.
 */
namespace CEActExtraction.Settings
{
    public enum MatchObjectTypes : int
    {
        REGEX, FIXED, DICTIONARY
    }
}
