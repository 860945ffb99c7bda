/*
 * Converts raw database values, as they come from DataRow cells or scalar queries, into CLR values
 * with fixed fallbacks, so an empty cell becomes null, "", false, 0, Guid.Empty or
 * DateTime.MinValue instead of an error. DbIsEmpty is the shared test that most converters run
 * first. The DataRow overloads only read the named cell and pass it to the matching converter.
 * TryMakeTree builds on these converters to turn picklist rows into nested nodes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace PMPractice.Db
{
    /// <summary>
    /// Conversions of database values (DBNull, boxed numbers, strings) to CLR values.
    /// </summary>
    public static class DbUtility
    {
        /// <summary>
        /// Empty means null, DBNull or a zero-length string; whitespace such as " " does not count
        /// as empty.
        /// </summary>
        public static bool DbIsEmpty(object value)
        {
            return value == null || value is DBNull || (value is string && ((string)value).Length == 0);
        }

        public static object FromDb(object value)
        {
            return value is DBNull ? null : value;
        }

        public static string DbToString(object value)
        {
            if (value == null || value is DBNull)
                return string.Empty;
            if (value is MLString)
                return MultiLanguageUtils.TryThreadCultureString(value.ToString());
            if (value is DateTime)
                return ((DateTime)value).ToString(CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool DbToBoolean(object value)
        {
            if (DbIsEmpty(value))
                return false;
            if (value is bool)
                return (bool)value;
            // Text is trimmed and tried first as a boolean word ("True", "false"), then as a whole
            // number where any non-zero value is true: "1" and "-3" give true, while "0" and "abc"
            // give false.
            var s = value.ToString().Trim();
            bool b;
            if (bool.TryParse(s, out b))
                return b;
            long l;
            return long.TryParse(s, out l) && l != 0;
        }

        public static long DbToLong(object value)
        {
            if (DbIsEmpty(value))
                return 0;
            // A string goes through long.Parse, so "12" gives 12 but "1.5" or "x" throws a
            // FormatException. Other types go through Convert.ToInt64, which rounds a double such
            // as 2.5 to the even 2.
            if (value is string)
                return long.Parse((string)value, CultureInfo.InvariantCulture);
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The value as a number, or the default when it is empty or not a number.</summary>
        public static long DbToLong(object value, long defaultValue)
        {
            long result;
            // NumberStyles.Integer allows surrounding whitespace and a sign but no decimal point,
            // so " 7" gives 7 while "7.0" or "abc" gives the default.
            return DbIsEmpty(value) || !long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? defaultValue : result;
        }

        /// <summary>The value as text in the format (a date, a number), empty for an empty value.</summary>
        public static string DbToString(object value, string format)
        {
            if (DbIsEmpty(value))
                return string.Empty;
            var formattable = value as IFormattable;
            // Only IFormattable values use the format, in the current culture; any other value
            // falls back to DbToString(value) and the format is ignored.
            return formattable != null ? formattable.ToString(format, CultureInfo.CurrentCulture) : DbToString(value);
        }

        public static int DbToInt(object value)
        {
            // The value goes through DbToLong, so an empty value gives 0, and the long is then
            // narrowed to int.
            return (int)DbToLong(value);
        }

        public static int? DbToIntNull(object value)
        {
            return DbIsEmpty(value) ? (int?)null : DbToInt(value);
        }

        public static Guid DbToGuid(object value)
        {
            if (DbIsEmpty(value))
                return Guid.Empty;
            if (value is Guid)
                return (Guid)value;
            // A byte array must hold exactly 16 bytes for the Guid constructor, and text goes
            // through Guid parsing, which throws on malformed input.
            if (value is byte[])
                return new Guid((byte[])value);
            return new Guid(value.ToString());
        }

        public static DateTime DbToDateTime(object value)
        {
            if (DbIsEmpty(value))
                return DateTime.MinValue;
            if (value is DateTime)
                return (DateTime)value;
            var s = value.ToString();
            DateTime d;
            // The invariant culture is tried first, so a stored text reads the same under any
            // thread culture. The current culture is tried only when that fails, and this last
            // parse throws if the text is still not a date.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            return DateTime.Parse(s, CultureInfo.CurrentCulture);
        }

        public static DateTime DbToDate(object value)
        {
            // Drops the time part; an empty value stays DateTime.MinValue.
            return DbToDateTime(value).Date;
        }

        public static string ToString(DataRow row, string column)
        {
            return DbToString(row[column]);
        }

        public static long ToLong(DataRow row, string column)
        {
            return DbToLong(row[column]);
        }

        public static Guid ToGuid(DataRow row, string column)
        {
            return DbToGuid(row[column]);
        }

        public static DateTime ToDateTime(DataRow row, string column)
        {
            return DbToDateTime(row[column]);
        }

        /// <summary>
        /// Turns a picklist table into nodes {value, name, children}. When the table has a
        /// ParentId column the rows are nested under their parents, otherwise the list is flat;
        /// flat lists are returned as they are when makeFlat is true.
        /// </summary>
        public static List<Dictionary<string, object>> TryMakeTree(DataTable table, string valueField, string nameField, bool makeFlat)
        {
            // nodes maps each row's value, as text, to its node, so the second pass can find a
            // parent from the ParentId text.
            var nodes = new Dictionary<string, Dictionary<string, object>>();
            var result = new List<Dictionary<string, object>>();
            // When makeFlat is set, the ParentId column is ignored and every node becomes a root.
            bool hasParent = !makeFlat && table.Columns.Contains("ParentId");
            foreach (DataRow row in table.Rows)
            {
                var node = new Dictionary<string, object>
                {
                    { "value", FromDb(row[valueField]) },
                    { "name", DbToString(row[nameField]) },
                    { "children", new List<Dictionary<string, object>>() }
                };
                // Rows that share the same value text share the node of the last such row, and the
                // second pass then places that node once per row.
                nodes[DbToString(row[valueField])] = node;
            }
            foreach (DataRow row in table.Rows)
            {
                var node = nodes[DbToString(row[valueField])];
                Dictionary<string, object> parent;
                // A row goes under a parent only when its ParentId is non-empty, matches another
                // row's value and is not the row itself; otherwise it becomes a root. For rows (1,
                // "A", no parent) and (2, "B", parent 1), the result is one root A whose children
                // hold B.
                if (hasParent && !DbIsEmpty(row["ParentId"]) && nodes.TryGetValue(DbToString(row["ParentId"]), out parent) && parent != node)
                    ((List<Dictionary<string, object>>)parent["children"]).Add(node);
                else
                    result.Add(node);
            }
            return result;
        }
    }
}
