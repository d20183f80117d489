/*
 * Item kinds derived from TechnicalSpecifications' category code.
 */
using System.ComponentModel;

namespace Velnera.Common.Qualatia.Models
{
    public enum MaintenanceCatgory
    {
        /// <summary>
        /// QUESTION is 0, so an item whose Catgory was never assigned reads as QUESTION.
        /// </summary>
        [Description("填写项")]
        QUESTION =0,
        [Description("上传项")]
        ATTACHMENT=1,
        [Description("非填写项")]
        BLANK=2
    }
}
