using System.Collections.Generic;


namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// Section holding one Package. SubbidOrd combines section and package numbers, so 101 is
    /// section 1, package 1 and 102 is section 1, package 2. Category is an int where 0 or 1
    /// selects the section kind.
    /// </summary>
    public class Subject
    {
        /// <summary>
        /// 虚拟标包标志
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 编号。如果是一级标包的子标包则有
        /// </summary>
        public string SubbidCode { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 所属父标段ID
        /// </summary>
        public string ParentID { get; set; }
        /// <summary>
        /// 标段分类：0采购标，1公务标
        /// </summary>
        public int Category { get; set; }
        /// <summary>
        /// 标包
        /// </summary>
        public Package Package { get; set; }
        /// <summary>
        /// 标段显示顺序，综合排号：例如标段1有2个标包,101表示：标段1下标包1
        /// </summary>
        public int SubbidOrd { get; set; }
        /// <summary>
        /// 轮次
        /// </summary>
        public List<PackageRoundPrice> RoundPriceList { get; set; }
    }
}
