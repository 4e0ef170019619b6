/*
 * Unit tests for CsvReader fed from in-memory strings. One covers quoting, escaping, comment and
 * blank-line skipping, trimming and generated headers. The other checks that malformed records
 * throw InvalidDataException unless missing fields are set to read as null.
 */
using System.Collections.Generic;
using System.IO;
using ITAM.Load.Csv;
using Xunit;

namespace AR_TaskHandler.Tests
{
    public class CsvReaderTests
    {
        /// <summary>
        /// Copies each record into an array sized by FieldCount, so whole rows can be compared.
        /// </summary>
        private static List<object[]> ReadAll(CsvReader csv)
        {
            var rows = new List<object[]>();
            while (csv.Read())
            {
                var row = new object[csv.FieldCount];
                csv.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        [Fact]
        public void Escape_char_crlf_blank_lines_trimming_and_generated_headers()
        {
            // There is no header row, the escape is a backslash, the comment mark is '#' and
            // trimming is on. So "a\"b" reads as a"b, the blank line and '# note' are dropped, and
            // the second record keeps its comma and newline while its trailing comma yields an
            // empty field.
            var csv = new CsvReader(new StringReader("\"a\\\"b\" ,  c \r\n\r\n# note\r\n\"x,\ny\",\r\n"), false, ',', '"', '\\', '#', true);
            Assert.Equal(new[] { "Column1", "Column2" }, csv.GetFieldHeaders());
            // Looking up a generated header ignores case.
            Assert.Equal(1, csv.GetOrdinal("column2"));
            var rows = ReadAll(csv);
            Assert.Equal(new object[] { "a\"b", "c" }, rows[0]);
            Assert.Equal(new object[] { "x,\ny", "" }, rows[1]);
            Assert.Equal(2, rows.Count);
        }

        [Fact]
        public void Record_length_and_quote_errors()
        {
            // One field under a two-column header fails by default, while ReplaceByNull reads the
            // gap as DBNull.
            var shortRecord = new CsvReader(new StringReader("a,b\n1\n"), true, ',', '"', '"', '#', false);
            Assert.Throws<InvalidDataException>(() => shortRecord.Read());

            var replaced = new CsvReader(new StringReader("a,b\n1\n"), true, ',', '"', '"', '#', false) { MissingFieldAction = MissingFieldAction.ReplaceByNull };
            Assert.True(replaced.Read());
            Assert.True(replaced.IsDBNull(1));

            var longRecord = new CsvReader(new StringReader("a,b\n1,2,3\n"), true, ',', '"', '"', '#', false);
            Assert.Throws<InvalidDataException>(() => longRecord.Read());

            var unclosed = new CsvReader(new StringReader("a\n\"open\n"), true, ',', '"', '"', '#', false);
            Assert.Throws<InvalidDataException>(() => unclosed.Read());

            // An unknown column name throws instead of returning -1.
            Assert.Throws<System.IndexOutOfRangeException>(() => replaced.GetOrdinal("missing"));
        }
    }
}
