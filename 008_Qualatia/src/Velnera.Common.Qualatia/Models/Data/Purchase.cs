namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// Purchase data decoded by QualatiaService.GetPurchase from the base64 Catalog field. It nests
    /// Subject, then Package, then materials. Most flags and codes are strings. Type uses "1", "2"
    /// and "3" for business, technology and price. OTBVersion is used for business and technology
    /// uploads; UTCVersion is used for price uploads. Each part keeps its own document path, calc
    /// flag and OperaHistory. PublicKey holds a path, not key material.
    /// </summary>
    public class Purchase
    {
        /// <summary>
        /// Record ID, separate from PurchaseID, which is the purchase project ID.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 采购项目ID
        /// </summary>
        public string PurchaseID { get; set; }
        /// <summary> 
        /// 项目应用编号
        /// </summary>
        public string PurprjCode { get; set; }
        /// <summary>
        /// 步骤名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 项目名称
        /// </summary>
        public string PrjName { get; set; }
        /// <summary>
        /// 招标代理Id
        /// </summary>
        public string BidAgtID { get; set; }
        /// <summary>
        /// 招标代理名称
        /// </summary>
        public string BidAgtName { get; set; }
        /// <summary>
        /// 招标代理全名称
        /// </summary>
        public string BidAgt { get; set; }
        /// <summary>
        /// 招标单位
        /// </summary>
        public string BidOrg { get; set; }
        /// <summary>
        /// 开标时间
        /// </summary>
        public string OpenbidTime { get; set; }
        /// <summary>
        /// 商务模板名称
        /// </summary>
        public string MateTypeBusiness { get; set; }
        /// <summary>
        /// 技术模板名称
        /// </summary>
        public string MateTypeTech { get; set; }
        /// <summary>
        /// 价格模板名称
        /// </summary>
        public string MateTypePrice { get; set; }
        /// <summary>
        /// 资质业绩模版名称
        /// </summary>
        public string MateTypeQual { get; set; }
        /// <summary>
        /// 所属分类
        /// </summary>
        public PurchaseFileCatgory Category { get; set; }
        /// <summary>
        /// 标段列表
        /// </summary>
        public Subject Subject { get; set; }
        /// <summary>
        ///  技术部分提交文件存放路径
        /// </summary>
        public string TechnologyDocPath { get; set; }
        /// <summary>
        /// 商务部分提交文件存放路径
        /// </summary>
        public string BusinessDocPath { get; set; }
        /// <summary>
        /// 报价部分提交文件存放路径
        /// </summary>
        public string PriceDocPath { get; set; }
        /// <summary>
        /// 资质业绩提交文件存放路径
        /// </summary>
        public string QualificationPerformanceDocPath { get; set; }
        /// <summary>
        /// 公钥文件路径
        /// </summary>
        public string PublicKey { get; set; }

        #region 投标方上传标包数据

        /// <summary>
        /// 包类型 1商务 2技术 3报价
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 上传商务、技术部分标包文件使用 投标保存时系统分配的OTB版本号
        /// </summary>
        public string OTBVersion { get; set; }
        /// <summary>
        /// 上传价格部分文件使用 投标文件开标一览标包版本号
        /// </summary>
        public string UTCVersion { get; set; }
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
        /// 当前操作商务信息
        /// </summary>
        public OperaHistory BusOperaHistory { get; set; }
        /// <summary>
        /// 当前操作价格部分信息
        /// </summary>
        public OperaHistory PriOperaHistory { get; set; }
        /// <summary>
        /// 资质业绩操作记录
        /// </summary>
        public OperaHistory QPOperaHistory { get; set; }
        /// <summary>
        /// 当前操作技术部分信息
        /// </summary>
        public OperaHistory TechOperaHistory { get; set; }
        /// <summary>
        /// 是否发标
        /// </summary>
        public string VisFlag { get; set; }
        /// <summary>
        /// //0未发布, 1已发布
        /// </summary>
        public string IsLimitProof { get; set; }

        #endregion
    }
}
