// Part of the SQL Server Compact stand-in (see SqlCeConnection.cs): the rewriting of SQL Server
// Compact's dialect into SQLite's.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeSql
    {
        private static readonly Regex Alter = new Regex(@"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ADD\s+CONSTRAINT\s+(\[?\w+\]?)\s+(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Default = new Regex(@"^DEFAULT\s+(.+?)\s+FOR\s+\[?(\w+)\]?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Unique = new Regex(@"^UNIQUE(\s+NONCLUSTERED)?\s*(\(.*\))$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex DatePart = new Regex(@"DATEPART\s*\(\s*(\w+)\s*,", RegexOptions.IgnoreCase);
        private static readonly Regex Convert = new Regex(@"\bCONVERT\s*\(\s*(\w+(\s*\([\d\s,]*\))?)\s*,", RegexOptions.IgnoreCase);
        private static readonly Dictionary<string, string> DateParts = new Dictionary<string, string> {
            { "year", "1, 4" }, { "month", "6, 2" }, { "day", "9, 2" }, { "hour", "12, 2" }, { "minute", "15, 2" }, { "second", "18, 2" } };
        private static readonly Regex Top = new Regex(@"\bTOP\s*\(", RegexOptions.IgnoreCase);

        internal static string FormatDate(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives the statement in SQLite's dialect in sql. An ALTER TABLE that adds a default or a
        /// foreign key returns the table, the column (null for a table constraint) and the clause
        /// to put into the table's definition instead.
        /// </summary>
        internal static List<string> Translate(string text, out string sql)
        {
            sql = Functions(text.Replace("ROWGUIDCOL", ""));
            Match m = Alter.Match(sql);
            if (!m.Success)
            {
                sql = Limit(sql);
                return null;
            }
            string rest = m.Groups[3].Value;
            Match d = Default.Match(rest);
            if (d.Success)
                return new List<string> { m.Groups[1].Value, d.Groups[2].Value, " DEFAULT (" + d.Groups[1].Value + ")" };
            Match u = Unique.Match(rest);
            if (u.Success)
            {
                sql = "CREATE UNIQUE INDEX " + m.Groups[2].Value + " ON [" + m.Groups[1].Value + "] " + u.Groups[2].Value;
                return null;
            }
            return new List<string> { m.Groups[1].Value, null, ", CONSTRAINT " + m.Groups[2].Value + " " + rest };
        }

        /// <summary>
        /// Adds a clause to a column's definition in a CREATE TABLE statement, or before its closing
        /// parenthesis when column is null.
        /// </summary>
        internal static string AddToDefinition(string def, string column, string clause)
        {
            int at;
            if (column == null)
                at = def.LastIndexOf(')');
            else
            {
                Match c = new Regex(@"[(,]\s*\[?" + column + @"\]?\s", RegexOptions.IgnoreCase).Match(def);
                if (!c.Success) throw new SqlCeException("The column does not exist: " + column);
                at = ScopeEnd(def, c.Index + 1, true);
            }
            return def.Insert(at, clause);
        }

        /// <summary>
        /// The index of the parenthesis that closes the scope holding position from (or the end of
        /// the text); with comma, a comma at that depth ends the scope too.
        /// </summary>
        private static int ScopeEnd(string s, int from, bool comma)
        {
            int depth = 0;
            for (int i = from; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && depth-- == 0) return i;
                else if (s[i] == ',' && comma && depth == 0) return i;
            }
            return s.Length;
        }

        private static string Functions(string sql)
        {
            sql = Regex.Replace(sql, @"NEWID\s*\(\s*\)", "randomblob(16)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"GETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", RegexOptions.IgnoreCase);
            sql = Rewrite(sql, Convert, (m, arg) => "CAST(" + arg + " AS " + m.Groups[1].Value + ")");
            // Dates are stored as text, "yyyy-MM-dd HH:mm:ss.fffffff", and their parts are read from it
            // as they stand (the fraction cut to milliseconds, not rounded).
            return Rewrite(sql, DatePart, (m, arg) =>
            {
                string part = m.Groups[1].Value.ToLowerInvariant(), at;
                if (part == "millisecond")
                    return "CAST(substr((" + arg + ") || '000', 21, 3) AS INTEGER)";
                if (!DateParts.TryGetValue(part, out at))
                    throw new SqlCeException("DATEPART " + m.Groups[1].Value + " is not supported.");
                return "CAST(substr(" + arg + ", " + at + ") AS INTEGER)";
            });
        }

        /// <summary>
        /// Replaces each call that r finds (up to its first argument) and the rest of its
        /// arguments, up to the closing parenthesis, with what f makes of them.
        /// </summary>
        private static string Rewrite(string sql, Regex r, Func<Match, string, string> f)
        {
            Match m;
            while ((m = r.Match(sql)).Success)
            {
                int start = m.Index + m.Length, end = ScopeEnd(sql, start, false);
                sql = sql.Substring(0, m.Index) + f(m, sql.Substring(start, end - start)) + sql.Substring(end + 1);
            }
            return sql;
        }

        /// <summary>SELECT TOP (n) ... becomes SELECT ... LIMIT n at the end of the same query.</summary>
        private static string Limit(string sql)
        {
            Match m;
            while ((m = Top.Match(sql)).Success)
            {
                int close = ScopeEnd(sql, m.Index + m.Length, false);
                string n = sql.Substring(m.Index + m.Length, close - m.Index - m.Length);
                sql = sql.Substring(0, m.Index) + sql.Substring(close + 1);
                int end = ScopeEnd(sql, m.Index, false);
                sql = sql.Insert(end, " LIMIT " + n);
            }
            return sql;
        }
    }
}
