namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// Pur_file_type is a string from "1" to "4", adding "4" for performance, whereas Purchase.Type
    /// lists only "1" to "3".
    /// </summary>
    public class SubmitFileInfoModel
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string File_name { get; set; }
        /// <summary>
        /// 文件类型（1商务2技术3报价4业绩）
        /// </summary>
        public string Pur_file_type { get; set; }
    }
}
