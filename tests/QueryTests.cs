/*
 * Builds a temporary SQLite database from row arrays, runs the screen's query on it the way the
 * screen does, and checks the merged ISSUEGREIGE table. Database creates the file and schema,
 * Batch yields one lot's rows across the stock, movement, issue and order tables, and Query hands
 * a connection to ISSUEGREIGEData.BuildWBBST and merges its result into an INTEXDataSet. Each fact
 * combines batches, queries a date range, and compares lots, remarks or computed columns as text.
 * One fact reuses a single data set across two queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using ReflectionStudio.Core.Database;
using WPFExcelReport;
using Xunit;

namespace WPFExcelReport.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// A SQLite file with the stand-in's schema and the given rows (table name first), opened as the
        /// host opens OracleDB.
        /// </summary>
        public static OracleConnection Database(IEnumerable<object[]> rows)
        {
            // Each call gets its own GUID-named file, so no test sees another's rows; nothing here
            // deletes the file.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (SqliteConnection sqlite = new SqliteConnection("Data Source=" + file))
            {
                sqlite.Open();
                SqliteCommand command = sqlite.CreateCommand();
                // schema.sql must sit in the test output folder; ExecuteNonQuery runs the whole
                // script, so every table exists before the inserts.
                command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                command.ExecuteNonQuery();
                foreach (object[] row in rows)
                {
                    // A new command per row keeps the previous row's parameters from carrying
                    // over.
                    command = sqlite.CreateCommand();
                    // row[0] names the table and the other items fill its columns in order, so
                    // each array must list every column in schema order; a table name plus three
                    // values gives VALUES ($1,$2,$3).
                    command.CommandText = "INSERT INTO " + row[0] + " VALUES ("
                        + string.Join(",", Enumerable.Range(1, row.Length - 1).Select(i => "$" + i)) + ")";
                    for (int i = 1; i < row.Length; i++)
                    {
                        command.Parameters.AddWithValue("$" + i, row[i]);
                    }
                    command.ExecuteNonQuery();
                }
            }
            // The SQLite connection above is disposed first; this OracleConnection reopens the
            // same file and registers the functions that the translated queries call.
            return new OracleConnection("Data Source=" + file);
        }

        /// <summary>
        /// Chinese text as the database hands it over: its GB2312 bytes read as ISO-8859-1.
        /// </summary>
        public static string Stored(string text)
        {
            // The facts expect the plain text back in WFACTORY, FFACTORY, COLORDES and
            // COMPOSITION, so they pass only if the query turns this form back.
            return Encoding.GetEncoding("ISO-8859-1").GetString(Encoding.GetEncoding("gb2312").GetBytes(text));
        }

        /// <summary>
        /// A batch: an unchecked stock row of 12.345 m taken in on day; with moved, its receipt; with state,
        /// its ISSUE_GREIGE row and weaving order (ABPERLKZ state); with finished, a finished row of 30 m.
        /// </summary>
        public static IEnumerable<object[]> Batch(string lot, string day, bool moved = true, string state = "J", bool finished = false)
        {
            // Day is the last column; OnlyStockTakenInWithinTheDatesIsListed shows the date range
            // is checked against it.
            yield return new object[] { "WBBST", "00", "K", lot, "1", "A1", "V1", "F1", lot, "HL", "30", "R", "", "N", 12345.0, 0.0, day };
            if (moved)
            {
                // With moved false the batch has no receipt, and
                // BatchWithoutIssueRowIsListedAndBatchWithoutMovementIsLeftOut expects it to drop
                // out of the result.
                yield return new object[] { "WBBEW", "00", "K", lot, "1", "R", "01", "", 12345.0 };
            }
            if (state != null)
            {
                // The weaving order number is built from the lot, e.g. lot 12 gives WB-12-1, the
                // WORDERNO the first fact expects.
                yield return new object[] { "ISSUE_GREIGE", lot, "A1", "V1", "F1", 500.0, "WB-" + lot + "-1", Stored("织造厂"),
                    "FB-7-2", Stored("染整厂"), Stored("大红"), "FA", "FV", "FC" };
                // The order key is "000" plus the lot, e.g. 00012 for lot 12. State J adds the
                // woven remark and state N does not, as RemarkMarksNewBatchesAndWovenOrders
                // expects.
                yield return new object[] { "ABPOS", "WB", "000" + lot, "001", state, 123456.0 };
            }
            if (finished)
            {
                // The first fact expects this row to yield FINISHQTY 1 and FINISHMTR 30.
                yield return new object[] { "WBBST", "00", "F", lot, "1", "A1", "V1", "F1", lot, "HL", "EX", "R", "FB", "N", 0.0, 30000.0, day };
            }
        }

        /// <summary>
        /// Queries as the screen does, into setUI, a new one by default.
        /// </summary>
        public static DataTable Query(OracleConnection connection, string from, string to, INTEXDataSet setUI = null)
        {
            // The parameterless constructor is used, so no Excel agent is created for a query.
            ISSUEGREIGEData data = new ISSUEGREIGEData();
            data.OracleDB = connection;
            // Only the two range fields are set; INVDATE stays null.
            DataTable tableUI = new DataTable("UIData");
            tableUI.Columns.Add("INVDATE", typeof(string));
            tableUI.Columns.Add("WBSRTDATE", typeof(string));
            tableUI.Columns.Add("WBENTDATE", typeof(string));
            DataRow dwUI = tableUI.NewRow();
            dwUI["WBSRTDATE"] = from;
            dwUI["WBENTDATE"] = to;
            setUI = setUI ?? new INTEXDataSet();
            // Clearing before Merge leaves a reused set holding only this query's rows;
            // SecondQueryAfterOneWithoutFinishedRowsFillsTheGrid depends on that.
            setUI.Clear();
            setUI.Merge(data.BuildWBBST(dwUI));
            return setUI.ISSUEGREIGE;
        }

        private static string Text(DataRow row, string column)
        {
            // Convert.ToString gives "" for DBNull, so a null cell compares as the empty string.
            return Convert.ToString(row[column], CultureInfo.InvariantCulture);
        }

        [Fact]
        public void QueryComputesTheBatchesOfTheDates()
        {
            // Lot 12 gets a second stock roll with its own receipt, two more movements on roll 1,
            // and article, composition and price rows for the computed columns.
            List<object[]> rows = Batch("12", "20261201", finished: true).Concat(new[]
            {
                new object[] { "WBBST", "00", "K", "12", "2", "A1", "V1", "F1", "12", "HL", "20", "R", "", "N", 20000.0, 0.0, "20261202" },
                new object[] { "WBBEW", "00", "K", "12", "2", "R", "13", "WB15", 20000.0 },
                new object[] { "WBBEW", "00", "K", "12", "1", "R", "10", "", -1000.0 },
                new object[] { "WBBEW", "00", "K", "12", "1", "R", "13", "WB16", 7000.0 },
                new object[] { "WASTAMM", "00", "FA", "FV", 1500.0, 20.0, 350.0 },
                new object[] { "FABRIC_COMPOSITION", "00", "FA", "FV", "F", Stored("棉100%") },
                new object[] { "ABPR", "FB", "0007", "002", "000", 12500.0 },
            }).ToList();

            DataTable table = Query(Database(rows), "20261201", "20261231");

            // The two stock rolls and the finished row of lot 12 are expected to collapse into one
            // row.
            DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
            string[] expected =
            {
                "ARTICLE=A1-F1-V1", "BATCHNO=12", "MTR=500", "WMTR=1235", "WORDERNO=WB-12-1", "WFACTORY=织造厂",
                "FORDERNO=FB-7-2", "FFACTORY=染整厂", "COLORDES=大红", "BATCHQTY=1", "BATCHMTR=31.345", "FINISHQTY=1",
                "FINISHMTR=30", "UNCHECKEDQTY=1", "UNCHECKEDMTR=12.34", "CHECKEDQTY=1", "CHECKEDMTR=20", "TOTALQTY=2",
                "TOTALMTR=32.34", "REMARK=织造完缸;", "COMPOSITION=棉100%", "WAFBRTL=148-152", "RATE=3.5%", "PRICE=12.5",
            };
            // Comparing name=value strings makes a failure show which column differs.
            Assert.Equal(expected, expected.Select(e => e.Split('=')[0]).Select(c => c + "=" + Text(row, c)));
        }
        private static string[] Lots(DataTable table)
        {
            // Sorting keeps the assertions independent of the query's row order.
            return table.Rows.Cast<DataRow>().Select(row => row["BATCHNO"].ToString()).OrderBy(lot => lot).ToArray();
        }

        [Fact]
        public void RemarkMarksNewBatchesAndWovenOrders()
        {
            // Both lots are taken in on the only day queried; only lot 22's weaving order has
            // state N.
            DataTable table = Query(Database(Batch("21", "20261201").Concat(Batch("22", "20261201", state: "N"))), "20261201", "20261201");

            Assert.Equal(new[] { "21", "22" }, Lots(table));
            Assert.Equal(new[] { "新缸;织造完缸;", "新缸;" }, table.Rows.Cast<DataRow>().OrderBy(row => row["BATCHNO"]).Select(row => row["REMARK"]));
        }

        [Fact]
        public void BatchWithoutIssueRowIsListedAndBatchWithoutMovementIsLeftOut()
        {
            // Lot 31 has no ISSUE_GREIGE or ABPOS row; lot 32 has no WBBEW row.
            DataTable table = Query(Database(Batch("31", "20261201", state: null).Concat(Batch("32", "20261201", moved: false))), "20261201", "20261201");

            DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal("31", row["BATCHNO"]);
            Assert.Equal("", row["WORDERNO"]);
            Assert.Equal("新缸;", row["REMARK"]);
            // Through Text, a null and an empty CHECKEDMTR both read as "".
            Assert.Equal("", Text(row, "CHECKEDMTR"));
            Assert.Equal("1", Text(row, "TOTALQTY"));
        }

        [Fact]
        public void SecondQueryAfterOneWithoutFinishedRowsFillsTheGrid()
        {
            // Lot 61 has no finished row and lies in the first range; lot 62 has one and lies only
            // in the second.
            OracleConnection connection = Database(Batch("61", "20261201").Concat(Batch("62", "20261202", finished: true)));
            INTEXDataSet setUI = new INTEXDataSet();
            Query(connection, "20261201", "20261201", setUI);

            // The same setUI is passed again, so this checks that the earlier merge does not block
            // this one.
            DataTable table = Query(connection, "20261202", "20261202", setUI);

            Assert.Equal(new[] { "62" }, Lots(table));
            Assert.Equal("1", Text(table.Rows[0], "FINISHQTY"));
        }

        [Fact]
        public void OnlyStockTakenInWithinTheDatesIsListed()
        {
            // The stock days fall one day before the range, on its first day, on its last day and
            // one day after, so both bounds are expected to be inclusive.
            DataTable table = Query(Database(Batch("41", "20261130").Concat(Batch("42", "20261201")).Concat(Batch("43", "20261215"))
                .Concat(Batch("44", "20261216"))), "20261201", "20261215");

            Assert.Equal(new[] { "42", "43" }, Lots(table));
        }
    }
}
