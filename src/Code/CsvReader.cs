/*
 * Parses delimited text into string records and serves them one row at a time through IDataReader,
 * so a bulk loader can pull rows on demand. ReadRecord is the only tokenizer. GetFieldHeaders
 * fixes the column count once. It either takes the header row, or, with no header row, reads the
 * first data record early, keeps it in firstRecord and names the columns itself. Read hands that
 * kept record out before reading further, and checks each record's length against the header
 * count. The getters read the current string array, mostly through Convert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace ITAM.Load.Csv
{
    /// <summary>
    /// The default is ParseError, the first member, so a short record makes Read throw unless the
    /// caller opts into ReplaceByNull padding.
    /// </summary>
    public enum MissingFieldAction
    {
        ParseError,
        ReplaceByNull
    }

    /// <summary>
    /// Forward-only reader of delimited text, one record a row, for SqlBulkCopy.WriteToServer.
    /// A quoted field may hold the delimiter, line breaks and escaped quotes; lines starting with the comment char are skipped.
    /// </summary>
    public class CsvReader : IDataReader
    {
        private readonly TextReader reader;
        private readonly bool hasHeaders;
        private readonly char delimiter;
        private readonly char quote;
        private readonly char escape;
        private readonly char comment;
        private readonly bool trimSpaces;
        /// <summary>
        /// Filled once by GetFieldHeaders; its length is the field count every record must match.
        /// </summary>
        private string[] headers;
        /// <summary>
        /// Holds the data record consumed to count columns when there is no header row; Read
        /// returns it first, then clears it.
        /// </summary>
        private string[] firstRecord;
        private string[] current;
        /// <summary>
        /// Counts every record parsed, the header row included, so with headers the first data row
        /// is reported as record 2 in errors.
        /// </summary>
        private long recordNumber;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter, char quote, char escape, char comment, bool trimSpaces)
        {
            this.reader = reader;
            this.hasHeaders = hasHeaders;
            this.delimiter = delimiter;
            this.quote = quote;
            this.escape = escape;
            this.comment = comment;
            this.trimSpaces = trimSpaces;
        }

        public MissingFieldAction MissingFieldAction { get; set; }

        public string[] GetFieldHeaders()
        {
            if (headers == null)
            {
                if (hasHeaders)
                {
                    headers = ReadRecord() ?? new string[0];
                }
                else
                {
                    firstRecord = ReadRecord();
                    // Names are 1-based: a three-field first record gives Column1, Column2,
                    // Column3; empty input gives zero columns.
                    headers = new string[firstRecord == null ? 0 : firstRecord.Length];
                    for (int i = 0; i < headers.Length; i++)
                        headers[i] = "Column" + (i + 1);
                }
            }
            return headers;
        }

        /// <summary>
        /// Returns the next record's fields, or null at end of input.
        /// </summary>
        private string[] ReadRecord()
        {
            int c = reader.Peek();
            // Blank and comment lines are skipped only at a record's start, and only if their
            // first character matches; a line of spaces is not blank and yields a one-field
            // record.
            while (c == comment || c == '\r' || c == '\n')
            {
                reader.ReadLine();
                c = reader.Peek();
            }
            if (c == -1)
                return null;

            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            while (true)
            {
                c = reader.Read();
                // Inside quotes, delimiters and line breaks are kept; escape then quote gives one
                // quote. With escape equal to quote, a""b in quotes reads a"b, while a quote
                // followed by anything else closes the field.
                if (quoted)
                {
                    if (c == -1)
                        throw new InvalidDataException("Quoted field not closed at end of file (record " + (recordNumber + 1) + ").");
                    if (c == escape && reader.Peek() == quote)
                        field.Append((char)reader.Read());
                    else if (c == quote)
                        quoted = false;
                    else
                        field.Append((char)c);
                }
                else if (c == quote && field.Length == 0)
                {
                    // A quote opens quoting only as a field's first character; ab"c keeps the
                    // quote literally, and text after a closing quote, as in "ab"c, is appended
                    // unquoted.
                    quoted = true;
                }
                else if (c == delimiter || c == '\r' || c == '\n' || c == -1)
                {
                    // Trimming runs after unquoting, so spaces inside quotes are lost too; a space
                    // before a quote stops it opening quoting, so ' "a"' reads as "a" with its
                    // quotes.
                    fields.Add(trimSpaces ? field.ToString().Trim() : field.ToString());
                    field.Clear();
                    // CR LF counts as one break, so it does not produce an extra empty record; a
                    // lone CR or LF also ends the record.
                    if (c == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    // Only a delimiter continues the record, so a trailing delimiter as in a,b,
                    // yields three fields, the last empty.
                    if (c != delimiter)
                        break;
                }
                else
                {
                    field.Append((char)c);
                }
            }
            recordNumber++;
            return fields.ToArray();
        }

        public bool Read()
        {
            // Must run before the first record is taken, because without headers it is what fills
            // firstRecord.
            GetFieldHeaders();
            string[] record = firstRecord ?? ReadRecord();
            firstRecord = null;
            if (record == null)
            {
                current = null;
                return false;
            }
            // Extra fields always throw, whatever MissingFieldAction says.
            if (record.Length > headers.Length)
                throw new InvalidDataException("Record " + recordNumber + " has " + record.Length + " fields, expected " + headers.Length + ".");
            if (record.Length < headers.Length)
            {
                if (MissingFieldAction != MissingFieldAction.ReplaceByNull)
                    throw new InvalidDataException("Record " + recordNumber + " has " + record.Length + " fields, expected " + headers.Length + ".");
                // Resize pads with nulls, which IsDBNull reports as true and GetValue returns as
                // DBNull.
                Array.Resize(ref record, headers.Length);
            }
            current = record;
            return true;
        }

        public int FieldCount => GetFieldHeaders().Length;
        public string GetName(int i) => GetFieldHeaders()[i];
        public int GetOrdinal(string name)
        {
            // Matching ignores case, and with duplicate names the first one wins.
            int ordinal = Array.FindIndex(GetFieldHeaders(), h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
            if (ordinal < 0)
                throw new IndexOutOfRangeException("No column named '" + name + "'.");
            return ordinal;
        }
        public bool IsDBNull(int i) => current[i] == null;
        /// <summary>
        /// Only padded fields become DBNull; an empty field stays an empty string.
        /// </summary>
        public object GetValue(int i) => (object)current[i] ?? DBNull.Value;
        public string GetString(int i) => current[i];
        public object this[int i] => GetValue(i);
        public object this[string name] => GetValue(GetOrdinal(name));
        public int GetValues(object[] values)
        {
            // Fills at most as many slots as both the array and the record have, and returns that
            // count.
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }
        /// <summary>
        /// Every column is reported as string; turning values into other types is left to the
        /// destination or the typed getters.
        /// </summary>
        public Type GetFieldType(int i) => typeof(string);
        public string GetDataTypeName(int i) => "String";
        /// <summary>
        /// Convert parses with the current culture, and a padded null field reads as false or zero
        /// here rather than throwing.
        /// </summary>
        public bool GetBoolean(int i) => Convert.ToBoolean(current[i]);
        public byte GetByte(int i) => Convert.ToByte(current[i]);
        /// <summary>
        /// An empty field throws here, since there is no first character.
        /// </summary>
        public char GetChar(int i) => current[i][0];
        public DateTime GetDateTime(int i) => Convert.ToDateTime(current[i]);
        public decimal GetDecimal(int i) => Convert.ToDecimal(current[i]);
        public double GetDouble(int i) => Convert.ToDouble(current[i]);
        public float GetFloat(int i) => Convert.ToSingle(current[i]);
        public Guid GetGuid(int i) => Guid.Parse(current[i]);
        public short GetInt16(int i) => Convert.ToInt16(current[i]);
        public int GetInt32(int i) => Convert.ToInt32(current[i]);
        public long GetInt64(int i) => Convert.ToInt64(current[i]);
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public IDataReader GetData(int i) => throw new NotSupportedException();
        public DataTable GetSchemaTable() => throw new NotSupportedException();

        public int Depth => 0;
        public bool IsClosed { get; private set; }
        public int RecordsAffected => -1;
        public bool NextResult() => false;
        /// <summary>
        /// The TextReader passed in is disposed here, so the caller must not use it afterwards.
        /// </summary>
        public void Close()
        {
            IsClosed = true;
            reader.Dispose();
        }
        public void Dispose() => Close();
    }
}
