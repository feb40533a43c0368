// Stand-in for System.Data.OracleClient: Oracle can't be had here, so OracleConnection opens a SQLite
// database (schema.sql beside this file holds the tables that the queries read) and runs the code's
// Oracle SQL there, turned into what SQLite has: (+) outer joins become LEFT JOINs, NVL, TRUNC and
// TO_NUMBER are added as functions, and || takes its operands as Oracle does (after * and /, numbers
// written without trailing zeros, null as empty text). Called members only.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OracleClient
{
    public enum OracleType { NVarChar }

    public class OracleParameter
    {
        public string ParameterName;
        public object Value;
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter Add(string name, OracleType type)
        {
            OracleParameter parameter = new OracleParameter { ParameterName = name };
            Add(parameter);
            return parameter;
        }
    }

    public class OracleCommand
    {
        public OracleConnection Connection;
        public string CommandText;
        public OracleParameterCollection Parameters = new OracleParameterCollection();
    }

    public class OracleDataAdapter
    {
        private OracleCommand command;

        public OracleDataAdapter(OracleCommand command)
        {
            this.command = command;
        }

        public int Fill(DataSet dataSet)
        {
            DataTable table = command.Connection.Run(command);
            dataSet.Tables.Add(table);
            return table.Rows.Count;
        }
    }

    public class OracleConnection
    {
        private const string Keywords = "SELECT|FROM|WHERE|AND|OR|AS|ON|THEN|ELSE|WHEN|END|BY|IN|IS|LIKE";
        private SqliteConnection sqlite;

        public OracleConnection(string connectionString)
        {
            sqlite = new SqliteConnection(connectionString);
            sqlite.Open();
            sqlite.CreateFunction("NVL", (object value, object other) => value == null ? other : value);
            sqlite.CreateFunction("TRUNC", (object value, long places) => value == null ? value
                : (double)(Math.Truncate(Convert.ToDecimal(value) * Scale(places)) / Scale(places)));
            sqlite.CreateFunction("TO_NUMBER", (object text) => text == null ? text
                : Convert.ToDouble(text, CultureInfo.InvariantCulture));
            sqlite.CreateFunction("CONCAT_TEXT", (object value) => value == null ? "" : Text(value));
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand { Connection = this };
        }

        /// <summary>
        /// Runs the command and returns its rows. SQLite gives no column a type of its own, so every column
        /// comes back as text, numbers written as Oracle writes them: the types then hang on no row, and
        /// the results of two queries merge into one table.
        /// </summary>
        internal DataTable Run(OracleCommand command)
        {
            using (SqliteCommand sqliteCommand = sqlite.CreateCommand())
            {
                sqliteCommand.CommandText = Concatenations(OuterJoins(command.CommandText));
                foreach (OracleParameter parameter in command.Parameters)
                {
                    sqliteCommand.Parameters.AddWithValue(":" + parameter.ParameterName, parameter.Value ?? DBNull.Value);
                }
                using (SqliteDataReader reader = sqliteCommand.ExecuteReader())
                {
                    DataTable table = new DataTable("Table");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), typeof(string));
                    }
                    while (reader.Read())
                    {
                        table.Rows.Add(Enumerable.Range(0, reader.FieldCount)
                            .Select(i => reader.IsDBNull(i) ? DBNull.Value : Text(reader.GetValue(i))).ToArray());
                    }
                    table.AcceptChanges();
                    return table;
                }
            }
        }

        private static object Text(object value)
        {
            return value is double || value is long ? Convert.ToDecimal(value).ToString("G29", CultureInfo.InvariantCulture) : value;
        }

        private static decimal Scale(long places)
        {
            return (decimal)Math.Pow(10, places);
        }

        /// <summary>
        /// The nesting level of each character; quoted text is -1. A parenthesis belongs to the level
        /// around it.
        /// </summary>
        private static int[] Levels(string sql)
        {
            int[] levels = new int[sql.Length];
            int level = 0;
            bool quoted = false;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                {
                    quoted = !quoted;
                    levels[i] = -1;
                    continue;
                }
                if (!quoted && sql[i] == ')')
                {
                    level--;
                }
                levels[i] = quoted ? -1 : level;
                if (!quoted && sql[i] == '(')
                {
                    level++;
                }
            }
            return levels;
        }

        private static List<Match> Find(string sql, int[] levels, string pattern, int level, int start, int end)
        {
            return Regex.Matches(sql, pattern, RegexOptions.IgnoreCase).Cast<Match>()
                .Where(m => m.Index >= start && m.Index < end && levels[m.Index] == level).ToList();
        }

        /// <summary>
        /// The text between start and end, cut where the separator stands at the given level.
        /// </summary>
        private static List<string> Split(string sql, int[] levels, string separator, int level, int start, int end)
        {
            List<string> parts = new List<string>();
            foreach (Match m in Find(sql, levels, separator, level, start, end).Concat(new[] { Match.Empty }))
            {
                int stop = m == Match.Empty ? end : m.Index;
                parts.Add(sql.Substring(start, stop - start).Trim());
                start = stop + m.Length;
            }
            return parts;
        }

        /// <summary>
        /// FROM a, b, c WHERE x = b.y(+) AND ... becomes FROM a, c LEFT JOIN b ON x = b.y WHERE ...,
        /// one query level at a time.
        /// </summary>
        private static string OuterJoins(string sql)
        {
            int mark;
            while ((mark = sql.IndexOf("(+)")) >= 0)
            {
                int[] levels = Levels(sql);
                int level = levels[mark];
                int start = Array.FindLastIndex(levels, mark, l => l == level - 1) + 1;
                int end = Array.FindIndex(levels, mark, l => l == level - 1);
                end = end < 0 ? sql.Length : end;
                int from = Find(sql, levels, @"\bFROM\b", level, start, end)[0].Index;
                int where = Find(sql, levels, @"\bWHERE\b", level, from, end)[0].Index;
                int tail = Find(sql, levels, @"\b(GROUP|ORDER)\b", level, where, end).Select(m => m.Index).DefaultIfEmpty(end).First();
                List<string> tables = Split(sql, levels, ",", level, from + 4, where);
                Dictionary<string, List<string>> joins = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                List<string> conditions = new List<string>();
                foreach (string condition in Split(sql, levels, @"\bAND\b", level, where + 5, tail))
                {
                    Match outer = Regex.Match(condition, @"(\w+)\.\w+\s*\(\+\)");
                    if (!outer.Success)
                    {
                        conditions.Add(condition);
                        continue;
                    }
                    string alias = outer.Groups[1].Value;
                    if (!joins.ContainsKey(alias))
                    {
                        joins[alias] = new List<string>();
                    }
                    joins[alias].Add(condition.Replace("(+)", ""));
                }
                Func<string, string> aliasOf = table => Regex.Match(table, @"(\w+)$").Value;
                string joined = string.Join(", ", tables.Where(t => !joins.ContainsKey(aliasOf(t))))
                    + string.Concat(tables.Where(t => joins.ContainsKey(aliasOf(t)))
                        .Select(t => " LEFT JOIN " + t + " ON " + string.Join(" AND ", joins[aliasOf(t)])));
                sql = sql.Substring(0, from + 4) + " " + joined
                    + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") + " " + sql.Substring(tail);
            }
            return sql;
        }

        /// <summary>
        /// Oracle's || binds as loosely as + and -, and SQLite's binds first: each operand of a || is cut
        /// out as Oracle reads it and put into CONCAT_TEXT(...), which also writes it as Oracle does.
        /// </summary>
        private static string Concatenations(string sql)
        {
            int[] levels = Levels(sql);
            List<Match> stops = Regex.Matches(sql, @"\|\||[,=<>()]|\b(" + Keywords + @")\b", RegexOptions.IgnoreCase).Cast<Match>()
                .Where(m => levels[m.Index] >= 0).ToList();
            HashSet<Tuple<int, int>> operands = new HashSet<Tuple<int, int>>();
            for (int i = 0; i < stops.Count; i++)
            {
                if (stops[i].Value != "||")
                {
                    continue;
                }
                int level = levels[stops[i].Index];
                Func<Match, bool> bounds = m => levels[m.Index] == (m.Value == "(" || m.Value == ")" ? level - 1 : level);
                Match before = stops.Take(i).LastOrDefault(bounds);
                Match after = stops.Skip(i + 1).FirstOrDefault(bounds);
                operands.Add(Operand(sql, before == null ? 0 : before.Index + before.Length, stops[i].Index));
                operands.Add(Operand(sql, stops[i].Index + 2, after == null ? sql.Length : after.Index));
            }
            IEnumerable<Tuple<int, string>> edits = operands.Select(o => Tuple.Create(o.Item1, "CONCAT_TEXT("))
                .Concat(operands.Select(o => Tuple.Create(o.Item2, ")")));
            foreach (Tuple<int, string> edit in edits.OrderByDescending(e => e.Item1))
            {
                sql = sql.Insert(edit.Item1, edit.Item2);
            }
            return sql;
        }

        private static Tuple<int, int> Operand(string sql, int start, int end)
        {
            while (char.IsWhiteSpace(sql[start])) start++;
            while (char.IsWhiteSpace(sql[end - 1])) end--;
            return Tuple.Create(start, end);
        }
    }
}
