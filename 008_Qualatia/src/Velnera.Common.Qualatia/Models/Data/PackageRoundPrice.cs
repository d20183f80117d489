/*
 * Records one package's round and tax-inclusive total price for a subject's round list. Here
 * RoundName is an int, unlike the string RoundName in BiddingRound.
 */
namespace Velnera.Common.Qualatia.Models.Data
{
    public class PackageRoundPrice
    {
        public string ID { get; set; }
        public string PackageID { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string ParentID { get; set; }
        /// <summary>
        /// 轮次状态(进行中和已截止有值)
        /// </summary>
        public int RoundName { get; set; }
        /// <summary>
        /// 轮次ID
        /// </summary>
        public string RoundID { get; set; }
        /// <summary>
        /// 总报价
        /// </summary>
        public decimal PackageTaxSumPrice { get; set; }
    }
}
