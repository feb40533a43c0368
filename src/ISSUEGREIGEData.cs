/*
 * Gathers the greige issue plan rows for a date range. BuildWBBST wraps GetRawData between start
 * and finish status events. GetRawData runs one aggregate query over piece stock, movements and
 * the ISSUE_GREIGE table, then re-decodes three text columns for each result row. It then runs
 * three single-row lookups: GetREMARK1 for order remarks and planned quantity, GetWASTAMM for
 * fabric width, rate and composition, and GetABPR for price. These lookups share the inherited
 * orlReadCommand and dsResult fields, so they must run one at a time. Errors are traced and yield
 * an empty or partly filled DataSet rather than an exception.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Windows.Controls;
using ReflectionStudio.Core.Events;
using ReflectionStudio.Core.Database;
using ReflectionStudio.Core.Helpers;
using ExcelX.ExcelLib;
using System.Linq;

namespace WPFExcelReport
{
    /// <summary>
    /// 出坯计划
    /// </summary>
    public class ISSUEGREIGEData : BaseFunction
    {
        public int ThreadCount;
        private string OrderNum;
        private string TrisInclude = "";

        public ISSUEGREIGEData() : base() { this.BuildTrisList(); }
        public ISSUEGREIGEData(Dictionary<string, object> DicGlobalPara) : base(DicGlobalPara) { }

        private void BuildTrisList()
        {
        }

        /// <summary>
        /// Expects dwABPOS to carry WBSRTDATE and WBENTDATE. Returns a DataSet whose single table
        /// is named ISSUEGREIGE, or an empty DataSet if the query returned no table or failed.
        /// </summary>
        public DataSet GetRawData(DataRow dwABPOS)
        {
            DataSet setAIM08T = new DataSet();
            DataSet setRAWAIM08T = new DataSet();
            DataSet setPLANWB = new DataSet();
            DataSet setRAWPLANWB = new DataSet();
            DataTable distable = null;
            string BDATE = dwABPOS["WBSRTDATE"].ToString().Trim();
            string EDATE = dwABPOS["WBENTDATE"].ToString().Trim();
            try
            {
                // retrieve data from data base
                OracleCommand orlReadCommand = OracleDB.CreateCommand();
                // Yields one row per article key and batch. Pieces qualify with WBBWAKZ 'R',
                // WBBVERSANDKZ 'N', positive WBBISTKLG, store 20 or 30, and entry date in the
                // range. The join to movement aggregate C is inner, so batches without a
                // qualifying movement are dropped; ISSUE_GREIGE and finished aggregate D are
                // outer-joined. Each correlated SELECT 1 yields 1 or null per piece, so its SUM
                // counts pieces at HL/30 or HL/20. Lengths are divided by 1000 and truncated, for
                // example 12345 becomes 12.34. BATCHQTY adds 1 for each non-negative movement and
                // subtracts 1 for each negative one.
                orlReadCommand.CommandText = @"SELECT ARTICLE,BATCHNO,MTR,0 as WMTR,WORDERNO,WFACTORY,FORDERNO,FFACTORY,COLORDES,
                      BATCHQTY,BATCHMTR,FINISHQTY,FINISHMTR,UNCHECKEDQTY,UNCHECKEDMTR,CHECKEDQTY,CHECKEDMTR,
                      (NVL(UNCHECKEDQTY,0) + NVL(CHECKEDQTY,0)) AS TOTALQTY,
                      (NVL(UNCHECKEDMTR,0) + NVL(CHECKEDMTR,0)) AS TOTALMTR,
                      '' AS REMARK,FART,FVAR,FCOLOR,'' AS COMPOSITION,'' AS WAFBRTL,
                      '' AS JS,'' AS WS,'' AS PRICE,'' AS RATE
                      FROM
                      (select TRIM(A.WBBART)||'-'||TRIM(A.WBBFARBE)||'-'||A.WBBVAR AS ARTICLE,
                       TRIM(A.WBBDPART) AS BATCHNO,
                       B.MTR,B.WORDERNO,B.WFACTORY,B.FORDERNO,B.FFACTORY,B.COLORDES,
                       FART,FVAR,FCOLOR,C.BATCHQTY,C.BATCHMTR,D.FINISHQTY,D.FINISHMTR,
                       SUM((SELECT 1 FROM WBBST C WHERE A.WBBMANDANT = C.WBBMANDANT
                        AND A.WBBRWKRS = C.WBBRWKRS AND A.WBBRWLFD = C.WBBRWLFD AND A.WBBPOS = C.WBBPOS
                        AND C.WBBLO='HL' AND C.WBBLB = '30')) AS UNCHECKEDQTY,
                       TRUNC(SUM((SELECT C.WBBISTKLG/1000 FROM WBBST C WHERE A.WBBMANDANT = C.WBBMANDANT
                        AND A.WBBRWKRS = C.WBBRWKRS AND A.WBBRWLFD = C.WBBRWLFD AND A.WBBPOS = C.WBBPOS
                        AND C.WBBLO='HL' AND C.WBBLB = '30')),2) AS UNCHECKEDMTR,
                       SUM((SELECT 1 FROM WBBST C WHERE A.WBBMANDANT = C.WBBMANDANT
                        AND A.WBBRWKRS = C.WBBRWKRS AND A.WBBRWLFD = C.WBBRWLFD AND A.WBBPOS = C.WBBPOS
                        AND C.WBBLO='HL' AND C.WBBLB = '20')) AS CHECKEDQTY,
                       TRUNC(SUM((SELECT C.WBBISTKLG/1000 FROM WBBST C WHERE A.WBBMANDANT = C.WBBMANDANT
                        AND A.WBBRWKRS = C.WBBRWKRS AND A.WBBRWLFD = C.WBBRWLFD AND A.WBBPOS = C.WBBPOS
                        AND C.WBBLO='HL' AND C.WBBLB = '20')),2) AS CHECKEDMTR
                       from wbbst a,ISSUE_GREIGE B,
                       (SELECT C.WBBMANDANT,C.WBBART,C.WBBVAR,C.WBBFARBE,C.WBBDPART,
                        SUM(B.WBEWMTR/1000)  AS BATCHMTR,
                        SUM(CASE WHEN B.WBEWMTR <0 THEN -1 ELSE 1 END ) AS BATCHQTY 
                        FROM WBBEW B,WBBST C
                        WHERE C.WBBMANDANT = B.WBEWMANDANT AND C.WBBRWKRS = B.WBEWRWKRS
                        AND C.WBBRWLFD = B.WBEWRWLFD AND C.WBBPOS = B.WBEWPOS
                        AND B.WBEWWAKZ  = 'R'
                        AND (B.WBEWBS IN ('01','10','11') OR (B.WBEWBS = '13' AND trim(B.WBEWFC) = 'WB15'))
                        GROUP BY C.WBBMANDANT,C.WBBART,C.WBBVAR,C.WBBFARBE,C.WBBDPART) C,
                       (SELECT D.WBBMANDANT,D.WBBART,D.WBBVAR,D.WBBFARBE,D.WBBDPART,
                        SUM(D.WBBSSTKLG/1000)  AS FINISHMTR,COUNT(1) AS FINISHQTY FROM WBBST D
                        WHERE D.WBBWAKZ = 'R' AND D.WBBLO = 'HL' AND D.WBBLB ='EX' AND D.WBBAUFKRS IN ('FB','FS')
                        GROUP BY D.WBBMANDANT,D.WBBART,D.WBBVAR,D.WBBFARBE,D.WBBDPART) D
                       WHERE TRIM(A.WBBDPART) = B.SIZINGLOT(+)
                       AND A.WBBART = B.ABPART(+) AND A.WBBVAR = B.ABPVAR(+)
                       AND A.WBBFARBE = B.ABPFARBE(+) 
                       AND A.WBBMANDANT = C.WBBMANDANT
                       AND A.WBBART = C.WBBART AND A.WBBVAR = C.WBBVAR
                       AND A.WBBFARBE = C.WBBFARBE AND A.WBBDPART = C.WBBDPART
                       AND A.WBBMANDANT = D.WBBMANDANT(+) AND A.WBBART = D.WBBART(+)
                       AND A.WBBVAR = D.WBBVAR(+) AND A.WBBFARBE = D.WBBFARBE(+)
                       AND A.WBBDPART = D.WBBDPART(+)
                       AND A.WBBWAKZ = 'R' AND A.WBBVERSANDKZ = 'N'
                       AND A.WBBISTKLG > 0 AND A.WBBLB IN ('20','30')
                       AND A.WBBEINDAT >=:BDATE AND A.WBBEINDAT <=:EDATE
                       GROUP BY TRIM(A.WBBART)||'-'||TRIM(A.WBBFARBE)||'-'||A.WBBVAR,
                       TRIM(A.WBBDPART),B.MTR,B.WORDERNO,B.WFACTORY,B.FORDERNO,B.FFACTORY,B.COLORDES,
                       C.BATCHQTY,C.BATCHMTR,D.FINISHQTY,D.FINISHMTR,FART,FVAR,FCOLOR
                      ) ";
                // Bound by name to :BDATE and :EDATE, and both ends of the range are inclusive.
                orlReadCommand.Parameters.Add("BDATE", OracleType.NVarChar).Value = BDATE;
                orlReadCommand.Parameters.Add("EDATE", OracleType.NVarChar).Value = EDATE;

                setRAWPLANWB = Connect2Proxy(orlReadCommand);
              
                if (setRAWPLANWB.Tables.Count > 0)
                {
                    distable = setRAWPLANWB.Tables[0];
                    // ISSUEGREIGEReport.FillInExcelData looks the table up by this exact name.
                    distable.TableName = "ISSUEGREIGE";
                    SetDefault(distable);
                    string columnName;
                    string temp;
                    List<DataRow> invalidRecords = new List<DataRow>();
                    foreach (DataRow dw in distable.Rows)
                    {
                        columnName = "WFACTORY";
                        // Each character is mapped back to one byte via ISO-8859-1, and those
                        // bytes are decoded as GB2312, so two such characters can become one
                        // Chinese character.
                        byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dw[columnName].ToString().Trim());
                        temp = Encoding.GetEncoding("gb2312").GetString(bytes);
                        dw[columnName] = temp;
                        columnName = "FFACTORY";
                        bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dw[columnName].ToString().Trim());
                        temp = Encoding.GetEncoding("gb2312").GetString(bytes);
                        dw[columnName] = temp;
                        columnName = "COLORDES";
                        bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dw[columnName].ToString().Trim());
                        temp = Encoding.GetEncoding("gb2312").GetString(bytes);
                        dw[columnName] = temp;

                        // Three extra queries run per row, so N rows cost 3N more round trips.
                        // GetREMARK1 comes first, and it both sets and appends to REMARK.
                        GetREMARK1(dw);
                        GetWASTAMM(dw);
                        GetABPR(dw);
                    }
                    setRAWAIM08T.Merge(setRAWPLANWB);
                }                
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
            // On failure the catch above leaves this empty, so callers get an empty DataSet rather
            // than an exception.
            return setRAWAIM08T;
        }

        /// <summary>
        /// Fills WAFBRTL, RATE and COMPOSITION from WASTAMM joined to FABRIC_COMPOSITION type 'F',
        /// matched on the row's trimmed FART and FVAR. If nothing matches, those columns keep the
        /// empty values from GetRawData.
        /// </summary>
        private void GetWASTAMM(DataRow dwABPOS)
        {
            string tablename = "WASTAMM";
            try
            {
                orlReadCommand = OracleDB.CreateCommand();
                // WAFBRTL becomes a range string. For example, WAFBRTL 1500 and WAFBRTLT 20 give
                // "148-152". WALAEAEND 350 gives "3.5%".
                orlReadCommand.CommandText = @"SELECT distinct A.WAART,A.WAVAR,
                 ((A.WAFBRTL - A.WAFBRTLT) * 0.1)||'-'||((A.WAFBRTL + A.WAFBRTLT)*0.1) AS WAFBRTL,
                 A.WALAEAEND/100||'%' AS WALAEAEND,B.COMPOSITION
                 FROM WASTAMM A,FABRIC_COMPOSITION B
                 WHERE A.WAMANDANT = B.STUELIMANDANT AND A.WAART = B.WAART AND A.WAVAR = B.WAVAR
                 AND trim(A.WAART) = :WAART AND TRIM(A.WAVAR)=:WAVAR AND trim(B.TYPE) = 'F' ";
                orlReadCommand.Parameters.Add("WAART", OracleType.NVarChar).Value = dwABPOS["FART"].ToString().Trim();
                orlReadCommand.Parameters.Add("WAVAR", OracleType.NVarChar).Value = dwABPOS["FVAR"].ToString().Trim();
                dsResult = Connect2Proxy(orlReadCommand);
                if (dsResult.Tables.Count > 0)
                {
                    dsResult.Tables[0].TableName = tablename;
                    // Every result row overwrites the same three fields, so when several rows
                    // match, the last one read wins.
                    foreach (DataRow dw in dsResult.Tables[tablename].Rows)
                    {
                        foreach (DataColumn dc in dsResult.Tables[tablename].Columns)
                        {
                            if (dc.ColumnName == "COMPOSITION")
                            {
                                byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dw[dc.ColumnName].ToString().Trim());
                                string temp = Encoding.GetEncoding("gb2312").GetString(bytes);
                                dw[dc.ColumnName] = temp;
                            }
                        }
                        dwABPOS["WAFBRTL"] = dw["WAFBRTL"];
                        dwABPOS["RATE"] = dw["WALAEAEND"];
                        dwABPOS["COMPOSITION"] = dw["COMPOSITION"];
                    }
                }
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        /// <summary>
        /// Starts REMARK with a fixed marker when FINISHQTY is empty. It then matches ABPOS on an
        /// order key rebuilt as AUFKRS-number-number and compares it to WORDERNO.
        /// </summary>
        private void GetREMARK1(DataRow dwABPOS)
        {
            string REMARK1 = dwABPOS["FINISHQTY"].ToString().Trim();
            string ABPERLKZ;
            string sREMARK1 = "";
            if (REMARK1 == "")
            {
                dwABPOS["REMARK"] = "新缸;";
            }
            try
            {
                orlReadCommand = OracleDB.CreateCommand();
                // TO_NUMBER drops leading zeros, so AUFLFD '001234' and AUFPOS '010' form
                // "…-1234-10", and WORDERNO must be written the same way to match.
                orlReadCommand.CommandText = @"SELECT A.ABPERLKZ,ROUND(A.ABPSOLLMENGE1*0.01) AS QTY FROM ABPOS A
                             WHERE A.ABPAUFKRS||'-'||TO_NUMBER(A.ABPAUFLFD)||'-'||TO_NUMBER(A.ABPAUFPOS) = :WORDERNO ";
                orlReadCommand.Parameters.Add("WORDERNO", OracleType.NVarChar).Value = dwABPOS["WORDERNO"].ToString().Trim();
                dsResult = Connect2Proxy(orlReadCommand);
                if (dsResult.Tables.Count > 0)
                {
                    foreach (DataRow dw in dsResult.Tables[0].Rows)
                    {
                        ABPERLKZ = dw["ABPERLKZ"].ToString().Trim();
                        if (ABPERLKZ == "J")
                        {
                            // Appends to REMARK rather than replacing it, which keeps any marker
                            // set above.
                            dwABPOS["REMARK"] = dwABPOS["REMARK"] + "织造完缸;";
                        }
                        sREMARK1 = dw["QTY"].ToString().Trim();
                        // WMTR is ABPSOLLMENGE1 times 0.01, rounded. For example, 123456 gives
                        // 1235. If several rows match, the last one wins.
                        dwABPOS["WMTR"] = sREMARK1;
                    }
                }
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        /// <summary>
        /// Sets PRICE to ARWERT divided by 1000 for the ARAFOLGE '000' row whose rebuilt order key
        /// equals FORDERNO. It uses the same zero-stripped key form as GetREMARK1.
        /// </summary>
        private void GetABPR(DataRow dwABPOS)
        {
            try
            {
                orlReadCommand = OracleDB.CreateCommand();
                orlReadCommand.CommandText = @"SELECT A.ARWERT/1000 AS PRICE FROM ABPR A
                             WHERE A.ARAFOLGE = '000' AND A.ARAUFKRS||'-'||TO_NUMBER(A.ARAUFLFD)||'-'||TO_NUMBER(A.ARAUFPOS) = :ORDERNO ";
                orlReadCommand.Parameters.Add("ORDERNO", OracleType.NVarChar).Value = dwABPOS["FORDERNO"].ToString().Trim();
                dsResult = Connect2Proxy(orlReadCommand);
                if (dsResult.Tables.Count > 0)
                {
                    foreach (DataRow dw in dsResult.Tables[0].Rows)
                    {
                        dwABPOS["PRICE"] = dw["PRICE"].ToString().Trim();                        
                    }
                }
            }
            catch (Exception ex)
            { Tracer.Error(ex.StackTrace, ex); }
        }

        /// <summary>
        /// Raises the START status, delegates to GetRawData, and copies the result into a new
        /// DataSet. Because GetRawData catches its own errors, FINISH is raised even when the query
        /// fails.
        /// </summary>
        public DataSet BuildWBBST(DataRow dwUI)
        {
            string statusText = "查询完成";
            DataSet setResult = new DataSet();
            DataSet setRAWAIM08T = new DataSet();
            try
            {
                EventDispatcher.Instance.RaiseStatus("查询开始", StatusEventType.START);
                setRAWAIM08T = GetRawData(dwUI);
                setResult.Merge(setRAWAIM08T);
                EventDispatcher.Instance.RaiseStatus(statusText, StatusEventType.FINISH);
            }
            catch (Exception ex)
            { Tracer.Error(ABPOS + ex.StackTrace, ex); }
            return setResult;
        }
    }
}
