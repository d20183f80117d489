/*
 * Drives one Excel report export from a workbook's project data. The constructor binds a workbook
 * and its data set and reads the project name. Generate then runs PreGenerate, which checks the
 * data, can download the template .myxml and .xlsx files and gets the output file name. Next,
 * OnGenerate loads the template configuration into the static ExportMain, lets the subclass fill
 * OutDataSet in PrepareData and writes the file. PostGenerate runs in both outcomes and deletes
 * template files flagged as temporary. Template paths are built lazily under the install
 * directory, and assigning TemplateXml also reparses its sheet definitions into
 * TemplateSheetMatrixs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using ExportTemplate.Export;
using velnera.renmevik.DAL;
using log4net;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using MessageBox = System.Windows.Forms.MessageBox;

namespace velnera.renmevik.ExcelReport.Common
{
    /// <summary>
    /// 生成报表超类
    /// </summary>
    public abstract class GenerateReportBase
    {
        /// <summary>
        /// 模板配置文件扩展名
        /// </summary>
        public const string Xml = ".myxml";
        /// <summary>
        /// 模板文件扩展名
        /// </summary>
        public const string Excel = ".xlsx";
        /// <summary>
        /// 找不到模板
        /// </summary>
        public const string CannotFindTemplate = "找不到模板文件，请检查后重试!";
        /// <summary>
        /// 找不到模板
        /// </summary>
        public const string CannotFindTemplate1 = "找不到模板文件{0}，请检查后重试!";
        /// <summary>
        /// Default for OutDataSetName, and so the name given to OutDataSet when no other name is
        /// set.
        /// </summary>
        public const string DynamicSheet01 = "DynamicSheet01";

        /// <summary>
        /// 工程信息
        /// </summary>
        public const string ProjectInfo = "T_ProjectInfo";
        /// <summary>
        /// 工程名称
        /// </summary>
        public const string ConstProjectName = "F_Name";
        /// <summary>
        /// Default TemplateFolder: template paths resolve to the install directory joined with this
        /// folder and the template file name.
        /// </summary>
        public const string CustomTemp = "ExcelTemplate";

        /// <summary>
        /// Backing field; while it is empty the getter falls back to DynamicSheet01.
        /// </summary>
        private string _outDataSetName;

        /// <summary>
        /// Cached template paths; an empty value makes the matching getter rebuild the default path
        /// under the install directory.
        /// </summary>
        private string _templateXml;
        private string _templateExcel;
        /// <summary>
        /// Either assigned or filled on first read from the workbook's folder.
        /// </summary>
        private string _generatedReportDirectory;
        /// <summary>
        /// 清单数据扩展集，目前主要是存放动态的数据和列头
        /// </summary>
        private DataSet _outDataSet;
        /// <summary>
        /// The workbook the report reads from; the constructor falls back to the add-in's active
        /// workbook, and PreGenerate stops silently when both are null.
        /// </summary>
        protected readonly Workbook Workbook;
        protected GenerateReportBase(Workbook wb, DataSet scmDatas)
        {
            this.Workbook = wb ?? Globals.ThisAddIn.Application.ActiveWorkbook;
            // Data passed in by the caller wins; otherwise it is fetched synchronously for the
            // chosen workbook, so the workbook fallback must come first.
            ScmDatas = scmDatas ?? Globals.ThisAddIn.GetSCMDATA_Sync(Workbook);

            // ProjectName stays null when the project table is absent; reading Rows[0] needs that
            // table to hold at least one row.
            if (ScmDatas?.Tables.Count > 0 && ScmDatas.Tables.Contains(ProjectInfo))
            {
                var project = ScmDatas.Tables[ProjectInfo].Rows[0];
                // A DBNull field converts to an empty string through ToString.
                this.ProjectName = project[ConstProjectName]?.ToString() ?? string.Empty;
            }
        }
        /// <summary>
        /// Picks the product name shown in ReportInExcel from whether the host process is Excel.
        /// </summary>
        public static string AppEdition => Globals.ThisAddIn.IsExcel ? "EXCEL" : "WPS";
        public static string ReportInExcel => $"请在工程所在的{AppEdition}中生成报表!";
        public virtual bool DownloadTemplate { get; set; } = true;
        /// <summary>
        /// 导出报表报表错误是否都显示“另存为对话框”
        /// 默认每次导出总是提示另存为的对话框，不像输入另存为名字那样如话框那样是默认当前的excel相同的文件名作为默认导出名,命名的策略在每个报表中自己定义，如有漏定义另存为名字，则报表名为excel工程名。
        /// </summary>
        public bool AllShowFileWindow { get; set; } = true;
        /// <summary>
        /// Resolved on each access and named after the concrete subclass, so log entries show which
        /// report failed.
        /// </summary>
        protected ILog Log => LogManager.GetLogger(GetType().Name);

        /// <summary>
        /// 报表清单数据集的名称，在报表模板配置文件中myxml，在<see cref="OutDataSet"/>数据集中为表名。
        /// 默认值为“DynamicSheet01”
        /// </summary>
        public string OutDataSetName
        {
            get
            {
                if (string.IsNullOrEmpty(this._outDataSetName))
                {
                    this._outDataSetName = DynamicSheet01;
                }
                return this._outDataSetName;
            }
            // Assigning a name replaces OutDataSet with a new empty data set of that name and
            // drops any tables already added, so set the name before PrepareData fills the data.
            set
            {
                this._outDataSetName = value;
                this._outDataSet = new DataSet(value);
            }
        }

        /// <summary>
        /// sct站控平台数据集
        /// </summary>
        public DataSet ScmDatas { get; protected set; }
        /// <summary>
        /// 报表清单数据集
        /// </summary>
        public DataSet OutDataSet
        {
            get
            {
                // Created on first access with the current OutDataSetName.
                if (this._outDataSet == null)
                {
                    this._outDataSet = new DataSet(this.OutDataSetName);
                }
                return this._outDataSet;
            }
        }
        public virtual string RepeatSheetName { get; set; }
        /// <summary>
        /// 报表模板对应在web端的工程类别，一般取值在url：http://127.0.0.1:8390/_layouts/reportTemplate/后面。
        /// Web服务器路径 http://127.0.0.1:8390/NIS/Lib/DownloadFile.apx?action=report&projectType=
        /// </summary>
        public virtual string ReportTemplateUrl { get; set; }
        /// <summary>
        /// 默认生成报表名称
        /// </summary>
        public virtual string GeneratedFileDefaultName { get; set; }
        /// <summary>
        /// 生成报表中的另存名称
        /// </summary>
        public string GeneratedReportFileName { get; set; }
        /// <summary>
        /// 生成报表中，默认激活的sheet名称，如果忽略该参数，则采用模板的第一个sheet
        /// </summary>
        public List<string> GeneratedSheetNames { get; set; }
        /// <summary>
        /// 生成报表中sheet需要更新公式的单元格坐标值(row,colunm,newValue)
        /// </summary>
        public Dictionary<string, List<Tuple<int, int, object>>> GeneratedSheetAndUpdateValues { get; set; }
        /// <summary>
        /// 是否使用导出进度条，从excel配置档读取，在将导出挪到excelplugin中调用后
        /// 将不再使用.extra中的该参数，一直启用进度条
        /// </summary>
        public bool HasExportProgressBar { get; set; }
        /// <summary>
        /// 报表所属工程的名称
        /// </summary>
        public string ProjectName { get; set; }
        /// <summary>
        /// 报表模板配置文件路径
        /// </summary>
        public virtual string TemplateXmlName { get; set; }
        /// <summary>
        /// 报表模板文件路径
        /// </summary>
        public virtual string TemplateExcelName { get; set; }

        /// <summary>
        /// 报表模板配置文件路径
        /// </summary>
        public virtual string TemplateXml
        {
            get
            {
                if (string.IsNullOrEmpty(_templateXml))
                {
                    // With the default folder this yields the install directory joined with
                    // ExcelTemplate and TemplateXmlName; Path.Combine throws when TemplateXmlName
                    // is null.
                    _templateXml = string.IsNullOrEmpty(TemplateFolder) ? Path.Combine(OtherUtils.InstallPath, TemplateXmlName) : Path.Combine(OtherUtils.InstallPath, TemplateFolder, TemplateXmlName);
                    // TemplateSheetMatrixs is refreshed whenever this path is computed or
                    // assigned, and becomes an empty dictionary when the file is missing.
                    TemplateSheetMatrixs = this.GetTemplateSheets(_templateXml);
                }

                return _templateXml;
            }
            set
            {
                _templateXml = value;
                TemplateSheetMatrixs = this.GetTemplateSheets(value);
            }
        }
        /// <summary>
        /// 如果有该值，则将模板下载到该文件夹
        /// </summary>
        public virtual string TemplateFolder => CustomTemp;
        /// <summary>
        /// 报表模板文件路径
        /// </summary>
        public virtual string TemplateExcel
        {
            get
            {
                if (string.IsNullOrEmpty(_templateExcel))
                {
                    // Resolved the same way as TemplateXml, but no sheet configuration is parsed.
                    _templateExcel = string.IsNullOrEmpty(TemplateFolder) ? Path.Combine(OtherUtils.InstallPath, TemplateExcelName) : Path.Combine(OtherUtils.InstallPath, TemplateFolder, TemplateExcelName);
                }

                return _templateExcel;
            }
            set
            {
                _templateExcel = value;
            }
        }
        /// <summary>
        /// 生成报表文件夹目录，这个属性是在生产报表后动态计算出来的生成报表目录
        /// </summary>
        public virtual string GeneratedReportDirectory 
        {
            get
            {
                // Computed only while no directory is stored, from the folder part of the
                // workbook's full path.
                if (string.IsNullOrEmpty(this._generatedReportDirectory) && Workbook != null)
                {
                    FileInfo fileInfo = new FileInfo(Workbook.FullName);
                    this._generatedReportDirectory = fileInfo.DirectoryName;
                }
                return this._generatedReportDirectory;
            }
            set
            {
                _generatedReportDirectory = value;
            }
        }
        /// <summary>
        /// When set, PostGenerate deletes the file at TemplateXml after the export attempt;
        /// TempExcel does the same for TemplateExcel.
        /// </summary>
        public bool TempXml { get; set; }
        public bool TempExcel { get; set; }
        /// <summary>
        /// 导出类型：1(new),2(change),4(font),8(style),16(width),32(height),64(other),128(custom),256(pagesetup),512(viewsetup)
        /// </summary>
        public virtual int ExportType
        {
            get
            {
                // Fixed on first read: HasExportProgressBar is consulted only then, so later
                // changes to it have no effect unless ExportType is assigned.
                if (!this._exportType.HasValue)
                {
                    this._exportType = (HasExportProgressBar ? 999 : 1);
                }
                return this._exportType.Value;
            }
            set
            {
                this._exportType = value;
            }
        }

        private int? _exportType;
        /// <summary>
        /// Null until TemplateXml is first read or assigned; keys are the sheet names from the
        /// configuration.
        /// </summary>
        public Dictionary<string, TemplateSheetMatrix> TemplateSheetMatrixs { get; private set; }

        /// <summary>
        /// 生成报表入口
        /// 报表不能生成 就不生成excel的过程导出
        /// </summary>
        public void Generate()
        {
            // A failed check skips the export but still runs PostGenerate, so temporary template
            // files are removed.
            if (!PreGenerate())
            {
                PostGenerate();
                return;
            }
            // OnGenerate catches its own exceptions, so PostGenerate is also reached after a
            // failed export.
            this.OnGenerate();
            this.PostGenerate();
        }
        /// <summary>
        /// 报表生成之前调用方法，当返回true时，调用<see cref="OnGenerate"/>
        /// </summary>
        protected virtual bool PreGenerate()
        {
            try
            {
                // Without a workbook there is nothing to report on; this returns without a
                // message.
                if (this.Workbook == null)
                {
                    return false;
                }

                // Without the project table the workbook is not a project, so the user is told to
                // generate the report inside the host holding the project.
                if (this.ScmDatas == null || !this.ScmDatas.Tables.Contains(ProjectInfo))
                {
                    MessageBox.Show(ReportInExcel, "警告", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return false;
                }

                if (this.DownloadTemplate)
                {
                    // Downloaded paths overwrite the cached ones; if a download returns null or an
                    // empty string, the getters rebuild the local install path, so the checks
                    // below test the local copy instead.
                    this.TemplateXml = ReportGenerateCommon.DownloadRptTemplate(this.TemplateXmlName, this.ReportTemplateUrl, true);
                    this.TemplateExcel = ReportGenerateCommon.DownloadRptTemplate(this.TemplateExcelName, this.ReportTemplateUrl, true);
                }

                if (string.IsNullOrEmpty(this.TemplateXml) || string.IsNullOrEmpty(this.TemplateExcel))
                {
                    MessageBox.Show(CannotFindTemplate, "警告", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return false;
                }

                // The existence check is separate so its message can name both expected paths.
                if (!File.Exists(this.TemplateXml) || !File.Exists(this.TemplateExcel))
                {
                    MessageBox.Show(string.Format(CannotFindTemplate1, this.TemplateXml + "或" + this.TemplateExcel), "警告", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return false;
                }
                // Passes the workbook's folder, project name, default name and AllShowFileWindow
                // to RenameExcel; an empty returned name stops generation with no further message.
                this.GeneratedReportFileName = ReportGenerateCommon.RenameExcel(IntPtr.Zero, this.GeneratedReportDirectory, Workbook, this.ProjectName, this.GeneratedFileDefaultName, this.AllShowFileWindow, Excel, false);
                if (string.IsNullOrEmpty(this.GeneratedReportFileName))
                {
                    return false;
                }
              
            }
            catch (Exception ex)
            {
                // Any exception during the checks, including a failed download or template parse,
                // is logged and treated as a failed check.
                this.Log.Error(ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// 生成报表
        /// </summary>
        private void OnGenerate()
        {
            try
            {
                // The three steps run in order; if one throws, the rest are skipped, the error is
                // logged, OnGenerateException runs, and the exception does not reach Generate.
                this.BeforeOnGenerate();
                this.Generateing();
                this.AfterOnGenerate();
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.ToString());
                OnGenerateException();
            }
        }
        /// <summary>
        /// 准备开始真正生成 写excel文件之前的处理方法
        /// </summary>
        protected virtual void BeforeOnGenerate()
        {
            
        }
        public virtual void Generateing()
        {
            try
            {
                // ExportMain keeps its settings in static members, so the configuration path must
                // be assigned before ExportMain2 loads it; PrepareData runs only after that load
                // and before Export writes OutDataSet to GeneratedReportFileName.
                ExportMain.configFile = this.TemplateXml;
                ExportMain.ExportMain2(); //配置档读取配置，每个报表类型有不同的配置档，准备生成报表前读取配置
                ExportMain.GetProductDescription();//设置厂商描述符，根据项目文件夹下的productDescription.txt文件中的筛选规则匹配设备，没合适的就设置成以前通用的设备
                PrepareData();
                ExportMain.Export(IntPtr.Zero, "", this.OutDataSet, this.GeneratedReportFileName, exportType: this.ExportType, autoReCalc: false);
            }
            catch (Exception ex)
            {
                // Logged and rethrown so OnGenerate skips AfterOnGenerate and calls
                // OnGenerateException.
                this.Log.Error(ex);
                throw;
            }

        }

        //准备数据
        public abstract void PrepareData();

        /// <summary>
        /// 准备开始生成 写excel文件之后的处理方法。这包含调用模板中<see cref="GeneratedReportFileName" /> 多个Sheet内容后之后手动修改多个“外部引用”公式，
        /// 因为重复公式引发的一个问题，需要实现接口方法 <seealso cref="velnera.renmevik.ExcelReport.Common.GenerateReportBase.GeneratedSheetAndUpdateValues" />
        /// </summary>
        protected virtual void AfterOnGenerate()
        {   
            // Reached only after a successful export; passes both the source workbook and the
            // generated file name to SetFormula.
            ReportGenerateCommon.SetFormula(Workbook, GeneratedReportFileName, true);
        }
        /// <summary>
        /// 生成Excel报表失败时需要调用的方法
        /// </summary>
        protected virtual void OnGenerateException()
        {
            
        }
        protected virtual void PostGenerate()
        {
            try
            {
                // Paths come from the getters, so an unset path is rebuilt to the default install
                // location before the existence check; deletion errors are only logged.
                if (TempXml && File.Exists(TemplateXml))
                    File.Delete(TemplateXml);
                if (TempExcel && File.Exists(TemplateExcel))
                    File.Delete(TemplateExcel);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// 获取Xml模板配置中的Sheet配置
        /// </summary>
        /// <param name="xmlPath"></param>
        /// <returns></returns>
        private Dictionary<string, TemplateSheetMatrix> GetTemplateSheets(string xmlPath)
        {
            // Returns an empty dictionary rather than null when the file does not exist, for
            // example for an empty path.
            var dict = new Dictionary<string, TemplateSheetMatrix>();
            if (!File.Exists(xmlPath))
            {
                return dict;
            }
            // A null XmlResolver stops the loader from fetching external resources the file refers
            // to.
            var xmlDoc = new XmlDocument() { XmlResolver = null };
            xmlDoc.Load(xmlPath);
            var sheets = new List<XmlElement>();
            TemplateHelper.GetElement(xmlDoc, TemplateHelper.Sheet, sheets);
            if (sheets.Count > 0)
            {
                foreach (var sheet in sheets)
                {
                    var name = sheet.GetAttribute(TemplateHelper.Name);
                    // Sheets without a name are skipped, and for a repeated name only the first
                    // sheet is kept.
                    if (string.IsNullOrEmpty(name)) continue;
                    if (dict.ContainsKey(name)) continue;
                    dict.Add(name, new TemplateSheetMatrix(xmlPath, sheet, name));
                }
            }
            return dict;
        }
    }
}
