/*
 * Helpers for an Excel add-in that export reports, download templates and move worksheets between
 * workbooks through Excel Interop. Export starts with RenameExcel/ReNameExcel, which choose an
 * output path and clear any existing file there. The SetFormula overloads then reopen the
 * generated file, re-enter formulas, write patched cell values, append attached sheets and save.
 * The sheet-copy and number-format helpers open workbooks in the add-in's Excel application,
 * change them, save and close them. Most steps catch their own exceptions, log them and return "",
 * null or false, so callers learn of failure from the return value rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Velnera.Base.ExcelTemplate;
using log4net;
using System.Net;
using velnera.renmevik.DAL;

namespace velnera.renmevik.ExcelReport.Common
{
    /// <summary>
    /// Stateless static helper class; its only state is the constants and the logger below, so its
    /// methods can be called in any order.
    /// </summary>
    public class ReportGenerateCommon
    {
        /// <summary>
        /// Warning shown by DownloadRptTemplate when no local template exists after the download
        /// attempt.
        /// </summary>
        public const string NetWorkConnection = "模板检测更新失败，请检查网络连接！";
        /// <summary>
        /// Warning shown when an existing file at the chosen export path cannot be deleted.
        /// </summary>
        public const string UNABLE_TO_COVER_FILE = "无法覆盖，请查看该文件是否已打开!";
        /// <summary>
        /// Warning shown by RenameExcel when a workbook with the chosen file name is already open
        /// in the same Excel application.
        /// </summary>
        public const string UNABLE_TO_COVER_SAME_FILE = "无法导出，请查看该同名文件是否已打开!";

        private static readonly ILog Log = LogManager.GetLogger(typeof(ReportGenerateCommon));

        #region Excel导出

        /// <summary>
        /// Uses the folder that holds the source workbook as the export directory, then defers to
        /// the overload below.
        /// </summary>
        public static string RenameExcel(IntPtr handle, Microsoft.Office.Interop.Excel.Workbook sourceWorkbook, string projectName, string name, bool allShowFileWindow = true, string ext = ".xlsx", bool isPreview = false)
        {
            FileInfo fileInfo = new FileInfo(sourceWorkbook.FullName);
            string rptDirName = fileInfo.DirectoryName;
            return RenameExcel(handle, rptDirName, sourceWorkbook, projectName, name, allShowFileWindow, ext, isPreview);
        }



        /// <summary>
        /// Builds the export name as "projectName-name", with tabs removed from projectName and a
        /// preview suffix when isPreview is set, and gets a path from ReNameExcel. Example: project
        /// "P1\t", name "Sum" gives "P1-Sum" + suffix + ext. Returns "" when the user cancels, the
        /// old file cannot be removed, or a workbook with the same file name is already open.
        /// </summary>
        public static string RenameExcel(IntPtr handle, string rptDirName, Microsoft.Office.Interop.Excel.Workbook sourceWorkbook, string projectName, string name, bool allShowFileWindow = true, string ext = ".xlsx", bool isPreview = false)
        {
            // The directory is required because ReNameExcel combines it with the file name and
            // also uses it as the dialog's starting folder.
            if (string.IsNullOrEmpty(rptDirName)) throw new Exception("生成报表的文件根目录不能为空！");

            string preViewStr = "";
            if (isPreview)
            {
                preViewStr = "(预览)";
            }
            // The overwrite argument is not passed, so it defaults to false and the dialog path in
            // ReNameExcel applies unless allShowFileWindow is false and no file exists yet.
            string tmpFileName = ReportGenerateCommon.ReNameExcel(handle, rptDirName, projectName?.Replace("\t", "") + "-" + name, preViewStr, allShowFileWindow, ext);
            if (string.IsNullOrEmpty(tmpFileName)) return "";

            string newflname = Path.GetFileName(tmpFileName);
            // Compares only the file name, not the full path, so any open workbook with the same
            // name blocks the export even if it lives in another folder.
            foreach (Workbook wb in sourceWorkbook.Application.Workbooks)
            {
                if (wb.Name == newflname)
                {
                    MessageBox.Show(NativeWindow.FromHandle(handle), UNABLE_TO_COVER_SAME_FILE, "警告",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return "";
                }
            }
            return tmpFileName;
        }


        /// <summary>
        /// 导出时文件命名及替换方法
        /// </summary>
        /// <param name="handle">当前窗口的句柄</param>
        /// <param name="fileNameWithoutExt">不带扩展名的文件名</param>
        /// <param name="shotfileName">文件名的扩展名部分</param>
        /// <param name="ext">文件扩展名</param>
        /// <returns></returns>
        public static string ReNameExcel(IntPtr handle, string srcFileName, string fileNameWithoutExt, string shotfileName, bool allShowFileWindow = true, string ext = ".xlsx", bool overwrite = false)
        {
            // srcFileName is treated as a directory here: it is combined with the file name and
            // used as the dialog's initial directory.
            string reName = string.Empty;

            if (string.IsNullOrEmpty(srcFileName)) return "";

            // Strips characters that cannot appear in a file name before the parts are joined, so
            // fileNameWithoutExt cannot add path separators.
            fileNameWithoutExt = FilterSpecial(fileNameWithoutExt);
            reName = Path.Combine(srcFileName, fileNameWithoutExt + shotfileName + ext);
            //如果强制覆盖
            if (overwrite)
            {
                // Overwrite mode never shows a dialog: it deletes any existing file and returns
                // the path, or returns "" after a warning if the delete fails.
                try
                {
                    if (File.Exists(reName))
                    {
                        File.Delete(reName);
                    }
                }
                catch
                {
                    reName = "";
                    MessageBox.Show(NativeWindow.FromHandle(handle), UNABLE_TO_COVER_FILE, "警告",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return reName;
            }
            else if (!allShowFileWindow && !File.Exists(reName))
            {
                return reName;
            }

            // The filter always offers only .xlsx, whatever ext was passed; FileName pre-fills the
            // computed full path.
            using (SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Title = "请选择导出路径",
                Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                InitialDirectory = srcFileName,
                FileName = reName,
                FilterIndex = 1,
                RestoreDirectory = true,
            })
            {
                if (saveFileDialog.ShowDialog(NativeWindow.FromHandle(handle)) != DialogResult.OK)
                {
                    // Cancelling the dialog returns "", which callers treat as "do not export".
                    return "";
                }
                reName = saveFileDialog.FileName;
                // A chosen file that already exists is deleted now, so the later save does not
                // find an old file; a locked file turns the result into "".
                if (File.Exists(reName))
                {
                    try
                    {
                        File.Delete(reName);
                    }
                    catch (Exception)
                    {
                        reName = "";
                        MessageBox.Show(NativeWindow.FromHandle(handle), UNABLE_TO_COVER_FILE, "警告",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            return reName;

        }
        /// <summary>
        /// 过滤敏感字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string FilterSpecial(string str)
        {
            // Returns null or "" unchanged.
            if (string.IsNullOrEmpty(str)) return str;
            // Each entry is removed wherever it occurs, not replaced. Example: "Q1/Q2:Total?"
            // becomes "Q1Q2Total". Both ASCII and full-width colon and question mark are listed.
            string[] specialChar = new string[] { ":", "：", "\\", "/", "?", "？", "*", "[", "]", "{", "}", "'", "<", ">", "|", "\n", "\"" };
            for (var i = 0; i < specialChar.Length; i++)
                str = str.Replace(specialChar[i], string.Empty);
            return str;
        }

        /// <summary>
        /// Reopens the generated report in the same Excel application as wb and post-processes it
        /// in place. The workbook stays open afterwards, with its first sheet active.
        /// </summary>
        public static void SetFormula(Microsoft.Office.Interop.Excel.Workbook wb, Dictionary<string, List<Tuple<int, int, object>>> generatedSheetNames,
            string generatedReportFileName, List<Worksheet> attatchedFiles)
        {
            try
            {
                var generatedWorkbook = wb.Application.Workbooks.Open(generatedReportFileName,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (generatedWorkbook != null)
                {
                    // Only sheets whose names are keys of generatedSheetNames are processed; a key
                    // with an empty list still has its formulas restored but gets no value
                    // updates.
                    if (generatedSheetNames?.Count > 0)
                    {
                        foreach (Worksheet item in generatedWorkbook.Worksheets)
                        {
                            List<Tuple<int, int, object>> vTuples;
                            if (generatedSheetNames.TryGetValue(item.Name, out vTuples))
                            {
                                try
                                {
                                    // Re-entering formulas first and writing values second means
                                    // the values from the tuples are the last writes on those
                                    // cells.
                                    RestoreFormulas(generatedWorkbook, item, false, 500);
                                    // These error-checking flags belong to the Application, so
                                    // they change Excel's error-checking settings for every open
                                    // workbook, not just this sheet.
                                    item.Application.ErrorCheckingOptions.NumberAsText = false;
                                    item.Application.ErrorCheckingOptions.InconsistentFormula = false;
                                    item.Application.ErrorCheckingOptions.OmittedCells = false;
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex);
                                }
                                // Outside the try above, so values are still written when
                                // restoring formulas throws.
                                UpdateValues(item, vTuples);
                            }
                        }
                    }
                    // Attached sheets are appended after every existing sheet before the single
                    // SaveAs, so one save covers formulas, values and attachments.
                    CopyAttachSheets(generatedWorkbook, attatchedFiles);
                    // Saves over the same path it was opened from; XlSaveAsAccessMode.xlNoChange
                    // keeps the current access mode.
                    generatedWorkbook.SaveAs(generatedReportFileName,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                    if (generatedWorkbook.Sheets?.Count > 0)
                    {
                        // Sheets are 1-based in Excel Interop, so index 1 is the first tab; A1 is
                        // selected so the report opens at its top-left corner.
                        Worksheet sheet = generatedWorkbook.Sheets[1] as Worksheet;
                        sheet?.Activate();
                        sheet?.Range["A1", Type.Missing].Select();
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
        }

        /// <summary>
        /// Like the overload above but processes every worksheet, writes no values and appends no
        /// sheets. When close is true it also releases each block's range and closes the workbook
        /// after saving.
        /// </summary>
        public static void SetFormula(Microsoft.Office.Interop.Excel.Workbook wb, string generatedReportFileName, bool close = true)
        {
            try
            {
                var generatedWorkbook = wb.Application.Workbooks.Open(generatedReportFileName,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (generatedWorkbook != null)
                {

                    foreach (Worksheet item in generatedWorkbook.Worksheets)
                    {
                        try
                        {
                            RestoreFormulas(generatedWorkbook, item, close, 500);
                            item.Application.ErrorCheckingOptions.NumberAsText = false;
                            item.Application.ErrorCheckingOptions.InconsistentFormula = false;
                            item.Application.ErrorCheckingOptions.OmittedCells = false;
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                        }
                    }
                    generatedWorkbook.SaveAs(generatedReportFileName,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    if (close)
                    {
                        generatedWorkbook.Close(Type.Missing, Type.Missing, Type.Missing);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
        }

        /// <summary>
        /// Reads the Formula of each block of cells and writes it straight back, which makes Excel
        /// re-enter and recalculate every cell, including formulas that were stored as text values.
        /// </summary>
        public static void RestoreFormulas(Workbook workbook, Worksheet sheet, bool close = false, int inc = 500)
        {
            try
            {
                // The last used row is the UsedRange's first row plus its row count minus one.
                // Example: a UsedRange starting at row 3 with 10 rows gives maxRow 12; the loop
                // still starts at row 1, so leading empty rows are included.
                int maxRow = sheet.UsedRange.Rows.Count + sheet.UsedRange.Row - 1;
                int maxCol = sheet.UsedRange.Columns.Count + sheet.UsedRange.Column - 1;
                for (int row = 1; row <= maxRow; row += inc)
                {
                    // Each block spans from row to row+inc, capped at maxRow. Example: with inc
                    // 500 and maxRow 1200 the row blocks are 1–501, 501–1001 and 1001–1200;
                    // columns use the same scheme.
                    int rowEnd = Math.Min(row + inc, maxRow);
                    for (int col = 1; col <= maxCol; col += inc)
                    {
                        int colEnd = Math.Min(col + inc, maxCol);
                        var range = sheet.Range[sheet.Cells[row, col], sheet.Cells[rowEnd, colEnd]];
                        // For a multi-cell range Formula comes back as a 2D array; writing that
                        // same array back re-enters each cell in one call instead of one COM call
                        // per cell.
                        object formulas = range.Formula;
                        // Calculation is switched to automatic before each write so the re-entered
                        // formulas are evaluated.
                        workbook.Application.Calculation = XlCalculation.xlCalculationAutomatic;
                        range.Formula = formulas;
                        if (close)
                        {
                            // Only released when close is true; otherwise the range's COM
                            // references are left to the runtime.
                            Marshal.ReleaseComObject(range);
                        }

                    }
                }
            }
            catch (Exception exception)
            {
                // A failure stops the remaining blocks of this sheet only; the caller continues
                // with the next sheet.
                Log.Error(exception);
            }
        }

        /// <summary>
        /// Each tuple is (row, column, value) with 1-based Excel indexes. Each write has its own
        /// try, so one bad cell is logged and the rest are still written.
        /// </summary>
        private static void UpdateValues(Worksheet sheet, List<Tuple<int, int, object>> updateValues)
        {
            if (updateValues?.Count > 0)
            {
                foreach (var tu in updateValues)
                {
                    try
                    {
                        sheet.Cells[tu.Item1, tu.Item2] = tu.Item3;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }

        }


        /// <summary>
        /// Opens the report with ReadOnly false, activates its first sheet and selects A1, leaving
        /// the workbook open.
        /// </summary>
        public static void ActivityFirstSheet(Microsoft.Office.Interop.Excel.Workbook wb
          , string generatedReportFileName)
        {
            try
            {
                var generatedWorkbook = wb.Application.Workbooks.Open(generatedReportFileName,
                              Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                              Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (generatedWorkbook != null)
                {
                    if (generatedWorkbook.Sheets.Count > 0)
                    {
                        Worksheet sheet = generatedWorkbook.Sheets[1] as Worksheet;
                        sheet?.Activate();
                        sheet?.Range["A1", Type.Missing].Select();
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
        }

        /// <summary>
        /// Does nothing when there are no sheets to attach; otherwise opens the file writable,
        /// appends the sheets and saves to the same path without closing.
        /// </summary>
        public static void CopyAttachSheets(Microsoft.Office.Interop.Excel.Workbook wb, List<Worksheet> attatchedFiles, string generatedReportFileName)
        {
            if (attatchedFiles?.Count > 0)
            {
                try
                {
                    var generatedWorkbook = wb.Application.Workbooks.Open(generatedReportFileName,
                            Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    CopyAttachSheets(generatedWorkbook, attatchedFiles);
                    generatedWorkbook?.Save();
                }
                catch (Exception exception)
                {
                    Log.Error(exception);
                }
            }
        }


        /// <summary>
        /// Each sheet is copied after whatever is last at that moment, and Count is read again on
        /// every pass, so the copies keep the list order. Example: a workbook with A,B and the list
        /// [X,Y] ends as A,B,X,Y.
        /// </summary>
        public static void CopyAttachSheets(Microsoft.Office.Interop.Excel.Workbook workbook, List<Worksheet> attatchedFiles)
        {
            if (workbook != null && attatchedFiles?.Count > 0)
            {
                foreach (Worksheet worksheet in attatchedFiles)
                {
                    worksheet.Copy(Type.Missing, workbook.Sheets[workbook.Sheets.Count]);
                }
            }
        }
        #endregion

        #region 模板下载
        /// <summary>
        /// Downloads remoteUri + templateFileName into the add-in's install folder and returns the
        /// local path, or null when no local file exists at the end.
        /// </summary>
        public static string DownloadRptTemplate(string templateFileName, string remoteUri, bool noExistPrompt = true)
        {
            if (string.IsNullOrEmpty(templateFileName) || string.IsNullOrEmpty(remoteUri))
            {
                throw new Exception("下载模板文件时，模板文件名或远程路径不能为空！");
            }
            // The download goes to a uniquely named temp file first, so a failed or partial
            // download never overwrites the existing local template.
            string tempKey = "." + Guid.NewGuid();
            var downloadFileName = System.IO.Path.Combine(OtherUtils.InstallPath, templateFileName);
            var tempFileName = downloadFileName + tempKey;
            bool downloadSuccess = false;
            using (WebClient wc = new WebClient())
            {
                try
                {

                    // The timestamp query string makes every request URL different, so an earlier
                    // cached response is not reused.
                    string requestUri = remoteUri + templateFileName + "?t=" +
                                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    wc.DownloadFile(requestUri, tempFileName);
                    downloadSuccess = true;
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
            // The old copy is replaced only after a download that completed without an exception.
            // If the delete or move fails, the old file may remain and its path is still returned.
            if (downloadSuccess && File.Exists(tempFileName))
            {
                try
                {
                    if (File.Exists(downloadFileName))
                    {
                        File.Delete(downloadFileName);
                    }
                    FileInfo fileInfo = new FileInfo(tempFileName);
                    fileInfo.MoveTo(downloadFileName);
                }
                catch (Exception exception)
                {
                    Log.Error(exception);
                }
            }
            // A failed download still returns the existing local template when one is there; null
            // comes back only when none exists, with a warning box only if noExistPrompt is set.
            if (!File.Exists(downloadFileName))
            {
                if (noExistPrompt)
                {
                    MessageBox.Show(NetWorkConnection, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
                else
                {
                    return null;
                }
            }

            return downloadFileName;
        }

        #endregion

        #region Excel Sheet Operation

        /// <summary>
        /// Builds a new workbook at outPutPath containing only the sheets of excelPath named in
        /// targetSheets, in source order. exist reports whether any of those sheets were found.
        /// </summary>
        public static bool CopySheetsToNewExcel(List<string> targetSheets, string excelPath, string outPutPath,out bool exist)
        {
            if (string.IsNullOrEmpty(excelPath))
            {
                throw new ArgumentNullException(excelPath);
            }
            if (!File.Exists(excelPath))
            {
                throw (new Exception("找不到文件" + excelPath + "!"));
            }
            // exist is assigned before the try so the out parameter is set even when opening
            // fails; it is then replaced by whether any named sheet was actually found.
            exist = targetSheets?.Count > 0;
            try
            {
              
                var thisWorkbook = Globals.ThisAddIn.Application.Workbooks.Open(excelPath, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing,
         Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                List<Worksheet> tuples = GetSheets(thisWorkbook, targetSheets);
                exist = tuples?.Count > 0;
                // Workbooks.Add creates the new workbook with Excel's default sheets; the copied
                // sheets are appended after them.
                var excelTem = thisWorkbook.Application.Workbooks.Add(Type.Missing);
                try
                {
                    CopyAttachSheets(excelTem, tuples);
                    excelTem.SaveAs(outPutPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    excelTem.Close(Type.Missing, Type.Missing, Type.Missing);
                    thisWorkbook.Close(Type.Missing, Type.Missing, Type.Missing);
                }
                catch (Exception exception)
                {

                    Log.Error(exception);
                    Marshal.ReleaseComObject(excelTem);
                    Marshal.ReleaseComObject(thisWorkbook);
                    return false;
                }
                Marshal.ReleaseComObject(excelTem);
                Marshal.ReleaseComObject(thisWorkbook);
                // Reopens the saved output and deletes every sheet whose name is not in
                // targetSheets, which removes the default sheets added by Workbooks.Add. If
                // nothing matched, RemoveSheetsFromExcel deletes nothing because that would empty
                // the workbook.
                RemoveSheetsFromExcel(outPutPath, targetSheets, false);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        /// <summary>
        /// Replaces outPutPath with a plain file copy of excelPath without going through Excel;
        /// returns false if the delete or copy throws.
        /// </summary>
        public static bool CopyToNewFile(string excelPath, string outPutPath)
        {
            if (string.IsNullOrEmpty(excelPath))
            {
                throw new ArgumentNullException(excelPath);
            }
            if (!File.Exists(excelPath))
            {
                throw (new Exception("can not find excel,path is " + excelPath + "!"));
            }
            try
            {
                if (File.Exists(outPutPath))
                {
                    File.Delete(outPutPath);
                }
                File.Copy(excelPath, outPutPath);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        /// <summary>
        /// Returns the worksheets whose names are in the list, in the workbook's tab order, using
        /// an exact string match. Returns an empty list for a null workbook, an empty name list or
        /// any failure.
        /// </summary>
        public static List<Worksheet> GetSheets(Microsoft.Office.Interop.Excel.Workbook workbook, List<string> sheets)
        {
            try
            {
                List<Worksheet> worksheetAry = new List<Worksheet>();
                if (workbook != null && sheets?.Count > 0)
                {
                    for (int i = 1; i < workbook.Worksheets.Count + 1; i++)
                    {
                        Worksheet item = workbook.Worksheets[i] as Worksheet;
                        if (sheets.Contains(item.Name))
                        {
                            worksheetAry.Add(item);
                        }
                    }
                }
                return worksheetAry;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return new List<Worksheet>();
        }

        /// <summary>
        /// With contains true, deletes the listed sheets; with contains false, deletes every sheet
        /// not listed. The workbook is then saved over excelPath and closed.
        /// </summary>
        public static bool RemoveSheetsFromExcel(string excelPath, List<string> sheets, bool contains = true)
        {
            if (string.IsNullOrEmpty(excelPath))
            {
                throw new ArgumentNullException(excelPath);
            }
            try
            {
                var excelTemplate = Globals.ThisAddIn.Application.Workbooks.Open(excelPath, Type.Missing, false, Type.Missing, Type.Missing,
                 Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                 Type.Missing, Type.Missing, Type.Missing);
                List<Worksheet> remove = new List<Worksheet>();
                for (int i = 1; i <= excelTemplate.Worksheets.Count; i++)
                {
                    Worksheet sheet = excelTemplate.Worksheets(i);
                    // Example: sheets ["Data"] and contains false on a workbook with Sheet1 and
                    // Data marks only Sheet1 for removal.
                    if ((contains && sheets.Contains(sheet.Name)) ||
                        (!contains && !sheets.Contains(sheet.Name)))
                    {
                        remove.Add(sheet);
                    }
                }
                try
                {
                    // Deletion is skipped when nothing matched or when it would remove every
                    // sheet, since a workbook must keep at least one sheet; the file is still
                    // saved.
                    if (remove.Count > 0 && remove.Count < excelTemplate.Worksheets.Count)
                    {
                        foreach (var sheet in remove)
                        {
                            sheet.Delete();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
                // Save and Close run even when a deletion failed, so sheets already deleted stay
                // deleted.
                excelTemplate.Save();
                excelTemplate.Close(Type.Missing, Type.Missing, Type.Missing);
                Marshal.ReleaseComObject(excelTemplate);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        #endregion

        #region Excel配置

        /// <summary>
        /// Applies number formats keyed by sheet name to an existing file, then saves over it and
        /// closes it. A missing file or an empty dictionary leaves the file untouched.
        /// </summary>
        public static void SetNumberFormat(string excelPath, Dictionary<string, List<Tuple<int, int, object>>> updateFormats)
        {
            if (!File.Exists(excelPath))
            {
                return;
            }
            try
            {
                if (updateFormats?.Count > 0)
                {
                    var wb = Globals.ThisAddIn.Application.Workbooks.Open(excelPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                  Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                  Type.Missing, Type.Missing, Type.Missing);
                    for (int i = 1; i <= wb.Worksheets.Count; i++)
                    {
                        Worksheet sheet = wb.Worksheets[i];
                        if (updateFormats.ContainsKey(sheet.Name))
                        {
                            var vTuples = updateFormats[sheet.Name];
                            SetNumberFormat(sheet, vTuples);
                        }
                        // Each sheet's COM reference is released as soon as it has been processed,
                        // whether or not it had formats.
                        Marshal.ReleaseComObject(sheet);
                    }
                    wb.SaveAs(excelPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    wb.Close(true, Type.Missing, Type.Missing);

                    Marshal.ReleaseComObject(wb);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }


        }

        /// <summary>
        /// Each tuple is (row, column, format string) with 1-based indexes; the format is written
        /// to NumberFormatLocal, so it is read in the user's locale, for example its decimal
        /// separator.
        /// </summary>
        public static void SetNumberFormat(Worksheet sheet, List<Tuple<int, int, object>> updateFormats)
        {
            if (updateFormats?.Count > 0)
            {
                foreach (var updateValue in updateFormats)
                {
                    try
                    {
                        Range range = sheet.Cells[updateValue.Item1, updateValue.Item2] as Range;
                        if (range != null)
                        {
                            range.NumberFormatLocal = updateValue.Item3;
                            Marshal.ReleaseComObject(range);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a number format with a fixed count of decimals. Examples: -1 gives "", 0 gives
        /// "0", 2 gives "0.00_ ". The trailing "_ " makes Excel reserve the width of one space
        /// after the number.
        /// </summary>
        public static string GetDecimalPrecision4Cell(int precision)
        {
            string nolV = "";
            if (precision < 0)
            {
                return nolV;
            }
            StringBuilder sb = new StringBuilder("0");
            if (precision == 0)
            {
                return sb.ToString();
            }
            sb.Append(".");
            for (int i = 1; i <= precision; i++)
            {
                sb.Append("0");
            }
            sb.Append("_ ");
            return sb.ToString();
        }



        #endregion

        #region 动态生成

        /// <summary>
        /// Makes working copies of a template configuration and its workbook under TempData in the
        /// install folder, and reports the new paths and the template's active sheet. If an
        /// exception is thrown, the outputs keep the original paths and null.
        /// </summary>
        public static bool CopyTemplateToNew(string configXmlFile,
            string configExcel, out string configXmlNew,
            out string configExcelNew, out string activeSheetName)
        {
            if (string.IsNullOrEmpty(configXmlFile))
            {
                throw new ArgumentNullException(configXmlFile);
            }
            // Outputs are set to the inputs first because out parameters must be assigned on every
            // path, including the early return from the catch.
            configXmlNew = configXmlFile;
            configExcelNew = configExcel;
            activeSheetName = null;
            try
            {
                string tempPath = Path.Combine(OtherUtils.InstallPath, "TempData");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                // Separate GUIDs name the new XML and workbook files, so repeated runs never
                // collide with earlier working copies.
                var targetXml = Path.Combine(OtherUtils.InstallPath, "TempData", Guid.NewGuid().ToString() + ".myxml");
                var newExcelName = Guid.NewGuid() + ".xlsx";
                var targetExcelDir = Path.Combine(OtherUtils.InstallPath, "TempData", newExcelName);
                // The relative path of the new workbook under the install folder is what
                // TemplateHelper receives; the absolute path is used for the actual file copy.
                string dynamicXlsx = "TempData\\" + newExcelName;
                string targetXlsx, sourceXlsx;
                bool fontLibrarySet;
                // The non-short-circuit & makes CopyToNewFile run even when CopySheetsToNewXml
                // returns false; the result is true only if both succeed.
                bool val = TemplateHelper.CopySheetsToNewXml(null, configXmlFile, targetXml,
                                      dynamicXlsx, out targetXlsx, out sourceXlsx,
                                      out fontLibrarySet) &
                           ReportGenerateCommon.CopyToNewFile(targetXlsx, targetExcelDir);
                // The active sheet is read from the workbook TemplateHelper reported (targetXlsx),
                // not from the new copy, and the new paths are returned even when val is false.
                activeSheetName = GetActiveSheetName(targetXlsx);
                configXmlNew = targetXml;
                configExcelNew = targetExcelDir;
                return val;
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
            return false;
        }

        /// <summary>
        /// Opens the workbook read-only (third Open argument true), reads the active sheet's name
        /// and closes it. Returns null on failure or when the active sheet is not a Worksheet, such
        /// as a chart sheet.
        /// </summary>
        private static string GetActiveSheetName(string templateXlsx)
        {
            try
            {
                using (new ApplicationSwitch(true, true, true, false, false, true, false, false, false, false))
                {
                    var wb = Globals.ThisAddIn.Application.Workbooks.Open(templateXlsx, Type.Missing, true, Type.Missing, Type.Missing,
                 Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                 Type.Missing, Type.Missing, Type.Missing);
                    try
                    {
                        var activeSheetName = (wb?.ActiveSheet as Worksheet)?.Name;
                        wb?.Close(Type.Missing, Type.Missing, Type.Missing);

                        return activeSheetName;

                    }
                    catch
                    {
                        wb?.Close(Type.Missing, Type.Missing, Type.Missing);

                    }
                }

            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Adds to the workbook at excelTemplatePath the requested sheets it lacks, copied from
        /// targetCopiedExcelFilePath, restores activeSheetName as the active sheet and writes the
        /// result back to excelTemplatePath.
        /// </summary>
        public static bool CopySheetsToExcel(string excelTemplatePath, string targetCopiedExcelFilePath, List<string> targetSheetNames, string activeSheetName)
        {
            // An empty or null request returns true at once, before the file checks, so no file is
            // opened.
            if (targetSheetNames == null || targetSheetNames.Count == 0)
                return true;
            if (!File.Exists(excelTemplatePath))
            {
                throw (new Exception("找不到" + excelTemplatePath + "!"));
            }
            if (!File.Exists(targetCopiedExcelFilePath))
            {
                throw (new Exception("找不到" + targetCopiedExcelFilePath + "!"));
            }
            try
            {
                using (new ApplicationSwitch(true, true, true, false, false, true, false, false, false, false))
                {
                    // Opened read-only, so the result is written with SaveCopyAs to the same path
                    // before Close discards the in-memory workbook.
                    var excelTemplate = Globals.ThisAddIn.Application.Workbooks.Open(excelTemplatePath, Type.Missing, true, Type.Missing, Type.Missing,
                     Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                     Type.Missing, Type.Missing, Type.Missing);
                    try
                    {
                        var value = CopySheetsToExcel(excelTemplate, targetCopiedExcelFilePath, targetSheetNames);
                        // Appending sheets can change which sheet is active, so the template's
                        // original active sheet is reactivated before the copy is saved.
                        SetActiveSheetBySheetName(excelTemplate, activeSheetName);
                        excelTemplate?.SaveCopyAs(excelTemplatePath);
                        excelTemplate?.Close(Type.Missing, Type.Missing, Type.Missing);
                        return value;
                    }
                    catch
                    {
                        excelTemplate?.Close(Type.Missing, Type.Missing, Type.Missing);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception.ToString());
            }
            return false;
        }

        /// <summary>
        /// 设置活动Sheet
        /// </summary>
        /// <param name="workbook">复制后的映射文件exe</param>
        /// <param name="activeSheetName">模板文件中的Active Sheet </param>
        public static void SetActiveSheetBySheetName(Microsoft.Office.Interop.Excel.Workbook workbook, string activeSheetName)
        {
            // Activates the first worksheet whose name equals activeSheetName exactly; if none
            // matches, or the name is null or empty, nothing changes.
            if (string.IsNullOrEmpty(activeSheetName))
            {
                return;
            }
            try
            {
                if (workbook != null)
                {
                    for (int i = 1; i <= workbook.Worksheets.Count; i++)
                    {
                        Worksheet activeSheet = workbook.Worksheets(i);
                        if (activeSheetName.Equals(activeSheet.Name))
                        {
                            activeSheet.Activate();
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Copies into excelTemplate only the requested sheets it does not already have, taking
        /// them from the workbook at targetCopiedExcelFilePath, which is opened read-only and
        /// closed again.
        /// </summary>
        public static bool CopySheetsToExcel(Microsoft.Office.Interop.Excel.Workbook excelTemplate, string targetCopiedExcelFilePath, List<string> targetSheetNames)
        {
            if (targetSheetNames == null || targetSheetNames.Count == 0)
                return true;
            if (!File.Exists(targetCopiedExcelFilePath))
            {
                throw (new Exception("找不到" + targetCopiedExcelFilePath + "!"));
            }
            try
            {
                var cpSheets = GetTargetSheetNames(excelTemplate, targetSheetNames);
                // When every requested sheet already exists, the list of names to copy is empty
                // and this returns false without opening the source file.
                if (cpSheets.Count <= 0) return false;
                using (new ApplicationSwitch(true, true, true, false, false, true, false, false, false, false))
                {
                    var excelTpl = Globals.ThisAddIn.Application.Workbooks.Open(targetCopiedExcelFilePath, Type.Missing, true, Type.Missing, Type.Missing,
                     Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                     Type.Missing, Type.Missing, Type.Missing);
                    try
                    {
                        // Sheets missing from both workbooks are simply not found here, and the
                        // method still returns true.
                        var sheets = GetSheets(excelTpl, cpSheets);
                        if (sheets?.Count > 0)
                        {
                            CopyAttachSheets(excelTemplate, sheets);
                        }
                        excelTpl?.Close(Type.Missing, Type.Missing, Type.Missing);
                        return true;

                    }
                    catch
                    {

                        excelTpl?.Close(Type.Missing, Type.Missing, Type.Missing);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception.ToString());
            }
            return false;
        }
        /// <summary>
        /// 获取模板中请求缺少的sheet
        /// </summary>
        /// <param name="excelTemplate">模板excel</param>
        /// <param name="targetSheetNames"></param>
        /// <returns></returns>
        private static List<string> GetTargetSheetNames(Microsoft.Office.Interop.Excel.Workbook excelTemplate, List<string> targetSheetNames)
        {
            // Returns the requested names the template lacks. Example: requested [A,B,C] with only
            // A present gives [B,C]; none present returns the caller's own list object; all
            // present gives an empty list.
            List<Worksheet> exist = GetSheets(excelTemplate, targetSheetNames);
            bool existTar = exist?.Count > 0;
            List<string> cps = new List<string>();
            if (!existTar)
            {
                cps = targetSheetNames;
            }
            else if (!exist.Count.Equals(targetSheetNames.Count))
            {
                List<string> existNames = exist.Select(p => p.Name)?.ToList();
                foreach (var s in targetSheetNames)
                {
                    if (!existNames.Contains(s))
                    {
                        cps.Add(s);
                    }
                }
            }

            return cps;
        }
        #endregion
    }
}
