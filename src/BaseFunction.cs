using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using ReflectionStudio.Core;
using ExcelX.ExcelLib;

namespace WPFExcelReport
{
    /// <summary>
    /// Base of the report screens' data classes: the connection, the query helpers and the Excel agent.
    /// </summary>
    public class BaseFunction
    {
        public OracleConnection OracleDB;
        public IntexReptServBLClient proxy;
        public OracleCommand orlReadCommand;
        public DataSet dsResult;
        public ExcelAgent exAgent;
        public Dictionary<string, object> DicGlobalPara;
        public string ABPOS = "";

        public BaseFunction() { }

        public BaseFunction(Dictionary<string, object> DicGlobalPara)
        {
            this.DicGlobalPara = DicGlobalPara;
            exAgent = new ExcelAgent();
        }

        /// <summary>
        /// The last length characters of text, e.g. Right("003", 2) gives "03"; a shorter text comes back whole.
        /// </summary>
        public string Right(string text, int length)
        {
            return text.Length > length ? text.Substring(text.Length - length) : text;
        }

        /// <summary>
        /// Readies a fresh result for the edits per row: null cells of text columns become the empty
        /// string; numbers stay as they came.
        /// </summary>
        public void SetDefault(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (column.DataType == typeof(string) && row.IsNull(column))
                    {
                        row[column] = "";
                    }
                }
            }
        }

        /// <summary>
        /// Runs the command on the connection that made it and returns the filled DataSet; callers
        /// catch and trace.
        /// </summary>
        public DataSet Connect2Proxy(OracleCommand command)
        {
            DataSet result = new DataSet();
            new OracleDataAdapter(command).Fill(result);
            return result;
        }
    }
}
