/*
 * Models a sparse grid of MatrixItem cells addressed by row and column, with optional typed column
 * names that label cells and shape a DataTable. Each cell is held twice: in a flat list that
 * serves lookups, counts and removals, and in the Rows dictionary grouped by row number, which the
 * DataTable conversion reads. Every insertion goes through the two-coordinate indexer setter,
 * which labels the cell from ColumnNames and updates both structures, so ColumnNames should be set
 * before cells are added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using log4net;

namespace velnera.renmevik.ExcelReport.Common
{
    /// <summary>
    /// 行列坐标抽象模型
    /// </summary>
    public class Matrix
    {
        /// <summary>
        /// Used by the CreateTable overloads to record a missing table name.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(Matrix));

        public const string ComponentDistField = "F";
        /// <summary>
        /// Every cell in insertion order; lookups scan it linearly, so each access takes time
        /// proportional to the cell count.
        /// </summary>
        private readonly List<MatrixItem> _items;
        /// <summary>
        /// 便于其它程序引用Column使用，留下中文转用字段
        /// </summary>
        private List<Tuple<string, Type>> _columnNames;
        /// <summary>
        /// 记录每个Item对象的索引
        /// <param name="<int">行号</param>
        /// <param name="<List<>">Row中的列集合</param>
        /// </summary>
        public Dictionary<int, List<MatrixItem>> Rows { get; }
        /// <summary>
        /// Every other constructor chains here, so _items and Rows are never null.
        /// </summary>
        public Matrix()
        {
            _items = new List<MatrixItem>();
            _columnNames = new List<Tuple<string, Type>>();
            Rows = new Dictionary<int, List<MatrixItem>>();
        }

        public Matrix(string name) : this()
        {
            Name = name;
        }
        public Matrix(string name, List<Tuple<string, Type>> columnNames) : this(name)
        {
            // Keeps the caller's list itself, not a copy, so later edits to that list change the
            // matrix's columns; a null list leaves ColumnNames null.
            _columnNames = columnNames;

        }
        public Matrix(string name, List<string> columnNames) : this(name)
        {
            // Each name is typed as string; a null or empty list leaves no columns.
            if (columnNames?.Count > 0)
            {
                foreach (var col in columnNames)
                {

                    this._columnNames.Add(new Tuple<string, Type>(col, typeof(string)));
                }
            }
        }
        public Matrix(string name, int columnCount, string fieldFormat = null) : this(name, columnCount, typeof(string), fieldFormat)
        {
        }
        public Matrix(string name, int columnCount, Type type, string fieldFormat = null) : this(name)
        {
            // Naming columns needs a table name and a type; a count of zero or less skips both the
            // check and the column creation.
            if ((columnCount > 0) && (type == null || string.IsNullOrEmpty(name)))
            {
                throw new ArgumentNullException("name or type");
            }
            if (columnCount > 0)
            {
                if (string.IsNullOrEmpty(fieldFormat))
                {
                    fieldFormat = "F{0}";
                }
                // Names are numbered from 1: a count of 3 with the default format gives F1, F2 and
                // F3, all of the given type.
                for (int i = 1; i <= columnCount; i++)
                {
                    _columnNames.Add(new Tuple<string, Type>(string.Format(fieldFormat, (i)), type));
                }
            }
        }


        #region 简单属性
        /// <summary>
        /// 矩阵名称，一般为数据表名
        /// </summary>
        public string Name { get; }
        public bool HasName => !string.IsNullOrEmpty(Name);
        /// <summary>
        /// 矩阵列名称，一般为数据表中列名称，可选，若无将按照顺序从1开始添加
        /// </summary>
        public List<Tuple<string, Type>> ColumnNames => _columnNames;

        /// <summary>
        /// 矩阵具体数据项目
        /// </summary>
        public IReadOnlyList<MatrixItem> Items => _items;

        /// <summary>
        /// 将<see cref="ColumnNames"/>转换为 列号+列名 的字典列表
        /// </summary>
        public Dictionary<int, string> LabelDictionary
        {
            get
            {
                // Rebuilt on every read; keys are 1-based, so column 1 maps to the first
                // ColumnNames entry, matching the 1-based columns that Add assigns.
                var dict = new Dictionary<int, string>();
                if (this.ColumnNames?.Count > 0)
                {
                    int i = 1;
                    foreach (var col in this.ColumnNames)
                    {
                        dict.Add(i++, col.Item1);
                    }
                }
                return dict;
            }
        }

        /// <summary>
        /// 矩阵最大的行数
        /// </summary>
        public int RowCount => IsEmpty ? 0 : this._items.Select(p => p.Row).ToList().Max();
        /// <summary>
        /// 矩阵最小的行数
        /// </summary>
        public int RowMin => IsEmpty ? -1 : this._items.Select(p => p.Row).ToList().Min();
        /// <summary>
        /// 矩阵最大列数
        /// </summary>
        public int ColumnCount => IsEmpty ? 0 : this._items.Select(p => p.Column).ToList().Max();
        /// <summary>
        /// 矩阵最小列数
        /// </summary>
        public int ColumnMin => IsEmpty ? -1 : this._items.Select(p => p.Column).ToList().Min();   

        /// <summary>
        /// 矩阵是否为空
        /// </summary>
        public bool IsEmpty => this._items == null || this._items.Count == 0;

        #endregion

        /// <summary>
        /// 获取某行列表
        /// </summary>
        /// <param name="index"> 列号</param>
        /// <param name="isRow">行优先</param>
        /// <returns></returns>
        public List<MatrixItem> this[int index, bool isRow = true]
        {
            get
            {
                if (!IsEmpty)
                {
                    // Row mode returns one row's cells sorted by column, column mode one column's
                    // cells sorted by row; each call builds a new list.
                    return isRow
                        ? this._items.FindAll(p => p.Row == index).OrderBy(p => p.Column).ToList()
                        : this._items.FindAll(p => p.Column == index).OrderBy(p => p.Row).ToList();
                }
                return new List<MatrixItem>();
            }
        }

        /// <summary>
        /// 根据列名与行号获取单元格值
        /// </summary>
        public object this[int row, string label]
        {
            get
            {
                if (!IsEmpty)
                {
                    // Searches the row's cells in column order and returns the Value of the first
                    // whose Label equals label (ordinal, case-sensitive), or null when none
                    // matches.
                    return this[row].Find(p =>
                    {
                        if (!string.IsNullOrEmpty(p.Label))
                            return p.Label.Equals(label);
                        return false;
                    })?.Value;
                }
                return null;
            }
        }

        /// <summary>
        /// 根据行列坐标和索引获取单元格值
        /// </summary>
        public MatrixItem this[int row, string label, int item]
        {
            get
            {
                if (!IsEmpty)
                {

                    // Same search as the previous indexer, but returns the cell itself so its
                    // Value can be changed in place.
                    return this[row].Find(p =>
                    {
                        if (!string.IsNullOrEmpty(p.Label))
                            return p.Label.Equals(label);
                        return false;
                    });
                }
                return null;
            }
        }

        /// <summary>
        ///     根据行列坐标获取单元格值，如果没有找到则返回null，若是赋值，则若不存在则插入
        /// </summary>
        public MatrixItem this[int row, int column]
        {
            get
            {
                if (this.IsEmpty)
                {
                    return null;
                }
                // Linear search; returns null when no cell has both coordinates.
                return this._items.Find(p => p.Row == row && p.Column == column);
            }
            set
            {
                // The lookup uses the indexer arguments, while a new cell is stored with its own
                // Row and Column; Add passes the cell's own coordinates, so the two agree.
                var item = this[row, column];
                // A column within ColumnNames gives the incoming cell that column's name as Label;
                // with columns A and B, a cell set at column 2 gets Label B.
                if (LabelDictionary?.Count > 0 && LabelDictionary.ContainsKey(column))
                    value.Label = LabelDictionary[column];
                if (item == null)//这里重新插入一行数据时，不能仅添加行value，因为必须找到列值，将该行child填上去
                {
                    // A new cell is appended to the flat list and to its row's list in Rows; the
                    // row's first cell creates that list.
                    _items.Add(value);
                    List<MatrixItem> itemList;
                    if (this.Rows.TryGetValue(row, out itemList))
                    {
                        itemList.Add(value);
                    }
                    else
                    {
                        this.Rows.Add(row, new List<MatrixItem>() { value });
                    }
                }
                else
                {
                    // For an existing cell only the Value is copied; the stored instance and its
                    // Label stay in place, unlike ReplaceItem, which stores the new instance.
                    item.Value = value.Value;
                    List<MatrixItem> itemList;
                    if (!this.Rows.TryGetValue(row, out itemList))
                    {
                        this.Rows.Add(row, new List<MatrixItem>() { value });
                    }
                }

            }
        }

        /// <summary>
        /// 在现有矩阵列中查找某列，并修改矩阵列类型
        /// </summary>
        /// <param name="column">列名</param>
        /// <param name="type">列类型</param>
        /// <returns></returns>
        public Matrix UpdateColumnType(string column, Type type)
        {
            // An empty name or a matrix with no column names returns unchanged; an unknown name
            // throws.
            if (string.IsNullOrEmpty(column)) return this;
            if (this.ColumnNames?.Count > 0)
            {
                var oldCol = this.ColumnNames.Find(p => p.Item1.Equals(column));
                if (oldCol == null)
                {
                    throw new Exception("can not find column " + column + " in matrix " + this.Name + "!");
                }
                var index = this.ColumnNames.IndexOf(oldCol);
                // A null type falls back to string; the tuple is replaced at its index because
                // tuples are immutable, so column order is preserved.
                var newCol = new Tuple<string, Type>(column, type ?? typeof(string));
                this.ColumnNames[index] = newCol;
            }
            return this;
        }

        public bool Find(int row, int column)
        {
            // True only when a cell exists at exactly these coordinates; an empty matrix gives
            // false.
            return this._items?.Count > 0 &&
                   this._items.Find(p => p.Row == row && p.Column == column) != null;
        }

        /// <summary>
        /// 不知道列坐标，添加矩阵单元格，默认添加到最后一个列位置
        /// </summary>
        public Matrix Add(int row, object value)
        {
            if (IsEmpty)
            {
                return Add(new MatrixItem(row, 1, value));
            }
            // Appends after the highest column used in the row, not after the last one added: a
            // row with cells in columns 1 and 4 gets the new cell in column 5; a new row starts at
            // column 1.
            var list = this._items.FindAll(p => p.Row == row);
            if (list.Count > 0)
            {
                int max = list.Select(p => p.Column).Max();
                return Add(new MatrixItem(row, max + 1, value));
            }
            return Add(new MatrixItem(row, 1, value));
        }

        /// <summary>
        /// 添加矩阵单元格
        /// </summary>
        /// <param name="row">行</param>
        /// <param name="column">列</param>
        /// <param name="value">值</param>
        public Matrix Add(int row, int column, object value)
        {
            return Add(new MatrixItem(row, column, value));
        }
        /// <summary>
        /// 添加矩阵单元格
        /// </summary>
        public Matrix Add(MatrixItem item)
        {
            // Null is ignored; otherwise the indexer setter either inserts the cell or overwrites
            // the Value of the cell already at those coordinates.
            if (item == null)
            {
                return this;
            }
            this[item.Row, item.Column] = item;
            return this;
        }


        /// <summary>
        /// 矩阵行添加一个单元格，将自动追加到后面列如果该行相同列已存在，则覆盖原值,矩阵为空时从第一列填充
        /// </summary>
        public Matrix AddRowValue(object value)
        {
            // RowCount is the highest row number, not a count, so the value goes after the last
            // column of the highest row; on an empty matrix RowCount is 0, so the first value
            // lands at row 0, column 1.
            return Add(this.RowCount, value);
        }
        /// <summary>
        /// 删除矩阵某行
        /// </summary>
        /// <param name="row"></param>
        public void RemoveRow(int row)
        {
            if (this.IsEmpty)
            {
                return;
            }
            // Removes from both structures so the flat list and Rows stay consistent.
            this._items.RemoveAll(p => p.Row == row);
            List<MatrixItem> rowItems;
            if (this.Rows.TryGetValue(row, out rowItems))
            {
                rowItems.Clear();
                this.Rows.Remove(row);
            }
        }
        /// <summary>
        /// 删除单元格
        /// </summary>
        /// <param name="item"></param>
        public Matrix RemoveItem(MatrixItem item)
        {
            if (item == null)
            {
                return this;
            }
            // Matches by coordinates, so the stored cell is removed even when item is a different
            // instance.
            var matrixItem = this[item.Row, item.Column];
            if (matrixItem != null)
            {
                _items.Remove(matrixItem);
                this.Rows[item.Row]?.Remove(matrixItem);
            }
            return this;
        }
        /// <summary>
        /// 删除单元格
        /// </summary>
        public Matrix RemoveItem(int row, int column)
        {
            var matrixItem = this[row, column];
            if (matrixItem != null)
            {
                _items.Remove(matrixItem);
                this.Rows[row]?.Remove(matrixItem);
            }
            return this;
        }
        /// <summary>
        /// 替换单元格
        /// </summary>
        public Matrix ReplaceItem(MatrixItem item)
        {
            if (item == null)
            {
                return this;
            }
            // Removing first makes Add insert item as a new instance rather than only copying its
            // Value into the old cell.
            RemoveItem(item.Row, item.Column);
            Add(item);
            return this;
        }

        /// <summary>
        /// 矩阵转换为数据表格
        /// </summary>
        public static implicit operator DataTable(Matrix matrix)
        {
            // Returns null when the matrix has no Name, because CreateTable then yields null.
            var dt = matrix.CreateTable(matrix.Name, matrix.ColumnNames);
            if (dt != null)
            {
                if (matrix.Rows?.Count > 0)
                {
                    // Each Rows entry becomes one DataTable row, in the dictionary's enumeration
                    // order rather than sorted by row number.
                    foreach (var row in matrix.Rows)
                    {
                        if (row.Value?.Count > 0)
                        {
                            // Slots that no cell fills are left null in the array.
                            var values = new object[dt.Columns.Count];
                            for (var i = 0; i < row.Value.Count; i++)
                            {
                                if (row.Value[i] != null)
                                {
                                    //按单元格所在列的列名放入对应的列
                                    var index = dt.Columns.IndexOf(row.Value[i].Label);
                                    // A cell whose Label matches no column name is not written.
                                    if (index >= 0)
                                    {
                                        // A null Value is written as an empty string.
                                        values[index] = row.Value[i].Value == null ? string.Empty : row.Value[i].Value;
                                    }
                                }
                                else
                                {
                                    values[i] = string.Empty;
                                }
                            }
                            dt.Rows.Add(values);
                        }
                    }
                }
            }
            return dt;
        }

        public DataTable CreateTable(string tableName, List<Tuple<string, Type>> columns)
        {
            if (!string.IsNullOrEmpty(tableName))
            {
                var dt = new DataTable(tableName);
                if (columns?.Count > 0)
                {
                    foreach (var col in columns)
                    {
                        // Columns with an empty name are skipped and a null type becomes string; a
                        // repeated name makes DataColumnCollection.Add throw
                        // DuplicateNameException.
                        if (!string.IsNullOrEmpty(col.Item1))
                        {
                            if (col.Item2 != null)
                            {
                                dt.Columns.Add(col.Item1, col.Item2);
                            }
                            else
                            {
                                dt.Columns.Add(col.Item1, typeof(string));
                            }
                        }
                    }
                }
                return dt;
            }
            // Without a table name no table is built; the error is logged and null is returned.
            _log.Error("ReportData.CreateTable:table name is null");
            return null;
        }

        public DataTable CreateTable(string tableName, List<string> columns)
        {
            // Same as the typed overload, but every column is a string.
            if (!string.IsNullOrEmpty(tableName))
            {
                var dt = new DataTable(tableName);
                if (columns?.Count > 0)
                {
                    foreach (var col in columns)
                    {
                        if (!string.IsNullOrEmpty(col))
                        {
                            dt.Columns.Add(col, typeof(string));
                        }
                    }
                }
                return dt;
            }
            _log.Error("ReportData.CreateTable:table name is null");
            return null;
        }

        /// <summary>
        /// 排序，去除无用项并将所有项顺序定位
        /// </summary>
        public void Sort()
        {
            if (this.Rows?.Count > 0)
            {

            }
        }

        /// <summary>
        /// 清空数据
        /// </summary>
        public void Clear()
        {
            // Column names are kept; only the cells are removed from both structures.
            this._items?.Clear();
            this.Rows.Clear();
        }
    }
}
