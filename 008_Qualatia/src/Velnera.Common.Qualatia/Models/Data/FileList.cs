namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// File carries the whole document as base64 text. FileName and FilePath are separate and not
    /// read from it.
    /// </summary>
    public class FileList
    {
        /// <summary>
        /// 文档的BASE64编码字符串
        /// </summary>
        public string File { get; set; }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath { get; set; }
    }
}
