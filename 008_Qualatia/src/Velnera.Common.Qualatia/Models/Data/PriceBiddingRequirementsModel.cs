/*
 * Holds a purchase-apply item's price requirements: the quote requirement rows, the clarification
 * file IDs as one comma-separated string, an ObservableCollection of file entries that raises
 * change notifications, and the component unit type.
 */
using Velnera.Common.Qualatia.Models.View;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace Velnera.Common.Qualatia.Models.Data
{
    public class PriceBiddingRequirementsModel
    {
        public string Tech_Spec_File_ID { get; set; }
        /// <summary>
        /// 报价要求
        /// </summary>
        public List<PriceRequirementsItems> Price_Spec_Item { get; set; }
        /// <summary>
        /// 询标澄清文件ID、分析报告ID,（多个用英文逗号分割，前端截取第一个）
        /// </summary>
        public string AnalysisFile { get; set; }
        /// <summary>
        /// 询标澄清文件
        /// </summary>
        public ObservableCollection<FixedFileModel> ListAnalysisFile { get; set; }
        /// <summary>
        /// 组件单位类型
        /// </summary>
        public string CmpnUnitType { get; set; }
    }
}
