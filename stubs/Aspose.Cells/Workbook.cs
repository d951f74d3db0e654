// Replacement for Aspose.Cells, which cannot be had here: only the members CEActExtraction calls.
// Reading workbooks is not joined yet (see README, "Not joined yet").
namespace Aspose.Cells
{
    public enum CellValueType { IsString }

    public enum CellValueFormatStrategy { CellStyle }

    public class Workbook
    {
        public Workbook(string f) => throw new NotImplementedException("Reading workbooks is not joined yet");

        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();
    }

    public class Worksheet
    {
        public Cells Cells { get; } = new Cells();
        public int Index { get; set; }
    }

    public class Cells : List<Cell> { }

    public class Cell
    {
        public int Row { get; set; }
        public CellValueType Type { get; set; }
        public string GetStringValue(CellValueFormatStrategy s) => throw new NotImplementedException();
    }
}
