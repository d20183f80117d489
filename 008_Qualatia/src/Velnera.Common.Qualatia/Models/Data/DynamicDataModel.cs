/*
 * Holds a package's additional dynamic-template data: the package and round it belongs to, plus a
 * free-form name-to-value map. The map's values keep whatever types the JSON deserializer produced
 * for them.
 */
using System.Collections.Generic;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class DynamicDataModel
    {
        public string ID { get; set; }
        /// <summary>
        /// 标包编号
        /// </summary>
        public string PackageID { get; set; }
        /// <summary>
        /// 采购轮次
        /// </summary>
        public string BidRound { get; set; }

        /// <summary>
        /// 动态表数据
        /// </summary>
        public Dictionary<string,object> Properties { get; set; }

        
    }
  
}
