/*
 * Holds the qualification-performance part's fixed-template data: a voucher file ID string, a list
 * of voucher entries and a list of supplementary description files, with Description captions on
 * both lists. Nothing here is derived or checked.
 */
using Velnera.Common.Qualatia.Models.View;
using System.Collections.Generic;
using System.ComponentModel;


namespace Velnera.Common.Qualatia.Models.Data
{
    public class QPFixedDataModel
    {
        /// <summary>
        /// 编辑内容ID
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 资质凭证单________（资质业绩部分固定模板和附注使用）
        /// </summary>
        public string QPVoucherFileID { get; set; }

        /// <summary>
        /// 资质凭证单 资质业绩固定模板和附注使用
        /// __企标暂无使用，每个材料勾选多少材料生成多少个文件_企标适用专具体业绩提交方式提交
        /// </summary>
        [Description("资质凭证单")]
        public List<VoucherFileModel> QPVoucherList { get; set; }



        /// <summary>
        /// 资质业绩补充说明文件
        /// __文件ID__（多个用英文逗号分割）
        /// </summary>
        [Description("说明文件")]
        public List<FixedFileModel> ListQPDescriptionFile { get; set; }
    }


}
