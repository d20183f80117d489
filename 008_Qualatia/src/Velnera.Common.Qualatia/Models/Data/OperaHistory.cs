using System.Collections.Generic;


namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// Operation record of one part. The dates are strings in whatever form the source stored, and
    /// nothing here parses them.
    /// </summary>
    public class OperaHistory
    {
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 编辑时间
        /// </summary>
        public string EditDate { get; set; }
        /// <summary>
        /// 最新文件生成时间
        /// </summary>
        public string GenerateDate { get; set; }
        /// <summary>
        /// 文件生成列表
        /// </summary>
        public List<string> GenerateFiles { get; set; }
    }
}
