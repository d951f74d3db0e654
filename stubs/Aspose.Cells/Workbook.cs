// Replacement for Aspose.Cells, which cannot be had here: only the members CEActExtraction calls,
// reading .xlsx and .xls workbooks with NPOI.
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
    public enum CellValueType { IsNull, IsNumeric, IsString, IsBool, IsError }

    public enum CellValueFormatStrategy { CellStyle }

    /// <summary>A workbook, read whole when opened; the file is closed again at once.</summary>
    public class Workbook : IDisposable
    {
        private readonly IWorkbook workbook;

        public Workbook(string f)
        {
            using (var stream = File.OpenRead(f))
                workbook = WorkbookFactory.Create(stream);
            var formatter = new DataFormatter { UseCachedValuesForFormulaCells = true };
            var evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
            for (int i = 0; i < workbook.NumberOfSheets; i++)
                Worksheets.Add(new Worksheet(workbook.GetSheetAt(i), i, formatter, evaluator));
        }

        /// <summary>The sheets in workbook order.</summary>
        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

        public void Dispose() => workbook.Close();
    }

    public class Worksheet
    {
        internal Worksheet(ISheet sheet, int index, DataFormatter formatter, IFormulaEvaluator evaluator)
        {
            Index = index;
            Cells = new Cells(sheet, formatter, evaluator);
        }

        public Cells Cells { get; }

        /// <summary>Position of the sheet in the workbook, from 0.</summary>
        public int Index { get; }
    }

    /// <summary>The cells of a sheet that hold something, row by row, each row from left to right.</summary>
    public class Cells : IEnumerable<Cell>
    {
        private readonly ISheet sheet;
        private readonly DataFormatter formatter;
        private readonly IFormulaEvaluator evaluator;

        internal Cells(ISheet sheet, DataFormatter formatter, IFormulaEvaluator evaluator)
        {
            this.sheet = sheet;
            this.formatter = formatter;
            this.evaluator = evaluator;
        }

        public IEnumerator<Cell> GetEnumerator()
        {
            foreach (IRow row in sheet)
                foreach (var cell in row.Cells)
                    yield return new Cell(cell, formatter, evaluator);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Cell
    {
        private readonly ICell cell;
        private readonly DataFormatter formatter;
        private readonly IFormulaEvaluator evaluator;

        internal Cell(ICell cell, DataFormatter formatter, IFormulaEvaluator evaluator)
        {
            this.cell = cell;
            this.formatter = formatter;
            this.evaluator = evaluator;
        }

        /// <summary>Row of the cell, from 0.</summary>
        public int Row => cell.RowIndex;

        /// <summary>The kind of value; a formula cell has the kind of its last computed result.</summary>
        public CellValueType Type => (cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType) switch
        {
            CellType.Numeric => CellValueType.IsNumeric,
            CellType.String => CellValueType.IsString,
            CellType.Boolean => CellValueType.IsBool,
            CellType.Error => CellValueType.IsError,
            _ => CellValueType.IsNull
        };

        /// <summary>The value as the cell shows it with its number format; formulas give their last computed result.</summary>
        public string GetStringValue(CellValueFormatStrategy s) => formatter.FormatCellValue(cell, evaluator);
    }
}
