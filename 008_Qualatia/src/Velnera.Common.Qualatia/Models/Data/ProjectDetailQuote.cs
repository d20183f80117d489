/*
 * Holds one line's detailed quote. Setting Quantity, Price or Rate recalculates SumPrice (price ×
 * quantity), TaxPrice (price plus Rate percent) and TaxSumPrice (taxed price × quantity). Money
 * values are rounded to six decimals away from zero on set, Rate to three decimals and
 * DiscountRate to two. When Price is 0, Quantity computes the tax total from TaxPrice instead.
 */
using Velnera.Common.Qualatia.Models.View;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class ProjectDetailQuote
    {
        [JsonIgnore]
        private decimal _quantity;

        [JsonIgnore]
        private decimal _price;

        [JsonIgnore]
        private decimal _rate;

        [JsonIgnore]
        private decimal _sumPrice;

        [JsonIgnore]
        private decimal _taxPrice;

        [JsonIgnore]
        private decimal _taxSumPrice;

        [JsonIgnore]
        private float _discountRate;

        public string ID { get; set; }

        public string Unit { get; set; }

        public decimal Quantity
        {
            get { return _quantity; }
            set
            {
                // Both totals are recomputed on every change. With Price 10, Rate 13 and Quantity
                // 2: SumPrice is 20 and TaxSumPrice is (10 × 0.13 + 10) × 2 = 22.6. With Price 0
                // and TaxPrice 5.65, TaxSumPrice is 11.3.
                _quantity = value;
                SumPrice = Math.Round(Price * value, 6, MidpointRounding.AwayFromZero);
                TaxSumPrice = Price != decimal.Zero
                    ? Math.Round((Price * (Rate / 100) + Price) * value, 6, MidpointRounding.AwayFromZero)
                    : Math.Round(TaxPrice * value, 6, MidpointRounding.AwayFromZero);
                // Only the Quantity setter marks the row; changes to Price or Rate leave
                // RowEditColor as it is.
                RowEditColor = "X";
            }
        }

        public decimal Price
        {
            get { return _price; }
            set
            {
                // The price is stored before the calculations so the Price getter below returns
                // the new value. A zero price or quantity resets both totals to 0.
                value = Math.Round(value, 6, MidpointRounding.AwayFromZero);
                _price = value;
                if (Price != decimal.Zero && Quantity != decimal.Zero)
                {
                    SumPrice = Math.Round(Price * Quantity,6, MidpointRounding.AwayFromZero);
                    TaxSumPrice = Math.Round((Price * (Rate / 100) + Price) * Quantity, 6, MidpointRounding.AwayFromZero);
                }
                else
                {
                    SumPrice = decimal.Zero;
                    TaxSumPrice = decimal.Zero;
                }
                // TaxPrice is overwritten on every price change: Price 10 with Rate 13 gives 11.3,
                // with Rate 0 it gives 10, and Price 0 gives 0.
                TaxPrice = Price != decimal.Zero && Rate != decimal.Zero
                    ? Math.Round(Price * (Rate / 100) + Price, 6, MidpointRounding.AwayFromZero)
                    : Math.Round(Price, 6, MidpointRounding.AwayFromZero);
                if (Price == decimal.Zero && TaxPrice != decimal.Zero && Quantity != decimal.Zero)
                {
                    TaxSumPrice = Math.Round(TaxPrice * Quantity, 6, MidpointRounding.AwayFromZero);
                }
            }
        }

        public decimal Rate
        {
            get { return _rate; }
            set
            {
                // Rate is rounded to three decimals away from zero (13.0005 becomes 13.001). _rate
                // is stored only at the end, so the calculations below use value rather than Rate.
                value = Math.Round(value, 3, MidpointRounding.AwayFromZero);
                // Unlike the Price setter, a zero price or quantity here leaves SumPrice and
                // TaxSumPrice untouched instead of zeroing them.
                if (Price != decimal.Zero && Quantity != decimal.Zero)
                {
                    SumPrice = Math.Round(Price * Quantity, 6, MidpointRounding.AwayFromZero);
                    TaxSumPrice = Math.Round((Price * (value / 100) + Price) * Quantity, 6, MidpointRounding.AwayFromZero);
                }
                TaxPrice = Price != decimal.Zero && value != decimal.Zero
                    ? Math.Round(Price * (value / 100) + Price, 6, MidpointRounding.AwayFromZero)
                    : Math.Round(Price, 6, MidpointRounding.AwayFromZero);
                if (Price == decimal.Zero && TaxPrice != decimal.Zero && Quantity != decimal.Zero)
                {
                    TaxSumPrice = Math.Round(TaxPrice * Quantity, 6, MidpointRounding.AwayFromZero);
                }
                _rate = value;
            }
        }

        public decimal SumPrice
        {
            get { return _sumPrice; }
            set
            {
                // SumPrice, TaxPrice and TaxSumPrice each round again on set, so directly assigned
                // or JSON values also end at six decimals: 2.0000005 becomes 2.000001.
                value = Math.Round(value, 6, MidpointRounding.AwayFromZero);
                _sumPrice = value;
            }
        }

        public decimal TaxPrice
        {
            get { return _taxPrice; }
            set
            {
                value = Math.Round(value, 6, MidpointRounding.AwayFromZero);
                _taxPrice = value;
            }
        }

        public decimal TaxSumPrice
        {
            get { return _taxSumPrice; }
            set
            {
                value = Math.Round(value, 6, MidpointRounding.AwayFromZero);
                _taxSumPrice = value;
            }
        }

        /// <summary>
        /// 全国扶持小微企业的折扣率
        /// </summary>
        [JsonProperty("DiscountRate")]
        public float DiscountRate
        {
            get { return _discountRate; }
            set
            {
                // Rounded through the double overload and cast back to float, so 0.125f becomes
                // 0.13. Float precision can make the stored value print with extra digits.
                value = (float)Math.Round(value, 2, MidpointRounding.AwayFromZero);
                _discountRate = value;
            }
        }

        /// <summary>
        /// 货物详细描述
        /// </summary>
        public string MatDes { get; set; }

        /// <summary>
        /// 制造商
        /// </summary>
        public string CmpnManf { get; set; }

        /// <summary>
        /// 企业信用代码
        /// </summary>
        public string CreditCode { get; set; }

        /// <summary>
        /// 企业工程文件
        /// </summary>
        public string EngineeringFile { get; set; }
        /// <summary>
        /// 详细报价企业工程及业绩文件（升列）
        /// </summary>

        public ObservableCollection<FixedFileModel> ListEngineeringFile { get; set; }
        /// <summary>
        /// 企业出单证明
        /// </summary>
        public string BidFile { get; set; }
        /// <summary>
        /// 时间
        /// </summary>
        public string EditDate { get; set; }
        /// <summary>
        /// 详细报价企业出单证明（升列）
        /// </summary>
        public ObservableCollection<FixedFileModel> ListBidFile { get; set; }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string RowErr { get; set; }
        /// <summary>
        /// 行颜色
        /// </summary>
        public string RowEditColor { get; set; }
    }
}
