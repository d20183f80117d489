using System.Collections.Generic;

namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// 包下的具体材料(企业级标准)
    /// </summary>
    public class PurchaseApplyModel
    {
        /// <summary>
        /// Quantity is a decimal, but PackagePrice, LinePrice, BudgetTotPrice and WeightCoefficient
        /// are strings, so they must be parsed before any arithmetic. Batch numbers are kept
        /// separately for the technology, price and business parts. MatMainFlag is "1" when the
        /// material table is not filled and "0" when it is, so compare it as text. Prices in
        /// MatMainList rows are rounded to 6 decimals when set. PriceTenThousandFoldFlag is a bool,
        /// unlike the string flags.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 父ID
        /// </summary>
        public string ParentID { get; set; }
        /// <summary>
        ///  （采购模板带表格）技术规范文件ID
        /// </summary>
        public string Tech_Spec_File_ID { get; set; }
        /// <summary>
        /// 材料编号
        /// </summary>
        public string TechSpecCode { get; set; }
        /// <summary>
        /// 技术规范文件名称
        /// </summary>
        public string Tech_Spec_File_Name { get; set; }
        /// <summary>
        /// 单价分析模板类型
        /// </summary>
        public string UnitPriceAnalysisTemplateType { get; set; }
        /// <summary>
        /// 采购申请单号
        /// </summary>
        public string PurchaseNumber { get; set; }
        /// <summary>
        /// 物料代码
        /// </summary>
        public string MaterialCoding { get; set; }
        /// <summary>
        /// 材料名称
        /// </summary>
        public string MaterialName { get; set; }
        /// <summary>
        /// 采购申请行号
        /// </summary>
        public string PurchaseApplyLineNmuber { get; set; }
        /// <summary>
        /// 提报需求工程唯一编码
        /// </summary>
        public string ProvReqUniqueCode { get; set; }
        /// <summary>
        /// 提报需求单位名称
        /// </summary>
        public string ProjectOrganization { get; set; }
        /// <summary>
        /// 物料描述
        /// </summary>
        public string ExtendedDescription { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public decimal Quantity { get; set; }
        /// <summary>
        /// 含税价（基地）
        /// </summary>
        public string PackagePrice { get; set; }
        /// <summary>
        /// 总价（行）
        /// </summary>
        public string LinePrice { get; set; }
        /// <summary>
        /// 指导限价（本部）
        /// </summary>
        public string BudgetTotPrice { get; set; }
        /// <summary>
        /// 价格部分：询标澄清文件
        /// </summary>
        public PriceBiddingRequirementsModel Price_Requirements { get; set; }
        /// <summary>
        /// 规格特征 
        /// </summary>
        public SpecificationFeatureModel Spec_Feat { get; set; }
        /// <summary>
        /// 报价部分：描述记录 
        /// </summary>
        public ProjectDetailQuote ProjectDetailQuote { get; set; }
        /// <summary>
        ///企标暂无使用  是否采用万元价格
        /// </summary>
        public bool PriceTenThousandFoldFlag { get; set; }
        /// <summary>
        /// 技术部分：批次号
        /// </summary>
        public string BatchNumberSpec { get; set; }
        /// <summary>
        /// 企标暂无使用 单位工程名称
        /// </summary>
        public string PrjName { get; set; }
        /// <summary>
        /// 价格部分批次号
        /// </summary>
        public string BatchNumberPri { get; set; }
        /// <summary>
        /// 商务部分批次号
        /// </summary>
        public string BatchNumberMod { get; set; }
        /// <summary>
        /// 投标方是否填报材料表 1不填报材料表 0填报材料表
        /// </summary>
        public string MatMainFlag { get; set; }
        /// <summary>
        /// 物料标识（不支持直接修改）
        /// </summary>
        public List<MatMainModel> MatMainList { get; set; }

        /// <summary>
        /// 模板类型
        /// </summary>
        public string TmplName { get; set; }

        /// <summary>
        /// 权重系数(咨询评审选取)
        /// </summary>
        public string WeightCoefficient { get; set; }

      
    }
}
