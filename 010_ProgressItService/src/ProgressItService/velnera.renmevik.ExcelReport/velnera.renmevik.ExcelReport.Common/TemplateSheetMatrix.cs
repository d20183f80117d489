/*
 * Builds a per-sheet map of where each table defined in an XML report template starts and how its
 * labels are laid out, then tracks how far each table has grown so that later tables can be
 * shifted. Construction finds the sheet's Sheet element, turns each Table element's location,
 * fields and direction attributes into a named Matrix, and stores it at that table's top-left row
 * and column in this matrix. After data has been read, UpdateTableMatrix swaps a table's entry for
 * a TemplateSheetMatrixItem carrying its row and column growth. GetOffset then sums the growth of
 * entries above and/or to the left of a table. The Find methods look tables up by name, some of
 * them only among entries already swapped this way.
 */
namespace velnera.renmevik.ExcelReport.Common
{
    using System;
    using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
    using log4net;


    /// <summary>
    /// 模板工作表存储矩阵，用于存放工作表内部数据之间的关系
    /// </summary>
    public class TemplateSheetMatrix : Matrix
    {
        /// <summary>
        /// Fetched on every access and named after the runtime type, so a subclass logs under its
        /// own name.
        /// </summary>
        private ILog Log => LogManager.GetLogger(this.GetType().Name);
        /// <summary>
        /// 构造函数
        /// </summary>
        public TemplateSheetMatrix()
        {

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="templateXmlPath"></param>
        /// <param name="sheetName"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public TemplateSheetMatrix(string templateXmlPath, string sheetName)
        {

            // Only the path is required; a null or unknown sheetName finds no Sheet and leaves the
            // matrix empty.
            if (string.IsNullOrEmpty(templateXmlPath))
            {
                throw new ArgumentNullException();
            }
            TemplateXmlPath = templateXmlPath;
            SheetName = sheetName;
            // Sheet stays null with this constructor; the element is looked up in the file
            // instead.
            SetTemplateSheetMatrix();

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="templateXmlPath"></param>
        /// <param name="xmlElement"></param>
        /// <param name="sheetName"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public TemplateSheetMatrix(string templateXmlPath, XmlElement xmlElement, string sheetName)
        {

            if (string.IsNullOrEmpty(templateXmlPath))
            {
                throw new ArgumentNullException();
            }
            // The path is kept for later CalcXmlTemplateMatrix(string) lookups, while the matrix
            // itself is built from xmlElement without reading the file; a null element leaves the
            // matrix empty.
            TemplateXmlPath = templateXmlPath;
            Sheet = xmlElement;
            SheetName = sheetName;
            SetTemplateSheetMatrix(Sheet);

        }



        /// <summary>
        /// 可以使用已经数据来执行，不需要再查找Xml
        /// </summary>
        public XmlElement Sheet { get; }

        /// <summary>
        /// Xml 配置模板文件路径
        /// </summary>
        public string TemplateXmlPath { get; set; }

        /// <summary>
        /// 工作表名字
        /// </summary>
        public string SheetName { get; }

        /// <summary>
        /// 计算XmlTemplateMatrix
        /// </summary>
        private void SetTemplateSheetMatrix()
        {

            // Re-reads TemplateXmlPath and takes the first Sheet whose name attribute equals
            // SheetName exactly; a missing file or sheet gives null and an empty matrix.
            var find = TemplateHelper.GetElementByAttributeValue(TemplateXmlPath, TemplateHelper.Sheet, TemplateHelper.Name, SheetName);
            SetTemplateSheetMatrix(find);

        }

        /// <summary>
        /// 计算XmlTemplateMatrix
        /// </summary>
        /// <param name="find"></param>
        private void SetTemplateSheetMatrix(XmlElement find)
        {
            if (find != null)
            {
                var xmlTables = new List<XmlElement>();
                // Collects Table elements at any depth below the sheet, in document order.
                TemplateHelper.GetElement(find, TemplateHelper.Table, xmlTables);
                if (xmlTables.Count > 0)
                {
                    foreach (var table in xmlTables)
                    {
                        // Passing null as the name makes the table's source attribute supply it;
                        // tables lacking source, location or fields, or with an invalid location,
                        // come back null and are skipped.
                        var topLeft = CalcXmlTemplateMatrix(table, null);
                        if (topLeft != null)
                        {
                            // Each table matrix is stored under its own RowMin and ColumnMin, its
                            // top-left position.
                            Add(topLeft.RowMin, topLeft.ColumnMin, topLeft);
                        }
                    }
                }
            }
        }

        private void CalcXmlTemplateMatrix(Matrix row, Matrix ver)
        {
            // Builds a label matrix named "{row.Name}_{ver.Name}" holding the value found in ver
            // at its RowCount row and ColumnMin column, and stores it at row.RowCount and that
            // column; nothing happens unless both matrices are given.
            if (row != null && ver != null)
            {

                var rowlabel = new Matrix($"{row.Name}_{ver.Name}");
                string cellvalue = ver[ver.RowCount, ver.ColumnMin]?.Value?.ToString();
                rowlabel.Add(row.RowCount, ver.ColumnMin, cellvalue);
                Add(row.RowCount, ver.ColumnMin, rowlabel);

            }
        }

        /// <summary>
        /// 更新表的位置
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="increasedRow"></param>
        /// <param name="increasedColumn"></param>
        /// <returns></returns>
        public TemplateSheetMatrixItem UpdateTableMatrix(string tableName, int increasedRow = 0, int increasedColumn = 0)
        {
            // An empty matrix or a missing name returns null and changes nothing.
            if (IsEmpty || string.IsNullOrEmpty(tableName))
            {
                return null;
            }
            TemplateSheetMatrixItem find = null;
            // Matches the first item whose value is a Matrix with that name, whether or not it was
            // updated before; the new item carries only the increments passed now, and earlier
            // ones are not added to them.
            foreach (var item in Items)
            {
                if (item?.Value != null)
                {
                    if (item.Value is Matrix matrix)
                    {
                        if (matrix.HasName && matrix.Name.Equals(tableName))
                        {
                            // The new item keeps the original Row, Column, Label and Value; only
                            // the growth figures are new.
                            find = new TemplateSheetMatrixItem(item, increasedRow, increasedColumn);
                            break;
                        }
                    }
                }
            }

            if (find != null)
            {
                // ReplaceItem receives the wrapped item; the Find methods below that look for
                // TemplateSheetMatrixItem entries see only tables handled this way.
                ReplaceItem(find);
            }

            return find;

        }


        /// <summary>
        /// 已经获取数据后，再次调整过相对位置，
        /// 导出工具调用该方法
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="hor"></param>
        /// <param name="ver"></param>
        /// <returns>根据tableName,相对位置，返回的位置偏移量Tuple&lt;int, int&gt;，偏移量行，偏移量列</returns>
        public Tuple<int, int> GetOffset(string tableName, bool hor = true, bool ver = false)
        {
            if (IsEmpty || string.IsNullOrEmpty(tableName))
            {
                return null;
            }

            // A table not yet passed through UpdateTableMatrix is not found, and the overload
            // below then returns null.
            var find = FindCurrentItem(tableName);

            return GetOffset(find, hor, ver);

        }

        /// <summary>
        /// 获取当前位置Item
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public TemplateSheetMatrixItem FindCurrentItem(string tableName)
        {
            if (IsEmpty || string.IsNullOrEmpty(tableName))
            {
                return null;
            }

            foreach (var item in Items)
            {
                // Plain MatrixItem entries are skipped, so only tables updated through
                // UpdateTableMatrix can be returned.
                if (item is TemplateSheetMatrixItem sheetMatrixItem)
                {
                    if (sheetMatrixItem.TableMatrix != null && sheetMatrixItem.TableMatrix.HasName && sheetMatrixItem.TableMatrix.Name.Equals(tableName))
                    {
                        return sheetMatrixItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 获取当前的导出工具读取后数据
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public Matrix FindCurrentItemMatrix(string tableName)
        {

            if (IsEmpty || string.IsNullOrEmpty(tableName))
            {
                return null;
            }
            foreach (var item in Items)
            {
                if (item is TemplateSheetMatrixItem sheetMatrixItem)
                {
                    if (sheetMatrixItem.TableMatrix != null && sheetMatrixItem.TableMatrix.HasName && sheetMatrixItem.TableMatrix.Name.Equals(tableName))
                    {
                        return sheetMatrixItem.TableMatrix;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 获取当前的导出工具读取后数据
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public Matrix FindCurrentItemMatrixNoData(string tableName)
        {

            if (IsEmpty || string.IsNullOrEmpty(tableName))
            {
                return null;
            }
            foreach (var item in Items)
            {
                // Unlike FindCurrentItemMatrix, any item whose value is a named Matrix matches, so
                // tables never passed to UpdateTableMatrix are found too.
                if (item.Value is Matrix matrix)
                {
                    if (matrix.HasName && matrix.Name.Equals(tableName))
                    {
                        return matrix;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// 获取当前条目相对于其他条目的偏移量
        /// </summary>
        /// <param name="find"></param>
        /// <param name="hor"></param>
        /// <param name="ver"></param>
        /// <returns></returns>
        public Tuple<int, int> GetOffset(TemplateSheetMatrixItem find, bool hor, bool ver)
        {
            if (find != null)
            {
                // Horizontal only: adds up IncreasedRow of every item whose Row is smaller than
                // the target's, whatever its column, and the column offset is 0. With tables at
                // rows 2 and 9 and the row-2 table grown by 4, the row-9 table gets (4, 0).
                if (hor && !ver)//水平
                {
                    var verItems = Items.ToList().FindAll(p => p.Row < find.Row).ConvertAll(p => p as TemplateSheetMatrixItem);
                    return verItems.Count > 0 ? new Tuple<int, int>(verItems.Select(p => p.IncreasedRow).Sum(), 0) : new Tuple<int, int>(0, 0);
                }

                // Vertical only: adds up IncreasedColumn of every item in a smaller column,
                // whatever its row, and the row offset is 0.
                if (!hor && ver)//垂直
                {
                    var horItems = Items.ToList().FindAll(p => p.Column < find.Column).ConvertAll(p => p as TemplateSheetMatrixItem);
                    if (horItems.Count > 0)
                    {
                        var col = horItems.Select(p => p.IncreasedColumn).Sum();
                        return new Tuple<int, int>(0, col);

                    }
                    return new Tuple<int, int>(0, 0);
                }

                // Both flags: only items strictly above and strictly to the left count, and both
                // their row and column growth are summed; an item on the same row or in the same
                // column contributes nothing.
                if (hor && ver)//水平+垂直
                {
                    var horveritems = Items.ToList().FindAll(p => p.Column < find.Column && p.Row < find.Row).ConvertAll(p => p as TemplateSheetMatrixItem);
                    if (horveritems.Count > 0)
                    {
                        var row = horveritems.Select(p => p.IncreasedRow).Sum();
                        var col = horveritems.Select(p => p.IncreasedColumn).Sum();
                        return new Tuple<int, int>(row, col);

                    }

                    return new Tuple<int, int>(0, 0);
                }
            }
            // Reached when find is null or both flags are false, so callers must handle a null
            // offset.
            return null;
        }
        /// <summary>
        /// 根据模板里的定义，计算Table location配置关系,形成一个Matrix矩阵记录Sheet关系,key:row,value:Matrix,Matrix.key:column,Matrix.value:row or None
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public Matrix CalcXmlTemplateMatrix(string tableName)
        {
            try
            {
                // Re-reads TemplateXmlPath on each call and takes the first Table in the whole
                // file whose source equals tableName, not limited to this sheet.
                XmlElement table = TemplateHelper.GetElementByAttributeValue(TemplateXmlPath, TemplateHelper.Table, TemplateHelper.TableSource, tableName);
                if (table == null)
                {
                    return null;
                }
                return CalcXmlTemplateMatrix(table, tableName);
            }
            catch (Exception e)
            {
                // Errors are logged and reported as null, the same result as a missing table.
                Log.Error($"TemplateSheet.CalcXmlTemplateMatrix table Name is {tableName}:", e);
            }

            return null;
        }
        /// <summary>
        /// 根据DATA_CONFIG_ITEM的定义，计算数据关系,形成一个Matrix矩阵记录Sheet关系,key:row,value:Matrix,Matrix.key:column,Matrix.value:row or None
        /// </summary>
        /// <param name="xmlElement"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Matrix CalcXmlTemplateMatrix(XmlElement xmlElement, string tableName)
        {

            if (xmlElement == null)
            {
                // Thrown before the try, so it reaches the caller instead of being logged.
                throw new ArgumentNullException("xmlElement");
            }
            try
            {
                if (string.IsNullOrEmpty(tableName))
                {
                    // With no name given, the source attribute names the table; without one, no
                    // matrix is built.
                    tableName = xmlElement.GetAttribute(TemplateHelper.TableSource);
                    if (string.IsNullOrEmpty(tableName))
                    {
                        return null;
                    }
                }
                string location = xmlElement.GetAttribute(TemplateHelper.TableLocation);
                string fields = xmlElement.GetAttribute(TemplateHelper.TableFields);
                string direction = xmlElement.GetAttribute(TemplateHelper.TableDirection);

                // Both location and fields must be present; otherwise null is returned.
                if (!string.IsNullOrEmpty(location))
                {
                    // An invalid location such as "$C$3" throws here and is logged by the catch
                    // below, giving null.
                    var reference = TemplateHelper.SplitExcelReference(location);
                    string column = reference.Item1;
                    int row = reference.Item2;
                    int columnIndex = TemplateHelper.GetExcelColumnIndex(column);
                    if (!string.IsNullOrEmpty(fields))
                    {
                        var labels = fields.Split(',');
                        var columnLabels = new List<string>();
                        // Pads columnIndex - 1 empty labels so the labels line up with sheet
                        // columns: location "C3" with fields "a,b,c" gives ["", "", "a", "b",
                        // "c"].
                        for (int i = 1; i < columnIndex; i++)
                        {
                            columnLabels.Add(string.Empty);
                        }

                        columnLabels.AddRange(labels);
                        //通过标签字段个数和位置，来确定Matrix的行数和列数
                        var template = new Matrix(tableName, columnLabels);
                        if (labels.Length > 0)
                        {
                            //第一个位置是location的位置，第二个开始就是其他标签字段
                            template.Add(row, columnIndex, column);
                            // With more than one label, direction decides what each following cell
                            // holds; ParseBoolean is given true as its fallback.
                            if (labels.Length > 1)
                            {
                                if (ExportTemplate.Export.Util.ParseUtil.ParseBoolean(direction,true))
                                {
                                    for (int i = 1; i < labels.Length; i++)
                                    {
                                        // Horizontal layout: each further label takes the next
                                        // column of the same row and stores that column's letters,
                                        // so "C3" with three fields adds (3, 4) = "D" and (3, 5) =
                                        // "E".
                                        var excelColumn = TemplateHelper.GetExcelColumnName(columnIndex + i);
                                        template.Add(row, columnIndex + i, excelColumn);
                                    }
                                }
                                else
                                {
                                    for (int i = 1; i < labels.Length; i++)
                                    {
                                        // Vertical layout still keys entries by the same row and
                                        // the next columns, but every entry stores row + 1 as its
                                        // value, so "C3" with three fields adds (3, 4) = 4 and (3,
                                        // 5) = 4.
                                        int excelRow = row + 1;
                                        template.Add(row, columnIndex + i, excelRow);
                                    }
                                }
                            }

                        }


                        // Returned even when only the location cell was added, as happens with a
                        // single field.
                        return template;

                    }
                }

                return null;
            }
            catch (Exception e)
            {
                Log.Error($"TemplateSheet.CalcXmlTemplateMatrix table Name is {tableName}:", e);
            }

            return null;
        }

        /// <summary>
        /// 工作表的矩阵存储条目
        /// </summary>
        public class TemplateSheetMatrixItem : MatrixItem
        {
            /// <summary>
            /// 构造函数
            /// </summary>
            /// <param name="matrixItem"></param>
            /// <param name="increasedRow"></param>
            /// <param name="increasedColumn"></param>
            public TemplateSheetMatrixItem(MatrixItem matrixItem, int increasedRow, int increasedColumn)
            {
                // The copied Row and Column are what GetOffset compares when deciding which items
                // lie above or to the left of a table.
                Row = matrixItem.Row;
                Column = matrixItem.Column;
                Label = matrixItem.Label;
                Value = matrixItem.Value;
                // Growth figures summed by GetOffset; they are set here but can be changed later
                // through the public setters.
                IncreasedRow = increasedRow;
                IncreasedColumn = increasedColumn;
            }

            /// <summary>
            /// MatrixItem的值是Matrix类型，在解析预算统计明细表时，该TableMatrix里的数据是解析之后的，包含了数据部分，而不是仅仅代表表格定义的格式矩阵
            /// </summary>
            public Matrix TableMatrix => Value as Matrix;

            /// <summary>
            /// 当前表格样式里所处的业务表格的位置垂直方向高度,记录了xml模板文件里当前表发生的行变化值
            /// </summary>
            public int IncreasedRow { get; set; }

            /// <summary>
            /// 当前表格样式里所处的业务表格的位置水平方向宽度,记录了xml模板文件里当前表发生的行变化值
            /// </summary>
            public int IncreasedColumn { get; set; }
        }

    }

}
