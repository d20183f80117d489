/*
 * Describes one material row of a purchase-apply item, identified by the composite Key string.
 * Both assist unit prices are rounded to six decimals each time they are set.
 */
using Newtonsoft.Json;
using System;
using System.Dynamic;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class MatMainModel
    {
        [JsonIgnore]
        private decimal _assistPrice;
        [JsonIgnore]
        private decimal _assistTaxPrice;

        /// <summary>
        ///  mdm_mat id
        /// </summary>
        public string MatID { get; set; }
        /// <summary>
        ///  自选值
        /// </summary>
        public string CustzVal { get; set; }
        /// <summary>
        ///  灵活因素
        /// </summary>
        public string PriceFactor { get; set; }
        /// <summary>
        ///  价格上限
        /// </summary>
        public string PriceLimit { get; set; }
        /// <summary>
        /// 物料标识:物料编码_批次号_物料名称_型号规格
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 辅助计算单价_不含税
        /// </summary>
        public decimal AssistPrice
        {
            get { return _assistPrice; }
            set
            {
                // Math.Round(decimal, int) rounds half to even, so 1.2345675 is stored as 1.234568
                // but 1.2345665 as 1.234566. ProjectDetailQuote rounds away from zero instead.
                value = Math.Round(value, 6);
                _assistPrice = value;
            }
        }
        /// <summary>
        /// 辅助计算单价_含税
        /// </summary>
        public decimal AssistTaxPrice
        {
            get { return _assistTaxPrice; }
            set {
                // Uses the same six-decimal, half-to-even rounding as AssistPrice; neither price
                // is derived from the other.
                value = Math.Round(value, 6);
                _assistTaxPrice = value;
            }
        }
        /// <summary>
        /// 行错误信息
        /// </summary>
        public string MatRowErr { get; set; }
    }
}
