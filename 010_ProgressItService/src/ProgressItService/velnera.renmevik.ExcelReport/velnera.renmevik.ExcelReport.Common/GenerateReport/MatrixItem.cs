/*
 * Holds one matrix cell: a row and column set at construction and changeable only by subclasses, a
 * settable Value, and a Label that Matrix fills from its column names.
 */
namespace velnera.renmevik.ExcelReport.Common
{
    /// <summary>
    /// 矩阵单项
    /// </summary>
    public class MatrixItem
    {
        protected MatrixItem()
        {
            
        }
         public MatrixItem(int row, int column,object value=null)
         {
            this.Row = row;
            this.Column = column;
            this.Value = value;
        }
        public int Row { get; protected set; }
        public int Column { get; protected set; }
        public object Value { get; set; }
        public string Label { get; set; }
    }
}
