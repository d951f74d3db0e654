/*
 * Three model sizes as int values, from Small (0) to Large (2).
 */
namespace CEActExtraction.Settings.ExtractionTypes
{
    public enum ModelSize : int
    {
        Small = 0,
        Medium = 1,
        Large = 2
    }
}
