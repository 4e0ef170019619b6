/*
 * Writes tabular data into .xlsx workbooks with the Open XML SDK. It can create a workbook with
 * one styled empty sheet, fill or append to a sheet from a DataTable or a SqlDataReader, and edit
 * or restyle single cells. Each writer finds its worksheet through GetWorksheetPartByName or
 * GetWorksheetPartByNameOrFirst. The methods that load the worksheet into memory build cell
 * references from a table of column letters and save the worksheet back. The streaming variant
 * copies the sheet into a replacement part and swaps it in. The style indexes 0 and 1 set on cells
 * refer to the cell formats that CreateStylesheet builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;


namespace AR_TaskHandler
{
    /// <summary>
    /// Static helpers only. Each public method opens the file itself, makes its change and closes
    /// it, so no document or state is kept between calls.
    /// </summary>
    class ExportToXlsx
    {
        /// <summary>
        /// Creates filename as a workbook with a single empty sheet named sheetname, with SheetId
        /// id, plus the stylesheet from CreateStylesheet, and then prints the file name. A
        /// stylesheet must exist before AddDataToExistingSheet or UpdateTableWithNewCellFormat
        /// touch the file, because they read WorkbookStylesPart without checking it.
        /// </summary>
        public static void CreateXlsxFile(string filename, string sheetname, DocumentFormat.OpenXml.UInt32Value id)
        {
            bool sheetexist = true;
            SpreadsheetDocument myDoc = null;
            WorkbookPart wbp = null;
            Workbook wb = null;
            Sheets sheets = null;
            myDoc = SpreadsheetDocument.Create(filename, SpreadsheetDocumentType.Workbook);
            wbp = myDoc.AddWorkbookPart();
            wbp.Workbook = new Workbook();
            wb = wbp.Workbook;
            sheets = wb.AppendChild(new Sheets());
            // In a freshly created workbook the Sheets list is empty, so this lookup returns null
            // and the branch below always adds a new worksheet part.
            WorksheetPart currentWorksheetPart = GetWorksheetPartByName(myDoc, sheetname);
            if (currentWorksheetPart == null)
            {
                currentWorksheetPart = wbp.AddNewPart<WorksheetPart>();
                sheetexist = false;
            }
            // The relationship id comes from the part just added, and the Sheet entry below links
            // the workbook's sheet list to that part through it.
            string relationshipId = wbp.GetIdOfPart(currentWorksheetPart);
            currentWorksheetPart.Worksheet = new Worksheet(new SheetData());
            if (!sheetexist)
            {
                sheets.Append(new OpenXmlElement[] { new Sheet() { Id = relationshipId, SheetId = id, Name = sheetname } });
            }
            // The StyleIndex values set on cells elsewhere point into this stylesheet's
            // CellFormats list.
            WorkbookStylesPart wPart = wbp.AddNewPart<WorkbookStylesPart>();
            wPart.Stylesheet = CreateStylesheet();
            wPart.Stylesheet.Save();
            wb.Save();
            myDoc.Close();
            Console.WriteLine(filename);
        }
        /// <summary>
        /// Writes dt to sheetname, either in a new workbook (create true, which also adds the
        /// stylesheet) or in the existing file. The target sheet gets a fresh empty SheetData
        /// whether or not it already existed. Row 1 then holds the column names in style 1, and the
        /// DataRows follow in rows 2, 3 and so on.
        /// </summary>
        public static void SaveXlsxFile(DataTable dt,
        string filename, string sheetname, bool create, DocumentFormat.OpenXml.UInt32Value id)
        {
            Cell theCell;
            Row contentRow;
            bool sheetexist = true;
            SpreadsheetDocument doc = null;
            WorkbookPart wbp = null;
            Workbook wb = null;
            Sheets sheets = null;

            if (create)
            {
                doc = SpreadsheetDocument.Create(filename, SpreadsheetDocumentType.Workbook);
                wbp = doc.AddWorkbookPart();
                wbp.Workbook = new Workbook();
                wb = wbp.Workbook;
                sheets = wb.AppendChild(new Sheets());
            }
            else
            {
                doc = SpreadsheetDocument.Open(filename, true);
                wbp = doc.WorkbookPart;
                wb = wbp.Workbook;
                // Opening an existing file assumes it already has a Sheets element and, for the
                // style indexes used below, a stylesheet, because none is added on this path.
                sheets = wb.GetFirstChild<Sheets>();
            }
            WorksheetPart currentWorksheetPart = GetWorksheetPartByName(doc, sheetname);
            if (currentWorksheetPart == null)
            {
                currentWorksheetPart = wbp.AddNewPart<WorksheetPart>();
                sheetexist = false;
            }
            string relationshipId = wbp.GetIdOfPart(currentWorksheetPart);
            // Replaces the worksheet root for existing and new parts alike, which drops every row
            // the sheet had before.
            currentWorksheetPart.Worksheet = new Worksheet(new SheetData());
            Worksheet ws = currentWorksheetPart.Worksheet;
            if (!sheetexist)
            {
                sheets.Append(new OpenXmlElement[] { new Sheet() { Id = relationshipId, SheetId = id, Name = sheetname } });
            }
            // Only a newly created workbook gets the stylesheet, because an opened file is
            // expected to carry its own.
            if (create)
            {
                WorkbookStylesPart wPart = wbp.AddNewPart<WorkbookStylesPart>();
                wPart.Stylesheet = CreateStylesheet();
                wPart.Stylesheet.Save();
            }
            //Get all the columns.
            String[] columns =
        {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J",
         "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T",
         "U", "V", "W", "X", "Y", "Z"};

            // columns2 maps a zero-based column number to its letters. Entries 0–25 are A–Z and
            // entries 26–701 are AA–ZZ in order, so 27 is AB and 52 is BA. Only these 702 entries
            // are filled, and the rest of the array stays null.
            String[] columns2 = new String[10000];

            int i = 0;
            foreach (string c in columns)
            {
                columns2[i] = c.ToString();
                i++;
            }
            //A= 0; B=1 .... Z=25
            foreach (string c in columns)
            {
                foreach (string c2 in columns)
                {
                    columns2[i] = c.ToString() + c2.ToString();
                    i++;
                }
            }
            try
            {

                // Spreadsheet rows are 1-based. The header uses index 1, and each DataRow
                // increments the index before it is used.
                UInt32 index = 1;
                i = 0;
                // The Row is appended to SheetData first. The cells appended to contentRow
                // afterwards therefore land inside the sheet's row.
                contentRow = new Row() { RowIndex = index };
                ws.GetFirstChild<SheetData>().Append(new OpenXmlElement[] { contentRow });

                foreach (System.Data.DataColumn dc in dt.Columns)
                {
                    i++;
                    // i is advanced before use, so the first column gets columns2[0] + 1, that is
                    // A1.
                    theCell = new Cell() { CellReference = columns2[i - 1] + index };
                    contentRow.Append(new OpenXmlElement[] { theCell });
                    theCell.CellValue
                    = new
                    CellValue(dc.ColumnName.ToString());
                    theCell.DataType = CellValues.String;
                    // Style 1 is the bold Calibri font on the solid fill defined in
                    // CreateStylesheet.
                    theCell.StyleIndex = 1;

                }

                foreach (DataRow dr in dt.Rows)
                {
                    index++;
                    contentRow = new Row() { RowIndex = index };
                    ws.GetFirstChild<SheetData>().Append(new
                    OpenXmlElement[] { contentRow });
                    for (i = 0; i < dt.Columns.Count; i++)
                    {
                        // Every value goes through ToString and is stored as a string cell, so
                        // numbers and dates become text and DBNull becomes an empty string.
                        string values = dr[i].ToString();
                        theCell = new Cell() { CellReference = columns2[i] + index };
                        contentRow.Append(new OpenXmlElement[] { theCell });
                        theCell.CellValue = new CellValue(values);
                        theCell.StyleIndex = 0;

                        // A row whose first column reads exactly Total gets the header style on
                        // every one of its cells. The comparison is case-sensitive.
                        if (dr[0].ToString() == "Total")
                        {
                            theCell.StyleIndex = 1;
                        }
                        theCell.DataType = CellValues.String;
                    }
                }
                ws.Save();
                doc.Close();
            }
            catch (Exception e)
            {
                // The worksheet is saved and the document closed before rethrowing, so the rows
                // written so far stay in the file. Only the message of the original exception is
                // carried into the ArgumentException.
                ws.Save();
                doc.Close();
                throw (new ArgumentException(string.Format("Exception 1: {0}", e.Message)));
            }
        }
        /// <summary>
        /// Builds the default stylesheet: two Calibri 11 fonts (regular and bold), three fills, one
        /// empty border, a custom m/d/yyyy number format, and three cell formats. The position of
        /// each cell format is the StyleIndex that cells use.
        /// </summary>
        private static Stylesheet CreateStylesheet()
        {
            Stylesheet ss = new Stylesheet();

            ss.Fonts = new Fonts();
            ss.Fonts.AppendChild(new Font() { FontName = new FontName() { Val = StringValue.FromString("Calibri") }, FontSize = new FontSize() { Val = 11 } });
            //Font 1 - Bold
            ss.Fonts.AppendChild(new Font() { Bold = new Bold() { Val = true }, FontName = new FontName() { Val = StringValue.FromString("Calibri") }, FontSize = new FontSize() { Val = 11 } });
            // Each Count is taken from the children appended so far, so the attribute matches the
            // list.
            ss.Fonts.Count = UInt32Value.FromUInt32((uint)ss.Fonts.ChildElements.Count);

            ss.Fills = new Fills();
            var f3 = new PatternFill() { PatternType = PatternValues.Solid };
            f3.ForegroundColor = new ForegroundColor() { Rgb = HexBinaryValue.FromString("00CCCCC2") };  // 01 fill the cell with azul color (CCCCC2)
            f3.BackgroundColor = new BackgroundColor() { Rgb = HexBinaryValue.FromString("00CCCCC2") };  // 01 fill the cell with azul color (CCCCC2)
            // Fills 0 and 1 hold the none and gray125 patterns that spreadsheet applications
            // reserve for those slots. This puts the solid fill at index 2, which cell format 1
            // refers to.
            ss.Fills.AppendChild(new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.None } }); // #0
            ss.Fills.AppendChild(new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.Gray125 } });
            ss.Fills.AppendChild(new Fill() { PatternFill = f3 });

            ss.Fills.Count = UInt32Value.FromUInt32((uint)ss.Fills.ChildElements.Count);


            ss.Borders = new Borders();
            // Count is set before the single border is appended, and the value 1 matches that one
            // entry.
            ss.Borders.Count = 1;  // count of border had to change to 1
            ss.Borders.AppendChild(new Border() { LeftBorder = new LeftBorder(), RightBorder = new RightBorder(), TopBorder = new TopBorder(), BottomBorder = new BottomBorder(), DiagonalBorder = new DiagonalBorder() });

            ss.NumberingFormats = new NumberingFormats();
            // Custom number formats take ids from 164 upward. Cell format 2 below refers to this
            // format by that id.
            ss.NumberingFormats.AppendChild(new NumberingFormat() { NumberFormatId = 164, FormatCode = StringValue.FromString("m/d/yyyy") });
            ss.NumberingFormats.Count = UInt32Value.FromUInt32((uint)ss.NumberingFormats.ChildElements.Count);

            ss.CellStyleFormats = new CellStyleFormats();
            ss.CellStyleFormats.Count = 1;
            ss.CellStyleFormats.AppendChild(new CellFormat());

            ss.CellFormats = new CellFormats();
            // Index 0 is plain text in the regular font, index 1 is bold on fill 2, and index 2
            // applies number format 164 for dates.
            ss.CellFormats.AppendChild(new CellFormat() { FormatId = 0, FontId = 0, BorderId = 0, FillId = 0 });//  0 default
            ss.CellFormats.AppendChild(new CellFormat() { FormatId = 0, FontId = 1, BorderId = 0, FillId = 2, ApplyFill = true, ApplyFont = true });//  1 fill the cell with azul color (CCCCC2)
            ss.CellFormats.AppendChild(new CellFormat() { FormatId = 0, FontId = 0, BorderId = 0, FillId = 0, NumberFormatId = 164, ApplyNumberFormat = true });// 02 Date
            ss.CellFormats.Count = UInt32Value.FromUInt32((uint)ss.CellFormats.ChildElements.Count);

            ss.CellStyles = new CellStyles();
            ss.CellStyles.AppendChild(new CellStyle() { Name = StringValue.FromString("Normal"), FormatId = 0, BuiltinId = 0 });
            // CellStyles.Count is read from CellStyleFormats, which also has exactly one child, so
            // both counts equal 1.
            ss.CellStyles.Count = UInt32Value.FromUInt32((uint)ss.CellStyleFormats.ChildElements.Count);

            ss.TableStyles = new TableStyles() { DefaultTableStyle = StringValue.FromString("TableStyleMedium2"), DefaultPivotStyle = StringValue.FromString("PivotStyleLight16") };

            return ss;
        }
        /// <summary>
        /// Parses a stylesheet from its outer XML. It returns null for an empty string, and also
        /// when parsing throws, after printing the XML and the error, so callers must handle null.
        /// </summary>
        private static Stylesheet CreateStylesheet(String styleXMLstring)
        {
            Stylesheet ss = null;
            try
            {
                if (styleXMLstring != "")
                {
                    ss = new Stylesheet(styleXMLstring);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Problem reading XML string:\n" + styleXMLstring + ",\nerror: \n" + e.ToString());
            }
            return ss;
        }

        /// <summary>
        /// Reads the whole file and parses it like the string overload. A missing file gives null,
        /// and so does a read or parse error, after a console message.
        /// </summary>
        private static Stylesheet CreateStylesheetFromFile(String styleXMLFile)
        {
            Stylesheet ss = null;
            try
            {
                if (File.Exists(styleXMLFile))
                {
                    using (StreamReader xmlreader = new StreamReader(styleXMLFile))
                    {
                        string xmlstring = xmlreader.ReadToEnd();
                        ss = new Stylesheet(xmlstring);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Problem reading external XML stylesheet file: " + styleXMLFile + ", error: \n" + e.ToString());
            }
            return ss;
        }
        /// <summary>
        /// Appends dt to an existing sheet after the rows it already has: a header row of column
        /// names in style 1, then the data rows. Nothing is written to the sheet when it is not
        /// found.
        /// </summary>
        public static void AddDataToExistingSheet(string docName, string sheetName, DataTable dt, UInt32 rowIndex)
        {
            Cell theCell;
            Row contentRow;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(docName, true))
            {
                WorksheetPart wsPart = GetWorksheetPartByName(doc, sheetName);
                // Runs before the sheet lookup and needs the workbook to have a stylesheet part.
                // Each call appends and saves one more date cell format, even when the sheet is
                // then not found.
                UpdateTableWithNewCellFormat(doc);
                if (wsPart != null)
                {
                    Worksheet ws = wsPart.Worksheet;
                    //Get all the columns.
                    String[] columns =
                {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J",
                "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T",
                "U", "V", "W", "X", "Y", "Z"};

                    String[] columns2=new String[10000];

                    int i = 0;
                    foreach (string c in columns)
                    {
                        columns2[i] = c.ToString();
                        i++;
                    }
                    foreach (string c in columns)
                    {
                        foreach (string c2 in columns)
                        {
                            columns2[i] = c.ToString() + c2.ToString();
                            i++;
                        }
                    }

                    // The number of Row elements, not the highest RowIndex, sets the start. With
                    // rows 1–4 present, the header goes to row 5 and the data to rows 6 onward.
                    // This lines up with the sheet only when the existing rows are numbered 1 to n
                    // without gaps.
                    UInt32 index = (uint)getNumberOfRowsFromWorksheetPart(wsPart) + 1;

                    i = 0;
                    contentRow = new Row() { RowIndex = index };
                    ws.GetFirstChild<SheetData>().Append(new OpenXmlElement[] { contentRow });

                    foreach (System.Data.DataColumn dc in dt.Columns)
                    {
                        i++;
                        theCell = new Cell() { CellReference = columns2[i - 1] + index };
                        contentRow.Append(new OpenXmlElement[] { theCell });
                        theCell.CellValue = new CellValue(dc.ColumnName.ToString());
                        theCell.DataType = CellValues.String;
                        theCell.StyleIndex = 1;
                    }

                    // Data rows follow the same rules as in SaveXlsxFile: string cells, and the
                    // header style for rows whose first column is Total.
                    foreach (DataRow dr in dt.Rows)
                    {
                        index++;
                        contentRow = new Row() { RowIndex = index };
                        ws.GetFirstChild<SheetData>().Append(new OpenXmlElement[] { contentRow });
                        for (i = 0; i < dt.Columns.Count; i++)
                        {
                            string values = dr[i].ToString();
                            theCell = new Cell() { CellReference = columns2[i] + index };
                            contentRow.Append(new OpenXmlElement[] { theCell });
                            theCell.CellValue = new CellValue(values);
                            theCell.StyleIndex = 0;

                            if (dr[0].ToString() == "Total")
                            {
                                theCell.StyleIndex = 1;
                            }
                            theCell.DataType = CellValues.String;
                        }
                    }
                    wsPart.Worksheet.Save();
                    doc.Close();
                }
            }
        }

        /// <summary>
        /// Appends a cell format with built-in number format 14, the standard short date, and
        /// returns the new CellFormats count through format_count. The new format's StyleIndex is
        /// therefore format_count - 1. On a stylesheet from CreateStylesheet the count goes from 3
        /// to 4, so the date style is 3.
        /// </summary>
        private static void UpdateTableWithNewCellFormat(SpreadsheetDocument spreadSheet, ref UInt32Value format_count)
        {
            // Begin by getting the Stylesheet 
            Stylesheet myStyle = spreadSheet.WorkbookPart.WorkbookStylesPart.Stylesheet;

            // Creates CellFormats when missing so the append works on a minimal stylesheet. The
            // WorkbookStylesPart itself must exist, or the line above throws.
            if (myStyle.CellFormats == null) { myStyle.CellFormats = new CellFormats(); }

            myStyle.CellFormats.AppendChild(new CellFormat()
            {
                FormatId = 0,
                FontId = 0,
                BorderId = 0,
                FillId = 0,
                NumberFormatId = 14,
                ApplyNumberFormat = true
            });

            // Count is refreshed from the child list, so it stays right even though every call
            // adds another identical format.
            format_count = myStyle.CellFormats.Count = UInt32Value.FromUInt32((uint)myStyle.CellFormats.ChildElements.Count);

            // And then save the cell format
            spreadSheet.WorkbookPart.WorkbookStylesPart.Stylesheet.Save();
        }

        /// <summary>
        /// Makes the same stylesheet change as the overload above but does not report the index of
        /// the new format.
        /// </summary>
        private static void UpdateTableWithNewCellFormat(SpreadsheetDocument spreadSheet)
        {
            // Begin by getting the Stylesheet 
            Stylesheet myStyle = spreadSheet.WorkbookPart.WorkbookStylesPart.Stylesheet;

            if (myStyle.CellFormats == null) { myStyle.CellFormats = new CellFormats(); }

            myStyle.CellFormats.AppendChild(new CellFormat()
            {
                FormatId = 0,
                FontId = 0,
                BorderId = 0,
                FillId = 0,
                NumberFormatId = 14,
                ApplyNumberFormat = true
            });

            myStyle.CellFormats.Count = UInt32Value.FromUInt32((uint)myStyle.CellFormats.ChildElements.Count);

            // And then save the cell format
            spreadSheet.WorkbookPart.WorkbookStylesPart.Stylesheet.Save();
        }
        
        /// <summary>
        /// Counts every Row element in the worksheet, empty ones included, and prints the number.
        /// Gaps in row numbering do not show in this count.
        /// </summary>
        private static UInt32Value getNumberOfRowsFromWorksheetPart(WorksheetPart wsp)
        {
            var rows = wsp.Worksheet.Descendants<Row>();
            UInt32Value retval = UInt32Value.FromUInt32((uint)rows.Count());
            Console.WriteLine("There's " + retval + " rows in Existing document");
            return retval;
        }

        // Writes the reader's current start element (with its text, for a leaf text element) or end element.
        private static void CopyElement(OpenXmlReader reader, OpenXmlWriter writer)
        {
            // Start elements are written together with their attributes from the reader. Leaf text
            // elements, such as a cell's value, also need their text copied, or the value would be
            // lost.
            if (reader.IsStartElement)
            {
                writer.WriteStartElement(reader);
                if (reader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
                    writer.WriteString(reader.GetText());
            }
            else if (reader.IsEndElement)
            {
                // An end element just closes whatever the writer last opened, so start and end
                // calls must stay paired across the whole copy.
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Streams the sheet named sheetName, or the first sheet, into a new worksheet part element
        /// by element and adds the SQL rows inside SheetData. It then points the workbook's Sheet
        /// entry at the new part and deletes the old part. It returns the number of data rows
        /// written. sqlreader is closed and disposed in the finally block whether or not the copy
        /// succeeds.
        /// </summary>
        public static int AddDataToExistingSheetSAX(string docName, string sheetName, System.Data.SqlClient.SqlDataReader sqlreader, bool insertHeader = true, UInt32 rowIndex = 1)
        {
            int contador = 0;
            int rowsadded = 0;

            try
            {
                using (SpreadsheetDocument spreadSheetDocument = SpreadsheetDocument.Open(docName, true))
                {
                    WorkbookPart workBook = spreadSheetDocument.WorkbookPart;
                    WorksheetPart originalSheet = GetWorksheetPartByNameOrFirst(spreadSheetDocument, sheetName);
                    string originalSheetId = workBook.GetIdOfPart(originalSheet);

                    // The replacement part is added before reading so that its relationship id is
                    // known for the swap at the end.
                    WorksheetPart replacementSheet = workBook.AddNewPart<WorksheetPart>();

                    string replacementPartId = workBook.GetIdOfPart(replacementSheet);

                    OpenXmlReader reader = OpenXmlReader.Create(originalSheet);
                    OpenXmlWriter writer = OpenXmlWriter.Create(replacementSheet);

                    // The original sheet is read as a flat sequence of start and end elements
                    // rather than as a tree.
                    while (reader.Read())
                    {
                        // Everything outside SheetData is copied unchanged, and SheetData itself
                        // is rebuilt in this branch.
                        if (reader.ElementType == typeof(SheetData))
                        {
                            if (!reader.IsEndElement)
                            {
                                writer.WriteStartElement(new SheetData());
                                // With insertHeader false, the first rowIndex rows are copied in
                                // this nested block before the remaining rows. With the default
                                // rowIndex of 1 that is just the first row.
                                if (!insertHeader)
                                {
                                    reader.Read(); //Skip header row.
                                    // The reader now stands on the first element inside SheetData.
                                    // The loop copies until it reaches the end of row number
                                    // rowIndex, counting row ends in rowsadded.
                                    do
                                    {
                                        CopyElement(reader, writer);
                                        reader.Read();
                                        if (reader.ElementType == typeof(Row) && reader.IsEndElement)
                                            rowsadded++;
                                    } while (!(reader.ElementType == typeof(Row) && reader.IsEndElement && rowsadded >= rowIndex));
                                    // The loop stops on that row's end element without copying it,
                                    // so the writer closes the row here instead.
                                    writer.WriteEndElement();
                                }
                                // Keep the sheet's other rows ahead of the header and the data.
                                while (reader.Read() && !(reader.ElementType == typeof(SheetData) && reader.IsEndElement))
                                    CopyElement(reader, writer);
                                if (insertHeader)
                                {
                                    // The new rows have no RowIndex and their cells no
                                    // CellReference. Their position in the XML alone places them
                                    // after the copied rows, starting in column A.
                                    Row headerRow = new Row();
                                    writer.WriteStartElement(headerRow);
                                    for (int x = 0; x < sqlreader.FieldCount; x++) // <-- Add header cells to Excel.
                                    {
                                        Cell excelCell = new Cell();
                                        excelCell.DataType = CellValues.String;
                                        CellValue cValue = new CellValue(sqlreader.GetName(x).ToString());
                                        excelCell.Append(cValue);
                                        writer.WriteElement(excelCell);
                                    }
                                    writer.WriteEndElement();
                                }
                                // Each reader row becomes one Row element, and contador counts
                                // these rows for the return value.
                                while (sqlreader.Read()) //Add SQL Data to Excel.
                                {

                                    Row excelRow = new Row();
                                    writer.WriteStartElement(excelRow);
                                    for (int y = 0; y < sqlreader.FieldCount; y++)
                                    {
                                        // Every value, numbers and dates included, is written as a
                                        // string cell from GetValue(y).ToString().
                                        string values = sqlreader.GetValue(y).ToString();
                                        Cell excelCell = new Cell();
                                        excelCell.DataType = CellValues.String;
                                        CellValue cValue = new CellValue(values);
                                        excelCell.Append(cValue);
                                        writer.WriteElement(excelCell);

                                    }
                                    writer.WriteEndElement();
                                    contador++;
                                }
                                // Closes the new SheetData. The copy loop above already consumed
                                // the original end tag, so the outer loop continues with the
                                // elements that follow SheetData.
                                writer.WriteEndElement();
                            }
                        }
                        else
                        {
                            CopyElement(reader, writer);
                        }
                    }

                    // Both are closed before the parts are swapped, so everything written has
                    // reached the replacement part.
                    reader.Close();
                    writer.Close();

                    // Only the Sheet entry's relationship id changes, and its name and SheetId
                    // stay the same.
                    Sheet sheet = (workBook.Workbook.Descendants<Sheet>().First(s => s.Id.Value.Equals(originalSheetId)));
                    sheet.Id.Value = replacementPartId;
                    // Deleting the original part afterwards leaves only the rewritten sheet in the
                    // package.
                    workBook.DeletePart(originalSheet);

                }
            }
            catch (Exception ex)
            {
                // A failure before the swap leaves the Sheet entry pointing at the original part.
                // The exception is rethrown with the original as its inner exception.
                throw new Exception(string.Format(@"Error whilst creating Excel from SqlDataReader."), ex);
            }
            finally
            {
                sqlreader.Close();
                sqlreader.Dispose();
            }
            return contador;
        }


        /// <summary>
        /// Appends the reader's rows to the sheet named sheetName, or to the first sheet, after the
        /// rows already there, typing each cell from the value's runtime type. A header of field
        /// names in style 1 is written only when insertHeader is true and the sheet has no rows.
        /// Returns the number of data rows appended. The method does not close the reader.
        /// </summary>
        public static int AddDataToExistingSheet(string docName, string sheetName, System.Data.SqlClient.SqlDataReader reader, bool insertHeader = true, UInt32 rowIndex = 1)
        {
            Cell theCell;
            Row contentRow;
            int result = 0;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(docName, true))
            {
                WorksheetPart wsPart = GetWorksheetPartByNameOrFirst(doc, sheetName);
                if (wsPart != null)
                {
                    Worksheet ws = wsPart.Worksheet;
                    UInt32Value formatfordate = 0;
                    // Adds a short-date cell format and receives the new CellFormats count. The
                    // date cells below use formatfordate - 1, which is the index of that new
                    // format.
                    UpdateTableWithNewCellFormat(doc, ref formatfordate);
                    String[] columns =
                    {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J",
                    "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T",
                    "U", "V", "W", "X", "Y", "Z"};

                    String[] columns2 = new String[10000];
                    int i = 0;
                    foreach (string c in columns)
                    {
                        columns2[i] = c.ToString();
                        i++;
                    }
                    foreach (string c in columns)
                    {
                        foreach (string c2 in columns)
                        {
                            columns2[i] = c.ToString() + c2.ToString();
                            i++;
                        }
                    }

                    // With no existing rows the index is 0, so the header takes row 1 and the data
                    // starts at row 2. With 10 rows, the data starts at row 11 and no header is
                    // written.
                    UInt32 index = (uint)getNumberOfRowsFromWorksheetPart(wsPart);
                    if (insertHeader && index == 0)
                    {
                        index++;
                        contentRow = new Row() { RowIndex = index };
                        ws.GetFirstChild<SheetData>().Append(new OpenXmlElement[] { contentRow });

                        for (i = 0; i < reader.FieldCount; i++)
                        {
                            theCell = new Cell() { CellReference = columns2[i] + index };
                            contentRow.Append(new OpenXmlElement[] { theCell });
                            theCell.CellValue = new CellValue(reader.GetName(i).ToString());
                            theCell.DataType = CellValues.String;
                            theCell.StyleIndex = 1;
                        }
                    }


                    while (reader.Read())
                    {
                        index++;

                        contentRow = new Row() { RowIndex = index };
                        ws.GetFirstChild<SheetData>().Append(new OpenXmlElement[] { contentRow });

                        for (i = 0; i < reader.FieldCount; i++)
                        {
                            theCell = new Cell() { CellReference = columns2[i] + index };
                            contentRow.Append(new OpenXmlElement[] { theCell });
                            theCell.StyleIndex = 0;
                            string values = reader.GetValue(i).ToString();
                            // DBNull values become an empty string cell.
                            if (reader.IsDBNull(i))
                            {
                                theCell.DataType = CellValues.String;
                                theCell.CellValue = new CellValue("");
                            }
                            else if (reader.GetValue(i).GetType() == typeof(System.DateTime))
                            {
                                // Dates are stored as OLE Automation serial numbers, so 2000-01-01
                                // becomes 36526 and noon that day becomes 36526.5. The appended
                                // date format makes them display as dates, and en-US formatting
                                // keeps a period as the decimal separator.
                                theCell.DataType = CellValues.Number;
                                double d = reader.GetDateTime(i).ToOADate();
                                theCell.StyleIndex = formatfordate - 1;
                                theCell.CellValue = new CellValue(d.ToString("G", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
                            }

                            else if (reader.GetValue(i).GetType() == typeof(System.Decimal))
                            {
                                Decimal d = reader.GetDecimal(i);
                                theCell.DataType = CellValues.Number;
                                // Decimals are written with exactly eight fractional digits in the
                                // invariant culture, so 12.5 becomes 12.50000000. A cell value
                                // needs the period separator whatever the machine's locale.
                                theCell.CellValue = new CellValue(d.ToString("0.00000000", System.Globalization.CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                // Any other type, integers included, is stored as text through
                                // ToString.
                                theCell.DataType = CellValues.String;
                                theCell.CellValue = new CellValue(values);
                            }

                        }
                        result++;

                    }
                    wsPart.Worksheet.Save();
                    doc.Close();
                    GC.Collect();
                }
            }
            return result; // numero de filas adicionadas
        }

        /// <summary>
        /// Appends dt's rows below a row the caller chooses: the first DataRow goes to rowIndex +
        /// 1, so rowIndex 5 yields rows 6, 7 and so on. Existing rows are not counted or checked,
        /// and the new Row elements go at the end of SheetData. Does nothing when the sheet is not
        /// found.
        /// </summary>
        public static void AddDataTableToExistingSheetNoHeader(string docName, string sheetName, DataTable dt, UInt32 rowIndex)
        {
            Cell theCell;
            Row contentRow;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(docName, true))
            {
                WorksheetPart wsPart = GetWorksheetPartByName(doc, sheetName);
                if (wsPart != null)
                {
                    Worksheet ws = wsPart.Worksheet;
                    //Get all the columns.
                    String[] columns =
                {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J",
                "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T",
                "U", "V", "W", "X", "Y", "Z"};

                    String[] columns2=new String[10000];

                    int i = 0;
                    foreach (string c in columns)
                    {
                        columns2[i] = c.ToString();
                        i++;
                    }
                    foreach (string c in columns)
                    {
                        foreach (string c2 in columns)
                        {
                            columns2[i] = c.ToString() + c2.ToString();
                            i++;
                        }
                    }

                    UInt32 index = rowIndex;

                    i = 0;

                    foreach (DataRow dr in dt.Rows)
                    {
                        index++;
                        contentRow = new Row() { RowIndex = index };
                        ws.GetFirstChild<SheetData>().Append(new OpenXmlElement[] { contentRow });
                        for (i = 0; i < dt.Columns.Count; i++)
                        {
                            string values = dr[i].ToString();
                            theCell = new Cell() { CellReference = columns2[i] + index };
                            contentRow.Append(new OpenXmlElement[] { theCell });
                            theCell.CellValue = new CellValue(values);
                            theCell.StyleIndex = 0;

                            if (dr[0].ToString() == "Total")
                            {
                                theCell.StyleIndex = 1;
                            }
                            theCell.DataType = CellValues.String;
                        }
                    }
                    wsPart.Worksheet.Save();
                    doc.Close();
                }
            }
        }

        /// <summary>
        /// Sets an existing cell to text. The text is stored as a number when it parses as an Int32
        /// under the current culture or as a float under the invariant culture, and as an inline
        /// string otherwise. The row and the cell must already exist, or the lookup throws. A sheet
        /// that is not found makes the call do nothing.
        /// </summary>
        public static void UpdateCell(string docName, string text,
                                      string sheetName,
                                      uint rowIndex, string columnName)
        {
            // Open the document for editing.
            using (SpreadsheetDocument spreadSheet =
                SpreadsheetDocument.Open(docName, true))
            {
                var wsPart = GetWorksheetPartByName(spreadSheet, sheetName);
                if (wsPart != null)
                {

                    // Get the cell to update. This method
                    // throws an exception if the cell
                    // is not in the sheet.
                    Cell theCell = GetCell(wsPart.Worksheet,
                        columnName, rowIndex);

                    // Update the value of the cell.
                    int result = 0;
                    float better_result = 0;
                    // For both number cases the original text is stored unchanged, so it must
                    // already use a period for decimals. For example, 1.5 passes the float check,
                    // while 1,5 fails both checks and becomes text.
                    if (Int32.TryParse(text, out result))
                    {
                        theCell.CellValue = new CellValue(text);
                        theCell.DataType =
                            new EnumValue<CellValues>(CellValues.Number);
                    }
                    else if (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out better_result))
                    {
                        theCell.CellValue = new CellValue(text);
                        theCell.DataType = CellValues.Number;
                    }
                    else
                    {
                        theCell.DataType =
                            new EnumValue<CellValues>(CellValues.InlineString);
                        // An inline string keeps the text in the cell itself, so no shared string
                        // table entry is needed.
                        theCell.InlineString = new InlineString { Text = new Text(text) };
                    }

                    // Save the worksheet.
                    wsPart.Worksheet.Save();
                    spreadSheet.Close();
                }
            }
        }
        /// <summary>
        /// Finds the first Sheet whose name equals sheetName exactly and resolves its relationship
        /// id to the worksheet part. Returns null when no sheet has that name. The workbook must
        /// contain a Sheets element.
        /// </summary>
        private static WorksheetPart GetWorksheetPartByName(SpreadsheetDocument document,
                string sheetName)
        {
            IEnumerable<Sheet> sheets =
                document.WorkbookPart.Workbook.GetFirstChild<Sheets>().
                Elements<Sheet>().Where(s => s.Name == sheetName);

            if (sheets.Count() == 0)
            {
                // The specified worksheet does not exist.

                return null;
            }

            string relationshipId = sheets.First().Id.Value;
            WorksheetPart worksheetPart = (WorksheetPart)
                 document.WorkbookPart.GetPartById(relationshipId);
            return worksheetPart;
        }

        /// <summary>
        /// Works like GetWorksheetPartByName but falls back to the first sheet in the workbook when
        /// no name matches. A workbook without any sheet makes First throw.
        /// </summary>
        private static WorksheetPart GetWorksheetPartByNameOrFirst(SpreadsheetDocument document,
                string sheetName)
        {
            string relationshipId ="";
            IEnumerable<Sheet> sheets =
                document.WorkbookPart.Workbook.GetFirstChild<Sheets>().
                Elements<Sheet>().Where(s => s.Name == sheetName);

            if (sheets.Count() == 0)
            {
          
                relationshipId =document.WorkbookPart.Workbook.GetFirstChild<Sheets>().
                Elements<Sheet>().First().Id.Value;
            }
            else 
            {
                relationshipId = sheets.First().Id.Value;
            }

            WorksheetPart worksheetPart = (WorksheetPart)
                 document.WorkbookPart.GetPartById(relationshipId);
            return worksheetPart;
        }

        /// <summary>
        /// Returns the cell in row rowIndex whose reference matches columnName + rowIndex ignoring
        /// case, so b and 3 find B3. First throws when the row has no such cell. Cells without a
        /// CellReference, such as those written by AddDataToExistingSheetSAX, cannot be looked up
        /// this way.
        /// </summary>
        public static Cell GetCell(Worksheet worksheet,
                  string columnName, uint rowIndex)
        {
            Row row = GetRow(worksheet, rowIndex);

            if (row == null)
                return null;

            return row.Elements<Cell>().Where(c => string.Compare
                   (c.CellReference.Value, columnName +
                   rowIndex, true) == 0).First();
        }

        // Given a worksheet and a row index, return the row.
        private static Row GetRow(Worksheet worksheet, uint rowIndex)
        {
            // Matches on the RowIndex attribute, so rows written without one are never found, and
            // First throws when no row matches.
            return worksheet.GetFirstChild<SheetData>().
              Elements<Row>().Where(r => r.RowIndex == rowIndex).First();
        }

        /// <summary>
        /// Maps the integer column types to Number and every other type to String.
        /// </summary>
        private static CellValues GetCellValueType(DataColumn col)
        {
            if (col.DataType == typeof(int) || col.DataType == typeof(Int16) ||
                col.DataType == typeof(Int32) || col.DataType == typeof(Int64))
            {
                return CellValues.Number;
            }
            else if (col.DataType == typeof(string) || col.DataType == typeof(string))
            {
                return CellValues.String;
            }
            else
            {
                return CellValues.String;
            }
        }

        /// <summary>
        /// Sets the StyleIndex of an existing cell to colorIndex. The value is an index into the
        /// workbook's CellFormats, for example 1 for the bold filled style from CreateStylesheet.
        /// wsPart is used directly, so a sheet that is not found throws here.
        /// </summary>
        public static void SetCellBackground(string docName, string sheetName, string columnName, uint rowIndex, UInt32Value colorIndex)
        {
            // Open the document for editing.
            using (SpreadsheetDocument spreadSheet =
                SpreadsheetDocument.Open(docName, true))
            {
             
                var wsPart = GetWorksheetPartByName(spreadSheet, sheetName);

                Cell theCell = GetCell(wsPart.Worksheet,
                columnName, rowIndex);

                // No explicit save follows. The change is written when the editable document is
                // disposed at the end of the using block.
                theCell.StyleIndex = colorIndex;
             
            }

        }
    }
}
