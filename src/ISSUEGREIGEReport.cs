/*
 * Writes the ISSUEGREIGE table into a new sheet created from a fixed Excel template. The
 * constructor fixes the column order. WriteExcelReport opens the template, creates a dated
 * workbook and sheet, and fills rows from the third row down. It then hands off to BaseReport,
 * which uses PrintType and exAgent; both must be set beforehand.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Data;
using System.Data.OracleClient;
using ReflectionStudio.Core.Events;
using ReflectionStudio.Core.Database;


#endregion

namespace WPFExcelReport
{
    /// <summary>
    /// 出坯计划
    /// </summary>
    public class ISSUEGREIGEReport : BaseReport
    {
        string strCompany = "ZENVAREL";
        string strExcelFile = "";
        string sheetName = "";
        string Standard = "ISSUEGREIGE";

        string filePath = "C:\\intex.w\\Report\\ZENVAREL\\ZENVARELPlanningReport.xls";

        public ISSUEGREIGEReport() : base() { }

        /// <summary>
        /// Reads the "Company" and "ExcelFile" keys, and a missing key throws here. The order of
        /// the columns list added below is the order of the Excel columns.
        /// </summary>
        public ISSUEGREIGEReport(Dictionary<string, object> dicParamater)
            : base(dicParamater)
        {
            strCompany = dicParamater["Company"].ToString().Trim();
            strExcelFile = dicParamater["ExcelFile"].ToString().Trim();
            strExcelFile = "ZENVAREL\\ZENVARELPlanningReport.xls";

            // ARTICLE fills column 1 and each following name the next column, through REMARK in
            // column 26. Every name must exist in the ISSUEGREIGE table.
            columns.Add("ARTICLE");
            columns.Add("BATCHNO");
            columns.Add("MTR");
            columns.Add("WMTR");
            columns.Add("WORDERNO");
            columns.Add("WFACTORY");
            columns.Add("FORDERNO");
            columns.Add("FFACTORY");
            columns.Add("COLORDES");
            columns.Add("COMPOSITION");
            columns.Add("WAFBRTL");
            columns.Add("JS");
            columns.Add("WS");
            columns.Add("RATE");
            columns.Add("PRICE");
            columns.Add("BATCHQTY");
            columns.Add("BATCHMTR");
            columns.Add("FINISHQTY");
            columns.Add("FINISHMTR");
            columns.Add("UNCHECKEDQTY");
            columns.Add("UNCHECKEDMTR");
            columns.Add("CHECKEDQTY");
            columns.Add("CHECKEDMTR");
            columns.Add("TOTALQTY");
            columns.Add("TOTALMTR");
            columns.Add("REMARK");
        }

        /// <summary>
        /// x counts rows and y counts columns. Each data row restarts at yStart, and x advances
        /// once per row.
        /// </summary>
        public void FillInExcelData(ArrayList columns, DataSet setSoruce, int xStart = 2, int yStart = 1)
        {
            try
            {
                int x = xStart;
                int y = yStart;
                DataTable table = setSoruce.Tables["ISSUEGREIGE"];
                foreach (DataRow row in table.Rows)
                {
                    y = yStart;
                    foreach (string column in columns)
                    {
                        // For example, with xStart 3 and yStart 1, the second data row's WMTR
                        // value goes to cell (4, 4). If an exception occurs mid-fill, the cells
                        // already written stay in place.
                        exAgent.SetCellValue(x, y, row[column].ToString());
                        y++;
                    };
                    x++;
                };
            }
            catch (Exception ex)
            {
                ReflectionStudio.Core.Events.Tracer.Error(ex.StackTrace, ex);
            };
        }

        public override void WriteExcelReport(string fileType)
        {
            string sCompany = "";
            string sDate = "";
            string sheetName = "ISSUEGREIGE";

            strExcelFile = "ZENVAREL\\ZENVARELPlanningReport.xls";
            // These locals shadow the fields of the same names, so the template path is fixed
            // here.
            string filePath = "C:\\intex.w\\Report\\" + strExcelFile;

            exAgent.Open(filePath);

            exAgent.Company = strCompany;
            exAgent.strExcelFile = strExcelFile;

            // The new workbook name ends in the current year plus a two-digit month and two-digit
            // day. The sheet stamp is the short time with its colons removed, for example "14:05"
            // becomes "1405".
            string newDate = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");
            sCompany = String.Concat("Planning\\", "后整理\\发坯计划报表", newDate, ".xls");
            sDate = DateTime.Now.ToShortTimeString().Replace(":", "");

            exAgent.CreateNewSheet(sCompany, sheetName, sDate);

            // Data starts at row 3 in column 1, which leaves the rows above it for the template's
            // headings.
            FillInExcelData(columns, dsSource, 3, 1);

            // BaseReport runs last, after the sheet has been filled.
            base.WriteExcelReport(fileType);
        }
    }
}
