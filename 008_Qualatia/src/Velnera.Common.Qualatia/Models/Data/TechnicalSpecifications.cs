/*
 * Holds one technical-specification item: a numbered question with request limits, candidate
 * options, attached files and a reply. Several setters derive other properties when assigned. The
 * category code picks MaintenanceType, and a reply path yields a file name that switches the
 * upload and file Visibility flags. A request value yields a display file name, and one
 * required-response code appends a marker to QuestionName. Newtonsoft.Json fills public properties
 * through their setters, so these derivations also run on deserialization, and the order of
 * assignment affects the result.
 */
using Velnera.Common.Qualatia.Models.View;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Velnera.Common.Qualatia.Models.Data
{
    public class TechnicalSpecifications
    {
        public string ID
        {
            get;
            set;
        }
        public string ParentID
        {
            get;
            set;
        }
        /// <summary>
        /// 序号
        /// </summary>
        public long SortNumber
        {
            get;
            set;
        }
        /// <summary>
        /// 编号
        /// </summary>
        public string Number
        {
            get;
            set;
        }


        /// <summary>
        /// 应答值
        /// </summary>
        [JsonIgnore]
        private string _ttbid_Org_Ensure_Value;

        /// <summary>
        /// Reply value; when it names an existing file, that file's name goes into
        /// Ttbid_Org_Ensure_FileNameValue, otherwise that property keeps whatever it held before.
        /// </summary>
        public string Ttbid_Org_Ensure_Value
        {
            get => _ttbid_Org_Ensure_Value;
            set
            {
                _ttbid_Org_Ensure_Value = value;
                // System.IO is spelled out because inside this class File means the string
                // property File; File.Exists is false for null, empty or missing paths, and an
                // existing "C:\reply\spec.pdf" yields "spec.pdf".
                if (System.IO.File.Exists(Ttbid_Org_Ensure_Value))
                {
                    Ttbid_Org_Ensure_FileNameValue = Path.GetFileName(Ttbid_Org_Ensure_Value);
                }
            }
        }

        /// <summary>
        /// 应答值
        /// </summary>
        [JsonIgnore]
        private string _ttbid_Org_Ensure_FileNameValue;
        /// <summary>
        /// A null or empty name makes UPVisibie Visible and FileVisibie Collapsed; any other name
        /// does the reverse, so "spec.pdf" gives UPVisibie Collapsed and FileVisibie Visible.
        /// </summary>
        public string Ttbid_Org_Ensure_FileNameValue
        {
            get => _ttbid_Org_Ensure_FileNameValue;
            set
            {
                _ttbid_Org_Ensure_FileNameValue = value;
                FileVisibie = Visibility.Collapsed;
                if (string.IsNullOrEmpty(Ttbid_Org_Ensure_FileNameValue))
                {
                    UPVisibie = Visibility.Visible;
                    FileVisibie = Visibility.Collapsed;
                }
                else
                {
                    UPVisibie = Visibility.Collapsed;
                    FileVisibie = Visibility.Visible;
                }
            }
        }


        /// <summary>
        /// 名称
        /// </summary>
        public string QuestionName
        {
            get;
            set;
        }

        /// <summary>
        /// 类型
        /// </summary>
        [JsonIgnore]
        private string _catgory;
        /// <summary>
        /// Stores the code and then derives MaintenanceType from it, so MaintenanceType follows the
        /// last category assigned unless it is set directly afterwards.
        /// </summary>
        public string Catgory
        {
            get => _catgory;
            set
            {
                _catgory = value;
                switch (this.Catgory)
                {
                    case "110026002":
                    case "110026006":
                        MaintenanceType = MaintenanceCatgory.QUESTION;
                        break;
                    case "110026003":
                    case "110026007":
                        MaintenanceType = MaintenanceCatgory.ATTACHMENT;
                        break;
                    // Any other code, null included, lands here and marks the item as a non-fill
                    // item.
                    default:
                        MaintenanceType = MaintenanceCatgory.BLANK;
                        break;
                }
            }
        }
        /// <summary>
        /// 保留位数
        /// </summary>
        public int DecimalDigits
        {
            get;
            set;
        }


        /// <summary>
        /// 请求值是否必填
        /// </summary>
        [JsonIgnore]
        private string _isRequiredRespond;
        /// <summary>
        /// Stores the code, mirrors it into IsRequiredRespond1 and, for code "100038002", appends
        /// "(必填)" to QuestionName.
        /// </summary>
        public string IsRequiredRespond
        {
            get => _isRequiredRespond;
            set
            {
                _isRequiredRespond = value;
                IsRequiredRespond1 = IsRequiredRespond;
                // The marker is added only if QuestionName is already set, so QuestionName must be
                // assigned first; the Contains check keeps repeated assignments from adding it
                // twice, e.g. "Rated voltage" becomes "Rated voltage(必填)" once.
                if ("100038002" == IsRequiredRespond && this.QuestionName != null && !this.QuestionName.Contains("(必填)"))
                {
                    QuestionName += "(必填)";
                }
            }
        }
        /// <summary>
        /// 请求值是否必填
        /// </summary>
        public string IsRequiredRespond1
        {
            get;
            set;
        }
        /// <summary>
        /// 是否多值
        /// </summary>
        public string AllowMultipleValues
        {
            get;
            set;
        }
        /// <summary>
        /// 是否多提供其他的值
        /// </summary>
        public string AllowSpecifyOtherValues
        {
            get;
            set;
        }
        /// <summary>
        /// 允许提交备注和附件
        /// </summary>
        public string AllowAddNoteAndAttachment
        {
            get;
            set;
        }
        /// <summary>
        /// 请求最大值
        /// </summary>
        public string RequestMaxValue
        {
            get;
            set;
        }
        /// <summary>
        /// 请求最小值
        /// </summary>
        public string RequestMinValue
        {
            get;
            set;
        }


        /// <summary>
        /// 请求值
        /// </summary>
        [JsonIgnore]
        private string _requestValue;
        public string RequestValue
        {
            get => _requestValue;
            set
            {
                _requestValue = value;
                // An existing file path is reduced to its file name, while other text, such as
                // "220", is copied through unchanged; this reruns on every assignment.
                RequestFileNameValue = System.IO.File.Exists(RequestValue) ? Path.GetFileName(RequestValue) : RequestValue;
            }
        }

        public string RequestFileNameValue
        {
            get;
            set;
        }

        /// <summary>
        /// 选项引用ID
        /// </summary>
        public string OptionReference
        {
            get;
            set;
        }
        /// <summary>
        /// 候选值
        /// </summary>
        public List<string> OptionValues
        {
            get;
            set;
        }
        /// <summary>
        /// 是否只读
        /// </summary>
        public bool ReadOnly
        {
            get;
            set;
        }
        /// <summary>
        /// 文档ID
        /// </summary>
        public string File
        {
            get;
            set;
        }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName
        {
            get;
            set;
        }
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath
        {
            get;
            set;
        }

        /// <summary>
        /// 文件引用
        /// </summary>
        public List<FileList> RefFile
        {
            get;
            set;
        }
        /// <summary>
        /// 备注
        /// </summary>
        public string Comments
        {
            get;
            set;
        }

        /// <summary>
        /// 大类型
        /// </summary>
        public MaintenanceCatgory MaintenanceType
        {
            // Derived by the Catgory setter; assigning it directly leaves Catgory unchanged.
            get;
            set;
        }

        /// <summary>
        /// 上传
        /// </summary>
        public Visibility UPVisibie
        {
            // Both flags start as Visible, the default Visibility value, until
            // Ttbid_Org_Ensure_FileNameValue is first assigned.
            get;
            set;
        }

        /// <summary>
        /// 文件
        /// </summary>
        public Visibility FileVisibie
        {
            get;
            set;
        }

        /// <summary>
        /// 核心条款
        /// </summary>
        public string ImportantFlag { get; set; }
    }

}
