/*
 * Carries the bidder's fixed price-part data: the authorized representative's contact details,
 * bank account, attached files and bid-bond choices. The Description attributes supply captions
 * for the text fields. Assigning IfYearBond also sets IsBondAmountEnable, so the bond amount
 * counts as editable only while IfYearBond is Difference.None.
 */
using Velnera.Common.Qualatia.Models.View;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Collections.Generic;


namespace Velnera.Common.Qualatia.Models.Data
{
    public class AttbidOrgFixedDataModel
    {
        /// <summary>
        /// Backing field for IfYearBond; it is marked JsonIgnore so only the public property is
        /// serialized.
        /// </summary>
        [JsonIgnore]
        private Difference _ifYearBond;
        /// <summary>
        /// 投标人名称
        /// </summary>
        [Description("投标人全称")]
        public string FullName { get; set; }
        /// <summary>
        /// 授权代表姓名
        /// </summary>
        [Description("授权代表姓名")]
        public string SqdbName { get; set; }
        /// <summary>
        /// 授权代表职务
        /// </summary>
        [Description("授权代表职务")]
        public string Job { get; set; }
        /// <summary>
        /// 授权代表详细办公地址
        /// </summary>
        [Description("授权代表详细办公地址")]
        public string Address { get; set; }
        /// <summary>
        /// 授权代表邮箱
        /// </summary>
        [Description("授权代表邮箱")]
        public string Email { get; set; }
        /// <summary>
        /// 授权代表电话
        /// </summary>
        [Description("授权代表电话")]
        public string Phone { get; set; }
        /// <summary>
        /// 授权代表传真
        /// </summary>
        [Description("授权代表传真")]
        public string Fax { get; set; }
        /// <summary>
        /// 开户行
        /// </summary>
        [Description("基本账户开户行")]
        public string Bank { get; set; }
        /// <summary>
        /// 账号
        /// </summary>
        [Description("基本账户账号")]
        public string Account { get; set; }

        /// <summary>
        /// 开标一览表附注内容
        /// </summary>
        public List<FixedFileModel> ListAccountFile { get; set; }

        public string ID { get; set; }
        /// <summary>
        /// Nothing in this model blocks changes to BondAmount when IsBondAmountEnable is false; the
        /// flag is only a marker for the editing side.
        /// </summary>
        public decimal BondAmount { get; set; }
        /// <summary>
        /// 是否交纳投标保证金
        /// </summary>
        public Difference HasBond {get; set; }

        /// <summary>
        /// 一年内累计支付是否已超过 4000万
        /// </summary>
        public Difference IfYearBond
        {
            get { return _ifYearBond; }
            set
            {
                _ifYearBond = value;
                // The flag is recomputed on every assignment: None gives true and any other
                // Difference gives false. IsBondAmountEnable keeps a public setter, so a later
                // direct assignment, or a later property in the JSON, can override the result.
                IsBondAmountEnable = _ifYearBond == Difference.None;
            }
        }
        /// <summary>
        /// 投标保证金金额是否可编辑
        /// </summary>
        public bool IsBondAmountEnable { get; set; }

    }
}
