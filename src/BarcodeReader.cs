using System.Collections.Generic;

using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction
{
    /// <summary>
    /// Searches barcode recognition results: each barcode is a line, matched against the patterns
    /// inside the region, with exclude patterns applied and no anchors.
    /// </summary>
    public class BarcodeReader : OcrReader
    {
        public List<IAlternative> SearchRegex(OcrResult ocrResult, List<IExtractionPattern> patterns, Region region, List<IExtractionPattern> excludePatterns, bool ignoreEmptyAlternatives, int mediaIndex, bool stopOnFirst)
        {
            return SearchRegex(ocrResult, patterns, region, null, null, excludePatterns, ignoreEmptyAlternatives, mediaIndex, false, stopOnFirst);
        }
    }
}
