/*
 * Plain data holder for a supplier's technical and business response: a Difference flag,
 * single-string file fields paired with string lists, item deviation value and remark, and
 * qualification fields. It has no logic, and each auto-property is independent of the others.
 */
using Velnera.Common.Qualatia.Models.View;
using System.Collections.Generic;
using System.ComponentModel;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class TechnologyFixedDataModel
    {
        public string ID
        { get; set; }
        /// <summary>
        /// IsTechDifEnable and HasTechnologyDif are separate values; nothing here keeps them
        /// consistent.
        /// </summary>
        public bool IsTechDifEnable
        { get; set; }

        //--------------------------- 商务交互响应参数 ------------------------
        public Difference HasTechnologyDif
        { get; set; }
        /// <summary>
        /// Kept apart from ListTechnologyDifference; the class never derives one from the other.
        /// </summary>
        public string TechnologyDifference // 供应商技术（商务）偏差文件，存Id字符串
        { get; set; }
        [Description("技术偏差表")]
        public List<string> ListTechnologyDifference
        { get; set; }
        public string TechSpecDrawing // 专用技术资料 专用技术规范要求的图纸
        { get; set; }
        [Description("专用技术规范要求的图纸")]
        public List<string> ListTechSpecDrawing
        { get; set; }
        public string ReplyFile
        { get; set; }
        [Description("专项应答文件")]
        public List<string> ListReplyFiles
        { get; set; }
        public string ItemDiffValue
        { get; set; }
        public string ItemDiffRemark
        { get; set; }
        //---------------------------------------------------------------------------------------

        //--------------------------- 供应商企业资质文件 -------------------
        public List<string> ListTechParamTbl
        { get; set; }
        public string vourcherCode
        { get; set; }
        public string socialCode
        { get; set; }
        [Description(" 关键人员对比投标凭证")]
        public List<string> ListBasicCisAttbidFile
        { get; set; }
    }//---------------------------------------------------------------------------------------


}
