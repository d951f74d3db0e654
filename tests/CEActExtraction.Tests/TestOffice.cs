using DocumentFormat.OpenXml.Packaging;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace CEActExtraction.Tests
{
    /// <summary>Writes Office files to the temp folder with the packages the readers use.</summary>
    public static class TestOffice
    {
        private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid() + extension);

        /// <summary>A .docx with one paragraph per string, then a table with one row per array.</summary>
        public static string Docx(string[] paragraphs, params string[][] tableRows)
        {
            var path = TempFile(".docx");
            using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
            var body = new W.Body(paragraphs.Select(p => new W.Paragraph(new W.Run(new W.Text(p)))));
            if (tableRows.Any())
                body.Append(new W.Table(tableRows.Select(r => new W.TableRow(r.Select(c => new W.TableCell(new W.Paragraph(new W.Run(new W.Text(c)))))))));
            doc.AddMainDocumentPart().Document = new W.Document(body);
            return path;
        }

        /// <summary>A workbook (.xlsx or .xls) with one sheet per array of rows; a cell is a string or a number.</summary>
        public static string Workbook(string extension, params object[][][] sheets)
        {
            var path = TempFile(extension);
            IWorkbook workbook = extension == ".xls" ? new HSSFWorkbook() : new XSSFWorkbook();
            foreach (var rows in sheets)
            {
                var sheet = workbook.CreateSheet();
                for (int r = 0; r < rows.Length; r++)
                {
                    var row = sheet.CreateRow(r);
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        if (rows[r][c] is string s)
                            row.CreateCell(c).SetCellValue(s);
                        else if (rows[r][c] != null)
                            row.CreateCell(c).SetCellValue(Convert.ToDouble(rows[r][c]));
                    }
                }
            }
            using (var stream = File.Create(path))
                workbook.Write(stream);
            return path;
        }

        /// <summary>A .pptx with one slide per array, each holding one text box with one paragraph per string; '|' starts a new run.</summary>
        public static string Pptx(params string[][] slides)
        {
            var path = TempFile(".pptx");
            using var doc = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
            var part = doc.AddPresentationPart();
            var ids = new P.SlideIdList();
            uint id = 256;
            foreach (var paragraphs in slides)
            {
                var slide = part.AddNewPart<SlidePart>();
                slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(
                    new P.TextBody(paragraphs.Select(t => new A.Paragraph(t.Split('|').Select(r => new A.Run(new A.Text(r))))).Prepend<DocumentFormat.OpenXml.OpenXmlElement>(new A.BodyProperties()))))));
                ids.Append(new P.SlideId { Id = id++, RelationshipId = part.GetIdOfPart(slide) });
            }
            part.Presentation = new P.Presentation(ids);
            return path;
        }
    }
}
