/*
 * Describes one bid package and everything the bidder fills in for it, grouped into business,
 * technology, price and qualification-performance parts. Each part carries template types, an edit
 * status with a string edit date, and either a fixed-data entity or a dynamic additional entity
 * from the other models. Generate and submit version numbers, overall and per part, track packaged
 * files. Per-part MAC, CPU and disk strings record machine identifiers for the decryption files.
 * The class has no logic of its own; every value is a plain settable property.
 */
using System.Collections.Generic;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class Package
    {
        /// <summary>
        /// 标包ID
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 编号
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 标段ID
        /// </summary>
        public string ParentID { get; set; }
       
        /// <summary>
        /// 位置编码ID
        /// </summary>
        public string SGCCID { get; set; }
        /// <summary>
        /// 位置编码版本号
        /// </summary>
        public string QUALATIAVersion { get; set; }
        /// <summary>
        /// 轮次信息
        /// </summary>
        public BiddingRound Round { get; set; }

        /// <summary>
        /// 商务部分
        /// </summary>
        public string BusinessFixedTemplateType { get; set; }
        /// <summary>
        /// Names the business dynamic template, whose data is in BusinessAdditionalEntity;
        /// BusinessFixedEntity holds the fixed-template data.
        /// </summary>
        public string BusinessDynamicTemplateType { get; set; }
        /// <summary>
        /// Edit dates here are stored as strings and are never parsed or compared by the model.
        /// </summary>
        public Status BusinessFixedEditStatus { get; set; }
        public string BusinessFixedEditDate{ get; set; }
        public BusinessFixedDataModel BusinessFixedEntity { get; set; }
        public Status BusinessAdditionalEditStatus      { get; set; }
        public string BusinessAdditionalEditDate { get; set; }
        public DynamicDataModel BusinessAdditionalEntity { get; set; }
        
        /// <summary>
        /// 商务部分
        /// </summary>
        public Status BusinessStatus { get; set; }
        #region 技术部分
        /// <summary>
        /// The technology part mirrors the business part: template types, fixed and additional
        /// entities each with status and date, an overall TechnologyStatus, and
        /// Tech_SpecEditStatus/Tech_SpecEditDate for specification editing.
        /// </summary>
        public string TechnologyFixedTemplateType { get; set; } 
        public string TechnologyDynamicTemplateType { get; set; } 
        public Status Tech_SpecEditStatus { get; set; }
        public string Tech_SpecEditDate { get; set; } 
       
        public Status TechnologyFixedEditStatus { get; set; }
        public string TechnologyFixedEditDate { get; set; }
        public TechnologyFixedDataModel TechnologyFixedEntity { get; set; }
        public Status TechnologyAdditionalEditStatus { get; set; } 
        public string TechnologyAdditionalEditDate { get; set; } 
        public DynamicDataModel TechnologyAdditionalEntity { get; set; }
        public Status TechnologyStatus { get; set; } 
        #endregion
        #region 价格部分
        public Status PriceStatus { get; set; }
        public AttbidOrgFixedDataModel AttbidOrgFixedEntity { get; set; } 
        public TrenderDataModel TrenderEntity { get; set; }
        public string PriceType { get; set; }
        public string PriceMode { get; set; }
        public bool OverPriceFlag { get; set; } 
        /// <summary>
        /// These flags are strings rather than bools, so they hold whatever encoded values the
        /// source data supplies; nothing here parses or validates them.
        /// </summary>
        public string AllowForeignBidFlag { get; set; }
        public string WholeBidFlag { get; set; }
        public string OrigAttbidAgtSuppFlag { get; set; }
        public string AcceptComboAttbidFlag { get; set; }
        public string LargeFileFlag { get; set; }
        public string AcceptFactorageFlag { get; set; }
        public string NoteMax { get; set; }
        /// <summary>
        /// 总报价
        /// </summary>
        public decimal PackageTaxSumPrice  { get; set; }
        /// <summary>
        /// Kept beside PackageTaxSumPrice as a separate string; the model does not derive either
        /// value from the other.
        /// </summary>
        public string SignPackageTaxSumPrice { get; set; }
        /// <summary>
        /// Stored as given; unlike ProjectDetailQuote.DiscountRate it is not rounded on set.
        /// </summary>
        public decimal PackageDiscountRate { get; set; }
        /// <summary>
        /// 投标保证金
        /// </summary>
        public decimal Deposit { get; set; }

        /// <summary>
        /// Entrusted-party entries; each one composes its own FullName from its Name and Code.
        /// </summary>
        public List<AgtFixedDataModel> Agt { get; set; }
        public string AgtEditEditDate { get; set; }
        /// <summary>
        /// 投标方附注
        /// </summary>
        public Status PriceAttbidEditStatus { get; set; }
        public string PriceAttbidEditEditDate { get; set; }
        
      
        /// <summary>
        /// Qualification-performance part: template types, the overall and fixed-edit statuses, the
        /// edit date, and the fixed entity with voucher and description files.
        /// </summary>
        public string QPTemplateType { get; set; } 
        public string QualificationPerformanceTemplateType { get; set; }
        public Status QPStatus { get; set; }  
        public Status QPFixedEditStatus { get; set; }
        public string QPFixedEditDate { get; set; } 
        public QPFixedDataModel QPFixedEntity { get; set; }

        /// <summary>
        /// Purchase-apply items, each carrying its own price requirements, specification features,
        /// detailed quote and material list.
        /// </summary>
        public List<PurchaseApplyModel> PurchaseApply { get; set; }
        #endregion
        /// <summary>
        /// 解密标包上传-菜单提交方式展示 。从标包状态列表获取报文相关信息(表格里传的是旧数据，暂时采用从标包状态列表获取新数据的方式)
        /// </summary>
        public List<SubmitFileInfoModel> ListSubmitFileInfoModel { get; set; }
        /// <summary>
        /// 生成压缩包版本号
        /// </summary>
        public int GenerateVerNo { get; set; }
        /// <summary>
        /// 上传压包版本号
        /// </summary>
        public int SubmitVerNo { get; set; }

        /// <summary>
        /// Per-part generate and submit counters, beside the overall GenerateVerNo and SubmitVerNo.
        /// They are plain ints and stay 0 when absent from the JSON.
        /// </summary>
        public int GenerateBusinessVerNo { get; set; }
        public int GenerateTechnologyVerNo { get; set; }
        public int GeneratePriceVerNo { get; set; }
        public int GenerateQPVerNo { get; set; }
        public int SubmitBusinessVerNo { get; set; }
        public int SubmitTechnologyVerNo { get; set; } 
        public int SubmitPriceVerNo { get; set; }
        public int SubmitQPVerNo { get; set; }
        /// <summary>
        /// 企标暂无使用 售价=成本价+利润+税金
        /// </summary>
        public string MroRate { get; set; }
        /// <summary>
        /// 优惠率
        /// </summary>
        public string MroDiscountRate { get; set; }
        /// <summary>
        /// 加密的优惠率
        /// </summary>
        public string SignMroDiscountRate { get; set; }
        /// <summary>
        /// 单价是否万元
        /// </summary>
        public bool PriceTenThousandFoldFlag { get; set; } 
        /// <summary>
        /// 企标暂无使用 技术附注模板类型
        /// </summary>
        public string TechnologyAttbidTmplType { get; set; }
        /// <summary>
        /// 企标暂无使用 报价附注模板类型
        /// </summary>
        public string PriceAttbidTmplType { get; set; }
        /// <summary>
        /// 标包在所属标的下的顺序号
        /// </summary>
        public int bidpkgOrd { get; set; } 
        /// <summary>
        /// 是否允许投标人下载上传【基准技术规范书】【技术附件（CIS）】  这两部分的 技术规范摘要模板
        /// </summary>
        public string BasicCisAttbidFlag { get; set; }
        /// <summary>
        /// 是否填报材料表  当前持久化价格部分study里面独立的材料表
        /// 1不填报材料表 0填报材料表
        /// </summary>
        public string MatMainFlag { get; set; }
        /// <summary>
        /// 投标解密文件MAC地址（多个用英文逗号,分割）
        /// </summary>
        public string BusinessMacAddress { get; set; }
        /// <summary>
        /// Machine identifiers for the business part. The price, QP and technology parts repeat the
        /// MAC, CPU and disk fields, but only the business part also has IPv4 and IPv6 address
        /// fields.
        /// </summary>
        public string BusinessCpuSN { get; set; }
        public string BusinessDiskSN { get; set; }
        public string BusinessIPAddress { get; set; }
        /// <summary>
        /// IPv6地址
        /// </summary>
        public string BusinessIPv6Address { get; set; }
        /// <summary>
        /// 投标解密文件MAC地址（多个用英文逗号,分割）
        /// </summary>
        public string PriceMacAddress { get; set; }
        public string PriceCpuSN { get; set; }
        public string PriceDiskSN { get; set; }
        /// <summary>
        /// 投标解密文件MAC地址（多个用英文逗号,分割）
        /// </summary>
        public string QPMacAddress { get; set; }
        public string QPCpuSN { get; set; }
        public string QPDiskSN { get; set; }
        /// <summary>
        /// 投标解密文件MAC地址（多个用英文逗号,分割）
        /// </summary>
        public string TechnologyMacAddress { get; set; }
        public string TechnologyCpuSN { get; set; }
        public string TechnologyDiskSN { get; set; }
        /// <summary>
        /// 商务大压缩文件名称
        /// </summary>
        public string BusLargeFileName { get; set; }
        /// <summary>
        /// 技术大压缩文件名称
        /// </summary>
        public string TechLargeFileName { get; set; }
        /// <summary>
        /// 技术大文件ID
        /// </summary>
        public string TechnologyLargeFileID { get; set; }
        /// <summary>
        /// Kept beside TechnologyLargeFileID as a separate string; nothing here links the two.
        /// </summary>
        public string TechnologyLargeFileShow { get; set; }
        /// <summary>
        /// 商务大文件ID
        /// </summary>
        public string BusinessLargeFileID { get; set; }
        public string BusinessLargeFileShow { get; set; }
        /// <summary>
        /// 签署单位名称（标包处开关投标代表）
        /// </summary>
        public string SignOrgName { get; set; }
        /// <summary>
        /// 签署单位名称开关
        /// </summary>
        public string SignOrgNameFlag { get; set; }

    }
}
