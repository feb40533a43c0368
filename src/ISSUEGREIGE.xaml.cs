/*
 * Runs the greige issue planning window. SetUp takes the Oracle connection and proxy from the
 * parameter dictionary and pre-fills the date boxes. Window_Loaded creates the criteria row, and
 * the query button builds date strings from the year, month and day boxes into that row.
 * ISSUEGREIGEData then returns a DataSet, which is merged into the window's INTEXDataSet resource.
 * The report, print and preview buttons pass that same resource to ISSUEGREIGEReport, which writes
 * it to Excel, so a query should run before any export.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Data.OracleClient;
using ReflectionStudio.Components.UserControls;
using ReflectionStudio.Core;
using ReflectionStudio.Core.Events;
using ReflectionStudio.Core.Database;
using ReflectionStudio.Core.Helpers;
using System.Windows.Markup;

namespace WPFExcelReport
{
    /// <summary>
    /// 出坯计划
    /// </summary>
    public partial class ISSUEGREIGE : DocumentBase
    {
        //==== connect database =====
        public OracleConnection OracleDB;
        public IntexReptServBLClient proxy;
        private Dictionary<string, object> dicParamater;
        public System.Data.DataSet setResult;
        /// <summary>
        /// m_Data runs the grid queries. m_DataX is created anew on each export, and only its Excel
        /// agent is used.
        /// </summary>
        private ISSUEGREIGEData m_Data;
        private ISSUEGREIGEData m_DataX;
        private DataRow dwUI;
        private ISSUEGREIGEReport m_rpt;
        private bool flagstartmtr;
        private ExcelX.ExcelLib.ExcelAgent m_exAgent;
        /// <summary>
        /// Schema holder for the query criteria. dwUI is created from it but never added to its
        /// Rows, so it works only as a detached parameter bag.
        /// </summary>
        DataTable tableUI;
        private string LASTINVDATE;
        private DatePicker dateChooser;
        public ISSUEGREIGE()
        {
            InitializeComponent();
            this.Name = "出坯计划";
            Title = "出坯计划";
        }

        /// <summary>
        /// Looked up in the window resources on every access. The query result and the report
        /// source are therefore the same INTEXDataSet instance.
        /// </summary>
        public INTEXDataSet setUI { get { return (INTEXDataSet)this.TryFindResource("iNTEXDataSet"); } }
        private int ThreadCount = 0;
        private int finishedcount = 0;
        private int totalrecord = 0;
        public OracleCommand orlReadCommand = new OracleCommand();
        private DataSet setANINFOR = new DataSet();

        /// <summary>
        /// The dictionary must hold "OracleDB" and "proxy" of the expected types. A missing key or
        /// a failed cast is caught and traced, and the window is then left without a connection.
        /// </summary>
        public override void SetUp(Dictionary<string, object> dicParamater)
        {
            try
            {
                base.SetUp(dicParamater);
                InitializeComponent();
                this.dicParamater = dicParamater;
                OracleDB = (OracleConnection)dicParamater["OracleDB"];
                proxy = (IntexReptServBLClient)dicParamater["proxy"];
                orlReadCommand = OracleDB.CreateCommand();
                orlReadCommand.Parameters.Add("OrdNum", OracleType.NVarChar).Value = String.Empty;
                m_Data = new ISSUEGREIGEData();
                m_Data.OracleDB = OracleDB;
                m_Data.proxy = proxy;
                tableUI = new DataTable("UIData");
                tableUI.Columns.Add("INVDATE", typeof(string));
                tableUI.Columns.Add("WBSRTDATE", typeof(string));
                tableUI.Columns.Add("WBENTDATE", typeof(string));
                // The default range runs from 60 days before now through today, so both ends are
                // filled in before the first query.
                DateTime dtCurrent = DateTime.Now.AddDays(-60);
                txtBMONTH.Text = m_Data.Right("00" + dtCurrent.Month.ToString(), 2);
                txtBYEAR.Text = dtCurrent.Year.ToString();
                txtBDAY.Text = dtCurrent.Day.ToString();
                txtEMONTH.Text = m_Data.Right("00" + DateTime.Now.Month.ToString(), 2);
                txtEYEAR.Text = DateTime.Now.Year.ToString();
                txtEDAY.Text = DateTime.Now.Day.ToString();
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        /// <summary>
        /// Depends on Window_Loaded having created dwUI. Before that, the assignments below throw,
        /// and the exception is caught and traced.
        /// </summary>
        private void btnQuery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                setUI.Clear();
                setUI.AcceptChanges();
                string BYEAR = txtBYEAR.Text.ToString();
                string BMONTH = m_Data.Right("00" + txtBMONTH.Text.ToString(), 2);
                string BDAY = m_Data.Right("00" + txtBDAY.Text.ToString(), 2);
                string EYEAR = txtEYEAR.Text.ToString();
                string EMONTH = m_Data.Right("00" + txtEMONTH.Text.ToString(), 2);
                string EDAY = m_Data.Right("00" + txtEDAY.Text.ToString(), 2);
                // Year is used as typed, while month and day are zero-padded. For example, month 7
                // and day 5 add "0705" after the year, giving the eight-character string
                // GetRawData compares against WBBEINDAT. Padding an already two-character value
                // again leaves it unchanged.
                string BDATE = BYEAR + m_Data.Right("00" + BMONTH, 2) + m_Data.Right("00" + BDAY.ToString().Trim(), 2);
                string EDATE = EYEAR + m_Data.Right("00" + EMONTH, 2) + m_Data.Right("00" + EDAY.ToString().Trim(), 2);
                dwUI["WBSRTDATE"] = BDATE;
                dwUI["WBENTDATE"] = EDATE;

                using (new LongOperation(this, "读取符合条件的记录"))
                {
                    // BuildWBBST reads only WBSRTDATE and WBENTDATE from dwUI.
                    setResult = m_Data.BuildWBBST(dwUI);
                    setUI.Clear();
                    // Clearing first keeps rows from an earlier query from surviving the merge.
                    setUI.Merge(setResult);
                }
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                dateChooser = (DatePicker)base.FindName("DateChooser");
                
                // Created here rather than in SetUp, so queries work only after the window has
                // loaded.
                dwUI = tableUI.NewRow();

                if (setUI != null)
                {
                }
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        public void ItemsControls_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView rvData = null;
            try
            {
                ItemsControl control = sender as ItemsControl;
                System.ComponentModel.ICollectionView collection = System.Windows.Data.CollectionViewSource.GetDefaultView(control.ItemsSource);
                if (e.AddedItems.Count > 0)
                {
                    // The as cast leaves rvData null when the selected item is not a DataRowView.
                    rvData = e.AddedItems[0] as DataRowView;
                }
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        private void Date_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void btnReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string PrintType = "JustExcel";
                GenerateReport(PrintType);
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        /// <summary>
        /// Unlike btnReport_Click, this handler has no try/catch, so report errors propagate to the
        /// caller.
        /// </summary>
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            string PrintType = "DirectPrint";
            GenerateReport(PrintType);
        }

        private void btnPrintPreview_Click(object sender, RoutedEventArgs e)
        {
            string PrintType = "OpenExcel";
            GenerateReport(PrintType);
        }

        /// <summary>
        /// Builds a fresh data object and report for each call. The report reads setUI as it is at
        /// that moment, so it exports whatever the last query merged.
        /// </summary>
        public void GenerateReport(string PrintType)
        {
            Process[] xlsProcess = Process.GetProcessesByName("EXCEL");

            using (new LongOperation(this, "读取符合条件的记录"))
            {
                m_DataX = new ISSUEGREIGEData(dicParamater);
                ((Microsoft.Office.Interop.Excel._Application)m_DataX.exAgent._app).Visible = false;
                m_DataX.OracleDB = OracleDB;
                m_DataX.proxy = proxy;
                m_rpt = new ISSUEGREIGEReport(dicParamater);
                m_rpt.dsSource = setUI;
                m_rpt.PrintType = PrintType;
                // The report writes through the agent owned by m_DataX.
                m_rpt.exAgent = m_DataX.exAgent;
                m_rpt.WriteExcelReport("EXCEL");
            }
        }

        private void txt_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            TextBox txt = sender as TextBox;
        }

        private void btnRegenerateLastInv_Click(object sender, RoutedEventArgs e)
        {
            flagstartmtr = true;
            // Passes null sender and args, which btnQuery_Click does not read.
            btnQuery_Click(null, null);
            flagstartmtr = false;
        }

        private void SUMDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

    }
}
