/*
 * Holds a purchase-apply item's specification features: the spec file ID, the
 * TechnicalSpecifications rows, and an edit status kept as a string rather than a number, which
 * nothing here parses.
 */
using Newtonsoft.Json;
using System.Collections.Generic;


namespace Velnera.Common.Qualatia.Models.Data
{
    public class SpecificationFeatureModel
    {
        public string Tech_Spec_File_ID { get; set; }
        /// <summary>
        /// ……（技术模板-规格特征 技术规范摘要）
        ///_____attbidRegulSpecBook（attbidRegulSpecBook）且根据需求对空数据进行删除____________（拼接表格）
        /// </summary>
        public List<TechnicalSpecifications> Tech_Spec_Item { get; set; }
        /// <summary>
        /// 编辑状态（0-尚未生成，1-生成报价模板）
        /// </summary>
        public string Tech_Spec_EditStatus { get; set; }
    }
}
