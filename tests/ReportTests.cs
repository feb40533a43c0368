/*
 * Writes the planning workbook from two queried batches under each print type, then reads the
 * saved .xls back with NPOI to check the title, header, data rows, visibility and printed output.
 * Write clears the output folder, queries through QueryTests, gives an ISSUEGREIGEReport the data
 * object's Excel agent, calls WriteExcelReport and expects exactly one .xls. One fact pins
 * DateTime.Now with a Harmony prefix to check the stamp in the file name; another inserts a column
 * that the table lacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using HarmonyLib;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using ReflectionStudio.Core;
using WPFExcelReport;
using Xunit;

namespace WPFExcelReport.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// The folder the written workbooks land in under the base directory.
        /// </summary>
        private static readonly string Planning = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "intex.w", "Report", "Planning");

        /// <summary>
        /// Queries two batches, then writes the report of them as GenerateReport does; change may alter the
        /// report before it is written. Returns the report, the queried rows and the written workbook's path.
        /// </summary>
        private static (ISSUEGREIGEReport, DataTable, string) Write(string printType, Action<ISSUEGREIGEReport> change = null)
        {
            // Clearing the folder first lets the single-file assertion in Write see only this
            // run's workbook.
            if (Directory.Exists(Planning))
            {
                Directory.Delete(Planning, true);
            }
            DataTable table = QueryTests.Query(QueryTests.Database(QueryTests.Batch("51", "20261201").Concat(QueryTests.Batch("52", "20261201"))),
                "20261201", "20261201");
            Dictionary<string, object> dicParamater = new Dictionary<string, object>
            {
                { "OracleDB", null }, { "proxy", new IntexReptServBLClient() }, { "Company", "ZENVAREL" },
                { "ExcelFile", "ZENVAREL\\ZENVARELPlanningReport.xls" },
            };
            // The data object creates the ExcelAgent that the report borrows. Visible is reset so
            // that only OpenExcel can make it true.
            ISSUEGREIGEData m_DataX = new ISSUEGREIGEData(dicParamater);
            ((Microsoft.Office.Interop.Excel._Application)m_DataX.exAgent._app).Visible = false;
            ISSUEGREIGEReport m_rpt = new ISSUEGREIGEReport(dicParamater);
            m_rpt.dsSource = table.DataSet;
            m_rpt.PrintType = printType;
            m_rpt.exAgent = m_DataX.exAgent;
            change?.Invoke(m_rpt);
            m_rpt.WriteExcelReport("EXCEL");
            // Assert.Single fails when no workbook was written or an older one survived.
            return (m_rpt, table, Assert.Single(Directory.GetFiles(Planning, "*.xls", SearchOption.AllDirectories)));
        }

        private static ISheet Sheet(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                // NPOI reads the whole file in the constructor, so the sheet stays usable after
                // the stream is closed.
                return new HSSFWorkbook(stream).GetSheet("ISSUEGREIGE");
            }
        }

        private static string[] Cells(IRow row)
        {
            // StringCellValue needs text cells; SetCellValue writes every cell as a string.
            return row.Cells.Select(cell => cell.StringCellValue).ToArray();
        }

        private static string[] Values(DataRow row, IEnumerable<object> columns)
        {
            // The expected cells are each column's ToString, so a DBNull column expects "".
            return columns.Select(column => row[(string)column].ToString()).ToArray();
        }

        [Fact]
        public void JustExcelWritesEveryRowFromRow3UnderTheTemplate()
        {
            (ISSUEGREIGEReport report, DataTable table, string file) = Write("JustExcel");

            // The file name must start with the report name followed by today's date as yyyyMMdd.
            Assert.StartsWith("发坯计划报表" + DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(file));
            ISheet sheet = Sheet(file);
            // Row 0 holds the template's title and row 1 the column names; data starts at row
            // index 2, so two batches end at LastRowNum 3.
            Assert.Equal("出坯计划", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(report.columns.Cast<string>(), Cells(sheet.GetRow(1)));
            Assert.Equal(3, sheet.LastRowNum);
            Assert.Equal(Values(table.Rows[0], report.columns.Cast<object>()), Cells(sheet.GetRow(2)));
            Assert.Equal(Values(table.Rows[1], report.columns.Cast<object>()), Cells(sheet.GetRow(3)));
            Assert.False(((Microsoft.Office.Interop.Excel._Application)report.exAgent._app).Visible);
            Assert.Empty(Directory.GetFiles(Planning, "*.prn", SearchOption.AllDirectories));
        }

        [Fact]
        public void ReportDateHasTwoDigitsForTheMonthAndTheDay()
        {
            Harmony harmony = new Harmony(nameof(ReportDateHasTwoDigitsForTheMonthAndTheDay));
            // The prefix replaces the DateTime.Now getter, so every read of the time during Write
            // gets one fixed value.
            harmony.Patch(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.Now)), new HarmonyMethod(typeof(ReportTests), nameof(January11)));
            string file;
            try
            {
                file = Write("JustExcel").Item3;
            }
            finally
            {
                // Unpatching in finally keeps a failed write from leaving DateTime.Now pinned for
                // other tests.
                harmony.UnpatchAll(harmony.Id);
            }

            // Unpadded, 2027-01-11 and 2027-11-01 both gave 2027111.
            Assert.StartsWith("发坯计划报表20270111", Path.GetFileName(file));
        }

        private static bool January11(ref DateTime __result)
        {
            __result = new DateTime(2027, 1, 11, 10, 0, 0);
            // Returning false makes Harmony skip the real getter and use __result.
            return false;
        }

        [Fact]
        public void DirectPrintPrintsTheSheet()
        {
            (ISSUEGREIGEReport report, DataTable table, string file) = Write("DirectPrint");

            // PrintOut writes one tab-joined line per sheet row, so four lines are the title, the
            // header and the two batches.
            string[] printed = File.ReadAllLines(Path.ChangeExtension(file, ".prn"));
            Assert.Equal(4, printed.Length);
            Assert.Equal("出坯计划", printed[0]);
            Assert.Equal(string.Join("\t", report.columns.Cast<string>()), printed[1]);
            Assert.Equal(string.Join("\t", Values(table.Rows[1], report.columns.Cast<object>())), printed[3]);
        }

        [Fact]
        public void OpenExcelShowsTheWrittenWorkbook()
        {
            (ISSUEGREIGEReport report, DataTable table, string file) = Write("OpenExcel");

            // Only OpenExcel sets Visible; the workbook is still saved first.
            Assert.True(((Microsoft.Office.Interop.Excel._Application)report.exAgent._app).Visible);
            Assert.Equal(3, Sheet(file).LastRowNum);
        }

        [Fact]
        public void ColumnTheTableLacksEndsTheFillAndKeepsTheCellsWritten()
        {
            (ISSUEGREIGEReport report, DataTable table, string file) = Write("JustExcel", r => r.columns.Insert(2, "MISSING"));

            ISheet sheet = Sheet(file);
            // With MISSING at index 2, the first data row keeps ARTICLE and BATCHNO, and no second
            // data row is written.
            Assert.Equal(Values(table.Rows[0], new object[] { "ARTICLE", "BATCHNO" }), Cells(sheet.GetRow(2)));
            Assert.Null(sheet.GetRow(3));
        }
    }
}
