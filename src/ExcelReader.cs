/*
 * Reads a spreadsheet with Aspose.Cells and turns each worksheet's non-blank string cells into one
 * plain-text page, with cells joined by "  §  ". It runs the inherited ProcessRegex over that
 * text, and each hit becomes an Alternative tied to the file and the worksheet index. Every
 * worksheet adds an electronic OcrPage to the returned OcrResult. With stopOnFirst, the first
 * sheet that yields hits ends the search.
 */
using Aspose.Cells;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScripting;
using System.Collections.Generic;
using System.Linq;

namespace CEActExtraction
{
    public class ExcelReader : BaseTextReader
    {
        public ExcelReader() { }

        /// <summary>
        /// Returns (null, null) for an empty file name, and null alternatives when nothing matched,
        /// so callers must check both.
        /// </summary>
        public override (List<IAlternative>, OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns, Region region, bool ignoreEmptyAlternatives, bool stopOnFirst)
        {
            var alternatives = new List<IAlternative>();
            OcrResult result = new OcrResult();
            if (string.IsNullOrEmpty(fileName))
            {
                return (null, null);
            }

            using Workbook workbook = new Workbook(fileName);

            var pageIndex = 0;
            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                Cells cells = worksheet.Cells;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                foreach (Cell cell in cells)
                {
                    // A positive XlsMaxRowCount caps the rows read, and zero or less means no
                    // limit; with a cap of 100, the scan of the sheet stops at the first cell with
                    // row index 100 or more.
                    if (region.XlsMaxRowCount > 0 && cell.Row >= region.XlsMaxRowCount)
                    {
                        break;
                    }

                    // Only string-typed cells count, so numeric and date cells are skipped; text
                    // is taken as formatted by the cell style.
                    if (cell.Type == CellValueType.IsString && !string.IsNullOrWhiteSpace(cell.GetStringValue(CellValueFormatStrategy.CellStyle)))
                    {
                        sb.Append(cell.GetStringValue(CellValueFormatStrategy.CellStyle) + "  §  ");
                    }
                }
                var ocrPage = new OcrPage(OcrPage.OcrPageTypes.Electronic)
                {
                    PageIndex = pageIndex,
                    PlainText = sb.ToString()
                };

                result.Pages.Add(ocrPage);

                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    var processResult = ProcessRegex(patterns, sb.ToString(), ignoreEmptyAlternatives, null, null, stopOnFirst);
                    if (processResult != null && processResult.Count > 0)
                    {
                        // Confidence is 100 plus the pattern's BaseWeight, so a weight of 5 gives
                        // 105.
                        processResult.ForEach(f => alternatives.Add(new Alternative() { FileNameFull = fileName, PageIndex = worksheet.Index, Value = f.Text, Confidence = 100 + f.BaseWeight }));
                        if (stopOnFirst)
                        {
                            // This early return gives null in place of the OcrResult.
                            return (alternatives, null);
                        }
                    }
                }

                // Sheets with no text still add a page, so the counter advances for every sheet.
                pageIndex++;
            }

            if (!alternatives.Any())
            {
                alternatives = null;
            }

            return new(alternatives, result);
        }
    }
}
