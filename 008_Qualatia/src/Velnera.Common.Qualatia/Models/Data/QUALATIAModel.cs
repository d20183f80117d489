namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// Outer file model. Catalog is base64 of UTF-8 JSON that GetPurchase decodes into a Purchase.
    /// ZipFile is base64 of a zip file. The calc flags repeat those on Purchase.
    /// </summary>
    public class QUALATIAModel
    {
        /// <summary>
        /// 企标提交方式 （归并文件，解密标包主键，标包块,）
        /// </summary>
        public string Catalog { get; set; }

        /// <summary>
        ///企标不使用
        /// 企标提交方式  
        /// （电脑地址，解密标包主键，段，技术标包块，商务标包块，个数）
        /// </summary>
        public string PublicKey { get; set; }

        /// <summary>
        ///企标提交方式 
        /// （电脑地址，解密标包主键，段，商务标包块，技术标包块，个数）
        /// </summary>
        public string Business { get; set; }

        /// <summary>
        ///企标不使用
        /// 企标提交方式   
        /// （电脑地址，解密标包主键，段，技术标包块，商务标包块，个数）
        /// </summary>
        public string Technology { get; set; }
        /// <summary>
        ///企标不使用
        /// 企标提交方式  
        /// 压缩文件的BASE64编码字符串
        /// </summary>
        public string ZipFile { get; set; }

        /// <summary>
        /// 企标提交方式 
        /// </summary>
        public string TechnologyDoc { get; set; }

        /// <summary>
        /// 企标提交方式
        /// </summary>
        public string BusinessDoc { get; set; }

        /// <summary>
        /// 企标提交方式
        /// </summary>
        public string PriceDoc { get; set; }

        /// <summary>
        /// 企标提交方式
        /// </summary>
        public string QualificationPerformanceDoc { get; set; }

        /// <summary>
        /// 商务部分计算公式已生成表格标志
        /// </summary>
        public string BusinessCalFlag { get; set; }

        /// <summary>
        /// 技术部分计算公式已生成表格标志
        /// </summary>
        public string TechnologyCalFlag { get; set; }

        /// <summary>
        /// 计算报告已生成表格标志
        /// </summary>
        public string HistoryCalFlag { get; set; }

        /// <summary>
        /// 价格部分计算公式已生成表格标志
        /// </summary>
        public string PriceCalFlag { get; set; }
        /// <summary>
        /// This is the only bool member. It is false when absent from the JSON.
        /// </summary>
        public bool QualatiaExportFlag { get; set; }
    }
}
