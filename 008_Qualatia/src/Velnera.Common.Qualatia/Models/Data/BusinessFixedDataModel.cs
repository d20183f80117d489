/*
 * Holds the business part's fixed-template data for one package: the consortium lead and members,
 * and for each attachment a string field beside a list field. Assigning HasComboDif sets
 * IsComboEnable, which is true whenever HasComboDif is anything other than Difference.None.
 */
using Velnera.Common.Qualatia.Models.View;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class BusinessFixedDataModel
    {
        /// <summary>
        /// Backing field for HasComboDif, excluded from JSON so only the property is written.
        /// </summary>
        [JsonIgnore]
        private Difference _hasComboDif;

        public string ID { get; set; }

        /// <summary>
        /// 联合体牵头人名称
        /// </summary>
        public string ComboLead { get; set; }

        /// <summary>
        /// 联合体成员名称
        /// </summary>
        public List<string> ComboMember { get; set; }

        /// <summary>
        /// 法定代表人授权委托书
        /// </summary>
        [JsonProperty("LegalRepAssignFile")]
        public string LegalRepAssignFile { get; set; }

        /// <summary>
        /// 法定代表人授权委托书
        /// </summary>
        [Description("法定代表人授权委托书")]
        public List<string> ListLegalRepAssignFile { get; set; }

        /// <summary>
        /// 联合体协议书
        /// </summary>
        public string ComboAgreement { get; set; }

        /// <summary>
        /// 联合体协议书
        /// </summary>
        [Description("联合体协议书")]
        public List<string> ListComboAgreement { get; set; }

        /// <summary>
        /// 商务偏差表
        /// </summary>
        public Difference HasBusinessDif { get; set; }

        /// <summary>
        /// Sits beside ListBusinessDifference as a separate value; nothing here keeps the string
        /// and the list in step.
        /// </summary>
        public string BusinessDifference { get; set; }

        /// <summary>
        /// 商务偏差表
        /// </summary>
        [Description("商务偏差表")]
        public List<string> ListBusinessDifference { get; set; }


        /// <summary>
        /// 补充文件ID
        /// </summary>
        public string AddFiles { get; set; }

        /// <summary>
        /// 补充文件
        /// </summary>
        [Description("补充文件")]
        public List<string> ListAddFiles { get; set; }

        /// <summary>
        /// 联合体协议书/联合体成员名称偏差/投标文件签署人与固定模板“法定代表人授权委托书”中的被授权人不一致(联合体情形)
        /// </summary>
        public Difference HasComboDif
        {
            get { return _hasComboDif; }
            set
            {
                // This is the inverse of the IfYearBond rule: None gives false and every other
                // value gives true. The flag is set before the backing field is stored.
                IsComboEnable = value != Difference.None;
                _hasComboDif = value;
            }
        }

        /// <summary>
        /// Has a public setter, so a direct assignment, or a JSON value read after HasComboDif, can
        /// override what the HasComboDif setter produced.
        /// </summary>
        public bool IsComboEnable { get; set; }
    }

}
