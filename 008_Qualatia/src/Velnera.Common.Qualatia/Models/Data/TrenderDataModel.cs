/*
 * Plain data holder for commercial response terms: each term is a Value string paired with a
 * Remark string, alongside a judgement field and two preference file lists.
 */
using Velnera.Common.Qualatia.Models.View;
using System.Collections.Generic;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class TrenderDataModel
    {
        public string LordsJuge { get; set; }


        /// <summary>
        /// Values are strings, so prices keep whatever format the caller supplies and are not
        /// checked here.
        /// </summary>
        public string ContractPriceValue { get; set; }
        public string ContractPriceRemark { get; set; }

        public string IdenticalPriceValue { get; set; }
        public string IdenticalPriceRemark { get; set; }

        public string SupplyAValue { get; set; }
        public string SupplyARemark { get; set; }

        public string DeliveryValue { get; set; }
        public string DeliveryRemark { get; set; }

        public string CheckValue { get; set; }
        public string CheckRemark { get; set; }

        public string QualityValue { get; set; }
        public string QualityRemark { get; set; }

        public string LifeCycleValue { get; set; }
        public string LifeCycleRemark { get; set; }

        public string BreakContractValue { get; set; }
        public string BreakContractRemark { get; set; }

        public string DisputeValue { get; set; }
        public string DisputeRemark { get; set; }

        // 文件名
        public List<FixedFileModel> ListPreferenceFile
        { get; set; }
        // 文件名
        public List<string> ListPreferenceFileNm
        { get; set; }
    }
}
