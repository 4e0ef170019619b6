/*
 * Test helper built on the Open XML SDK. Write creates a workbook with one sheet per name-and-rows
 * pair for the program's input, and Read returns the cell texts of one named sheet, row by row.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace AR_TaskHandler.Tests
{
    /// <summary>Writes workbooks for the tests' input and reads back the program's output.</summary>
    public static class Xlsx
    {
        public static void Write(string path, params (string Name, object[][] Rows)[] sheets)
        {
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbook = doc.AddWorkbookPart();
                workbook.Workbook = new Workbook(new Sheets());
                uint id = 1;
                foreach (var sheet in sheets)
                {
                    var part = workbook.AddNewPart<WorksheetPart>();
                    // Strings become inline-string cells. Any other value is stored as its
                    // invariant-culture text without a data type, so 1.5 stays "1.5" under any
                    // locale. The cells carry no references, so values fill consecutive columns.
                    part.Worksheet = new Worksheet(new SheetData(sheet.Rows.Select(r => new Row(r.Select(v => v is string text
                        ? new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) }
                        : new Cell { CellValue = new CellValue(System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)) })))));
                    // Sheet ids start at 1 and follow argument order. Id links each sheet to its
                    // part.
                    workbook.Workbook.Sheets.Append(new Sheet { Id = workbook.GetIdOfPart(part), SheetId = id++, Name = sheet.Name });
                }
            }
        }

        public static List<string[]> Read(string path, string sheetName)
        {
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                // Single throws unless exactly one sheet has that name.
                var sheet = doc.WorkbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == sheetName);
                var part = (WorksheetPart)doc.WorkbookPart.GetPartById(sheet.Id);
                // Uses CellValue when present, which for shared-string cells is an index, and
                // otherwise the inner text, which covers inline strings. Cells missing from the
                // XML leave no gap.
                return part.Worksheet.Descendants<Row>().Select(r => r.Elements<Cell>().Select(c => c.CellValue?.Text ?? c.InnerText).ToArray()).ToList();
            }
        }
    }
}
