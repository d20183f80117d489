/*
 * Holds one entrusted-party entry. Setting Code or Name rebuilds FullName as name, underscore,
 * code, using the new value and the other property's current value.
 */
using Newtonsoft.Json;


namespace Velnera.Common.Qualatia.Models.Data
{
    public class AgtFixedDataModel
    {
        [JsonIgnore]
        private string _code;
        [JsonIgnore]
        private string _name;

        /// <summary>
        /// 受委托方id 
        /// </summary>
        public string EntityID { get; set; }

        /// <summary>
        /// 组织机构代码
        /// </summary>
        public string Code
        {
            get { return _code; }
            set
            {
                // The new value is used before it is stored, so assignment order does not matter:
                // Name "A" then Code "1" gives "A_1", and so does the reverse. Because FullName
                // keeps its own setter, a FullName value read later from JSON replaces the
                // composed one.
                FullName = Name + "_" + value;
                _code = value;
            }
        }

        /// <summary>
        /// 公司名称
        /// </summary>
        public string Name
        {
            get { return _name; }
            set {
                FullName = value + "_" + Code;
                _name = value;
            }
        }

        /// <summary>
        /// 公司名称_组织机构代码
        /// </summary>
        public string FullName { get; set; }
        /// <summary>
        /// 是否可用
        /// </summary>
        public bool IsEnable { get; set; }
    }
}
