// Stand-in for ExcelDataReader 2.x (namespace Excel), which NuGet here no longer serves:
// the members that TaskItemLoadData calls, handing the reading to ExcelDataReader 3.6.0.
using System.Data;
using System.IO;

namespace Excel
{
    /// <summary>
    /// The 2.x IExcelDataReader also extends IDataReader and has more members, but this interface
    /// declares only these three.
    /// </summary>
    public interface IExcelDataReader
    {
        bool IsFirstRowAsColumnNames { get; set; }
        DataSet AsDataSet();
        void Close();
    }

    public static class ExcelReaderFactory
    {
        public static IExcelDataReader CreateBinaryReader(Stream fileStream)
        {
            return new ExcelReader(ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(fileStream));
        }

        public static IExcelDataReader CreateOpenXmlReader(Stream fileStream)
        {
            return new ExcelReader(ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(fileStream));
        }
    }

    internal class ExcelReader : IExcelDataReader
    {
        private readonly ExcelDataReader.IExcelDataReader reader;

        public ExcelReader(ExcelDataReader.IExcelDataReader reader)
        {
            this.reader = reader;
        }

        public bool IsFirstRowAsColumnNames { get; set; }

        // One DataTable per sheet, with the first row as column names when IsFirstRowAsColumnNames is set.
        public DataSet AsDataSet()
        {
            var dataSet = new DataSet();
            do
            {
                var table = new DataTable(reader.Name);
                bool headerRow = IsFirstRowAsColumnNames;
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.GetValue(i);
                    for (int i = table.Columns.Count; i < values.Length; i++)
                    {
                        string name = headerRow ? values[i]?.ToString() : null;
                        if (string.IsNullOrEmpty(name) || table.Columns.Contains(name))
                            table.Columns.Add();
                        else
                            table.Columns.Add(name);
                    }
                    if (!headerRow)
                        table.Rows.Add(values);
                    headerRow = false;
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }

        public void Close()
        {
            reader.Close();
        }
    }
}
