/*
 * Loads one worksheet of a template and prints every table matrix on it: its anchor cell in Excel
 * notation, its non-empty column names and each cell's position, label and value. It then builds a
 * small Matrix in code, treats it as a DataTable, and prints its columns and rows. It finishes
 * with one amount in Chinese uppercase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using velnera.renmevik.ExcelReport.Common;

namespace ExcelReportExample
{
    /// <summary>
    /// 010 的示例：模板工作表的表格矩阵、由矩阵得到的 DataTable、金额的中文大写。
    /// 用法：ExcelReportExample.exe 模板.myxml 工作表名
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var sheet = new TemplateSheetMatrix(args[0], args[1]);
            Console.WriteLine("工作表 " + sheet.SheetName + "：");
            foreach (var item in sheet.Items)
            {
                // The cast assumes every item on the sheet holds a Matrix; any other value throws
                // InvalidCastException.
                var table = (Matrix)item.Value;
                Console.WriteLine("  表 " + table.Name + " 位于 " + TemplateHelper.GetExcelColumnName(item.Column) + item.Row
                    + "，列：" + string.Join(",", table.ColumnNames.Select(c => c.Item1).Where(c => c != "")));
                foreach (var cell in table.Items)
                {
                    Console.WriteLine("    (" + cell.Row + "," + cell.Column + ") " + cell.Label + " = " + cell.Value);
                }
            }

            var devices = new Matrix("设备", new List<string> { "名称", "数量" });
            // Each Add takes a row number and a value, and the calls chain, so these two calls
            // fill row 1 with a name and a count.
            devices.Add(1, "断路器").Add(1, 3);
            devices.Add(2, "隔离开关").Add(2, 2);
            // Assigning the Matrix to a DataTable variable gives the table whose name, columns and
            // rows are printed below.
            DataTable data = devices;
            Console.WriteLine("DataTable " + data.TableName + "：" + string.Join(" | ", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in data.Rows)
            {
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
            }

            Console.WriteLine("1234567.89 = " + MoneyToChinese.ToChineseUpper(1234567.89m));
        }
    }
}
