using System.ComponentModel;

namespace Velnera.Common.Qualatia.Models
{
    /// <summary>
    /// Members are numbered by position, starting with None as 0, so inserting one shifts the
    /// values after it.
    /// </summary>
    public enum PurchaseFileCatgory
    {
        None,
        /// <summary>
        /// 商务
        /// </summary>
        [Description("商务")]
        BUSINESS,
        /// <summary>
        /// 技术
        /// </summary>
        [Description("技术")]
        TECHNOLOGY,
        /// <summary>
        /// 价格
        /// </summary>
        [Description("价格")]
        PRICE,
        /// <summary>
        /// 资质业绩
        /// </summary>
        [Description("资质业绩")]
        QP
       
    }
}
