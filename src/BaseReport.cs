using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ReflectionStudio.Core.Events;
using ExcelX.ExcelLib;

namespace WPFExcelReport
{
    /// <summary>
    /// Base of the Excel reports: the columns, the rows and how the filled workbook ends.
    /// </summary>
    public class BaseReport
    {
        public ArrayList columns = new ArrayList();
        public DataSet dsSource;
        public string PrintType;
        public ExcelAgent exAgent;

        public BaseReport() { }

        public BaseReport(Dictionary<string, object> dicParamater) { }

        /// <summary>
        /// The end of every report once its sheet is filled: the workbook is saved, then "DirectPrint"
        /// prints it and "OpenExcel" shows it in Excel; "JustExcel" leaves the saved file.
        /// </summary>
        public virtual void WriteExcelReport(string fileType)
        {
            try
            {
                exAgent.Save();
                if (PrintType == "DirectPrint")
                {
                    exAgent.PrintOut();
                }
                if (PrintType == "OpenExcel")
                {
                    ((Microsoft.Office.Interop.Excel._Application)exAgent._app).Visible = true;
                }
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }
    }
}
