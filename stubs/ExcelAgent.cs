// Stand-in for ExcelX.ExcelLib.ExcelAgent, the host's driver of Excel, and for the Excel application it
// drives (Microsoft.Office.Interop.Excel): Excel can't be had here, so the agent does the work on .xls
// files with NPOI. The code's Windows paths (C:\...) are mapped onto the folder that the environment
// variable EXCEL_DRIVE_C names, by default the program's base directory. There is no printer here either:
// PrintOut writes what would be printed, one text line a row, to a .prn file beside the workbook.
// Called members only.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Application
    {
        bool Visible { get; set; }
    }

    public class Application : _Application
    {
        public bool Visible { get; set; }
    }
}

namespace ExcelX.ExcelLib
{
    public class ExcelAgent
    {
        public object _app = new Microsoft.Office.Interop.Excel.Application();
        public string Company;
        public string strExcelFile;
        private string openedFile;
        private string newFile;
        private HSSFWorkbook workbook;
        private ISheet sheet;

        public void Open(string path)
        {
            openedFile = path;
            using (FileStream stream = File.OpenRead(LocalPath(path)))
            {
                workbook = new HSSFWorkbook(stream);
            }
        }

        /// <summary>
        /// Keeps only the template's sheet sheetName; the workbook is to be saved as file under the report
        /// folder (the opened path less strExcelFile), with stamp before ".xls".
        /// </summary>
        public void CreateNewSheet(string file, string sheetName, string stamp)
        {
            for (int i = workbook.NumberOfSheets - 1; i >= 0; i--)
            {
                if (workbook.GetSheetName(i) != sheetName)
                {
                    workbook.RemoveSheetAt(i);
                }
            }
            sheet = workbook.GetSheet(sheetName);
            string folder = openedFile.Substring(0, openedFile.Length - strExcelFile.Length);
            newFile = LocalPath(folder + file.Insert(file.LastIndexOf(".xls"), stamp));
        }

        /// <summary>
        /// Row and column count from 1, as Excel counts.
        /// </summary>
        public void SetCellValue(int row, int column, string text)
        {
            IRow line = sheet.GetRow(row - 1) ?? sheet.CreateRow(row - 1);
            (line.GetCell(column - 1) ?? line.CreateCell(column - 1)).SetCellValue(text);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(newFile));
            using (FileStream stream = File.Create(newFile))
            {
                workbook.Write(stream);
            }
        }

        public void PrintOut()
        {
            File.WriteAllLines(Path.ChangeExtension(newFile, ".prn"), Enumerable.Range(0, sheet.LastRowNum + 1)
                .Select(r => sheet.GetRow(r))
                .Select(row => row == null ? "" : string.Join("\t", Enumerable.Range(0, Math.Max((int)row.LastCellNum, 0))
                    .Select(c => row.GetCell(c) == null ? "" : row.GetCell(c).ToString()))));
        }

        private static string LocalPath(string path)
        {
            string drive = Environment.GetEnvironmentVariable("EXCEL_DRIVE_C") ?? AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(drive, Regex.Replace(path, @"^[A-Za-z]:\\", "").Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
