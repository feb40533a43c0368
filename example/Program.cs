using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.IO;
using System.Windows;
using ReflectionStudio.Core;

namespace WPFExcelReport.Example
{
    /// <summary>
    /// The start: does the host program's part for the 出坯计划 screen and no more. The one argument is the
    /// connection string, by default a SQLite file report.db beside the program.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            OracleConnection OracleDB = new OracleConnection(args.Length > 0 ? args[0]
                : "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "report.db"));
            Dictionary<string, object> dicParamater = new Dictionary<string, object>
            {
                { "OracleDB", OracleDB },
                { "proxy", new IntexReptServBLClient() },
                { "Company", "ZENVAREL" },
                { "ExcelFile", "ZENVAREL\\ZENVARELPlanningReport.xls" },
            };
            ISSUEGREIGE screen = new ISSUEGREIGE();
            screen.SetUp(dicParamater);
            new Application().Run(new Window { Title = screen.Title, Content = screen });
        }
    }
}
