namespace Velnera.Common.Qualatia.Models.Data
{
    /// <summary>
    /// One bidding round of a package. RoundStatus takes the codes 1 to 3 in its summary.
    /// IsCheckPrice is the string "0" or "1", so compare it as text.
    /// </summary>
    public class BiddingRound
    {
        /// <summary>
        /// 轮次名称
        /// </summary>
        public string RoundName { get; set; }
        /// <summary>
        /// 轮次ID
        /// </summary>
        public string RoundID { get; set; }
        /// <summary>
        /// 轮次状态 3进行中 2已截止 1未开始
        /// </summary>
        public int RoundStatus { get; set; }
        /// <summary>
        /// 标包ID
        /// </summary>
        public string PackageID { get; set; }
        /// <summary>
        /// 是否定价采购（0否1是）
        /// </summary>
        public string IsCheckPrice { get; set; }
    }
}
