/*
 * Describes one component-material row of price requirements: the given fields plus the
 * bidder-entered fields ending in W, with Description attributes supplying column captions.
 * Setting the quantity CmpnQtyW or the unit price CmpnUnitPrice recomputes CmpnTaxTotPrice as
 * their product, rounded to six decimals away from zero. The recalculation runs only when the
 * other factor is nonzero, so whichever of the two is set second refreshes the total.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class PriceRequirementsItems
    {
        /// <summary>
        /// The quantity is a double while prices are decimal, so the product goes through
        /// Convert.ToDecimal.
        /// </summary>
        [JsonIgnore]
        private double _cmpnQtyW;
        [JsonIgnore]
        private decimal _cmpnUnitPrice;

        /// <summary>
        /// 组件材料费用序号
        /// </summary>
        [Description("序号")]
        public string Number { get; set; }

        /// <summary>
        /// 组件材料费名称
        /// </summary>
        [Description("组件材料费用项目名称")]
        public string CmpnName { get; set; }

      

        /// <summary>
        /// 组件单位
        /// </summary>
        [Description("组件单位")]
        public string CmpnUnitName { get; set; }

        /// <summary>
        /// 组件数量
        /// </summary>
        [Description("组件数量")]
        public string CmpnQty { get; set; }

        /// <summary>
        /// 型式、规格
        /// </summary>
        [Description("型式、规格")]
        public string Spec { get; set; }

        /// <summary>
        /// 包括工程量及生产与施工要求、材料及设备的数量、材料及设备的参考产地或制造商等内容的详细说明
        /// </summary>
        [Description("说明")]
        public string Comments { get; set; }

        /// <summary>
        /// 货物详细描述
        /// </summary>
        [Description("货物描述（名称及规格型号）")]
        public string MatDes { get; set; }



        /// <summary>
        /// 规格
        /// </summary>
        [Description("型式、规格 填写")]
        public string SpecW { get; set; }

        /// <summary>
        /// 产地
        /// </summary>
        [Description("组件产地")]
        public string CmpnOrign { get; set; }

        /// <summary>
        /// 制造商
        /// </summary>
        [Description("组件制造商")]
        public string CmpnManf { get; set; }

        /// <summary>
        /// 组件单位
        /// </summary>
        [Description("组件单位 填写")]
        public string CmpnUnitNameW { get; set; }

        /// <summary>
        /// 组件数量
        /// </summary>
        [Description("组件数量 填写")]
        public double CmpnQtyW
        {
            get { return _cmpnQtyW; }
            set
            {
                // The stored unit price is checked before the new quantity is stored. While the
                // price is 0, the total keeps its previous value. Example: price 2.5, then
                // quantity 4, gives 10. Convert.ToDecimal keeps about 15 significant digits of the
                // double, so 0.1 × 3 gives 0.3.
                if (CmpnUnitPrice != decimal.Zero)
                {
                    //总计=数量*单价
                    CmpnTaxTotPrice = Math.Round(Convert.ToDecimal(value) * CmpnUnitPrice, 6, MidpointRounding.AwayFromZero);
                }
                // JSON deserialization runs these setters as well. A CmpnTaxTotPrice that appears
                // in the file before CmpnQtyW or CmpnUnitPrice is replaced by the recomputed
                // product.
                _cmpnQtyW = value;
            }
        }

        /// <summary>
        /// 备注
        /// </summary>
        [Description("组件材料配置表备注")]
        public string Demo1 { get; set; }

        /// <summary>
        /// 单价
        /// </summary>
        public decimal CmpnUnitPrice
        {
            get { return _cmpnUnitPrice; }
            set
            {
                // 保留6位小数、四舍五入
                value = Math.Round(value, 6);
                // The new price is first rounded half to even (1.0000005 becomes 1.000000), and
                // the total uses that rounded value. While CmpnQtyW is 0 the total is left
                // unchanged; quantity 3 with price 1.5 gives 4.5.
                if (CmpnQtyW != 0)
                {
                    //总计=数量*单价
                    CmpnTaxTotPrice = Math.Round(Convert.ToDecimal(CmpnQtyW) * value, 6, MidpointRounding.AwayFromZero);
                }
                _cmpnUnitPrice = value;
            }
        }

        /// <summary>
        /// 总计
        /// </summary>
        public decimal CmpnTaxTotPrice { get; set; }

        /// <summary>
        /// 组件数量
        /// </summary>
        public bool BoolCmpnUnitW { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Demo { get; set; }

        /// <summary>
        /// 组件单位类型（A单位，B类型二（优选））
        /// </summary>
        public string CmpnUnitType { get; set; }

        public string ID { get; set; }
        /// <summary>
        /// 组件单位
        /// </summary>
        public string CmpnUnitW { get; set; }
        /// <summary>
        /// 组件父ID
        /// </summary>
        public string ParentID { get; set; }
        /// <summary>
        /// 组件单位
        /// </summary>
        public string CmpnUnit { get; set; }
        /// <summary>
        /// 排序
        /// </summary>
        public long SortNumber { get; set; }
        /// <summary>
        /// 当前是否只读不可编辑
        /// </summary>
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// “0：是默认弹出4条信息 1：否”
        /// </summary>
        public string IsDefaultItem { get; set; }
    }
}
