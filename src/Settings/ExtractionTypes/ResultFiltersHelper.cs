namespace CEActExtraction.Settings.ExtractionTypes
{
    public static class ResultFiltersHelper
    {
        /// <summary>File criteria that matches every file name.</summary>
        public const string FileCriteria = ".*";
    }
}
