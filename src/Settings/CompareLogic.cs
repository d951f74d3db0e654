/*
 * Comparison operators stored as int values 0 to 6, each carrying its operator symbol in a
 * Description attribute; None, value 0, means no comparison.
 */
using System.ComponentModel;

namespace CEActExtraction.Settings
{
    public enum CompareLogic : int
    {
        [Description("None")]
        None = 0,
        [Description(">")]
        Larger = 1,
        [Description(">=")]
        LargerOrEquals = 2,
        [Description("<")]
        Smaller = 3,
        [Description("<=")]
        SmallerOrEquals = 4,
        [Description("=")]
        Equals = 5,
        [Description("<>")]
        Different = 6
    }
}
