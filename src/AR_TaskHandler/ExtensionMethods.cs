/*
 * Extension helpers. Two of them read the rows-copied count from a SqlBulkCopy or OracleBulkCopy
 * by reflecting on its non-public "_rowsCopied" field. The third applies several string
 * replacements one after another.
 */
using System;
using System.Reflection;
using System.Data.SqlClient;

namespace AR_TaskHandler
{
    public static class ExtensionMethods
    {
        public static int RowsCopiedCount(this SqlBulkCopy bulkCopy)
        {
            FieldInfo rowsCopiedField = typeof(SqlBulkCopy).GetField("_rowsCopied",
                    BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance);
            return (int)rowsCopiedField.GetValue(bulkCopy);
        }
        public static int RowsCopiedCount(this Oracle.DataAccess.Client.OracleBulkCopy bulkCopy)
        {
            FieldInfo rowsCopiedField = typeof(Oracle.DataAccess.Client.OracleBulkCopy).GetField("_rowsCopied",
                    BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance);
            return (int)rowsCopiedField.GetValue(bulkCopy);
        }

        /// <summary>
        /// Each entry is replaced on the result of the previous one, so order matters. For example,
        /// "a-b_c" with {"-", "_"} and "." gives "a.b.c". The inner call binds to the built-in
        /// two-argument string.Replace, not back to this method.
        /// </summary>
        public static string Replace(this string value, string[] oldValues, string newValue)
        {
            foreach (string old in oldValues)
                value = value.Replace(old, newValue);
            return value;
        }
    }
}	
