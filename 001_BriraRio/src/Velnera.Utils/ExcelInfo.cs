namespace Velnera.Utils
{
    /// <summary>
    /// 表达一个Excel 的数据信息
    /// </summary>
    public class ExcelInfo
    {
        /// <summary>
        /// Excel 文件的绝对路径
        /// </summary>
        public string FullPath
        {
            // Nothing checks that the path is absolute; it stays null until assigned.
            set;
            get;
        }

        /// <summary>
        /// Excel 对MIME的映射
        /// </summary>
        public string Mapped
        {
            set;
            get;
        }

        /// <summary>
        /// Excel的位数
        /// </summary>
        public string Bitness
        {
            // Stored as free text, not a number; no values are enforced here.
            set;
            get;
        }
    }
}
