/*
 * Hosts a Chromium browser window where a CAD user adds a plan set. It first loads a common main
 * frame page, logs into Dhub with the SSO ticket, and then lets that page navigate to the
 * add-plan-set page. The nested JsEvent registers functions that page script calls through the
 * global frmAddPlanSet. Most of them forward to delegate properties set by whoever opens the form
 * (saving the plan, building BOM HTML, updating or replacing the BOM, opening the template form).
 * The BOM and file existence checks go through DataLayerDhub. The heading and upload hint depend
 * on the template type ID, and closing asks for confirmation while script reports an upload in
 * progress.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Chromium.WebBrowser;
using Chromium.Remote.Event;
using System.IO;
using Chromium.Event;
using Velnera.CefControl;
using Velnera.LoginControl;
using Velnera.LoginControl.Utils;

namespace Velnera.Dhub.Template
{
    public class frmAddPlanSet4cad : BaseForm
    {
        /// <summary>
        /// Maps script-callable function names to members of the owning form. Results go back to
        /// script as strings, so booleans arrive as "True" or "False".
        /// </summary>
        public class JsEvent : MainFrameEvent
        {
            public JsEvent(frmAddPlanSet4cad control)
                : base(control)
            {
                AddFunction("GetAddPlanSetJson").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control._addPlanSetJson);
                };
                AddFunction("GetBomHtml").Execute += (sender, e) =>
                {
                    // If a delegate property is unset, the null-conditional call hands null back
                    // to script.
                    e.SetReturnValue(control.GetBomHtml?.Invoke(control));
                };
                 
                AddFunction("GetPlanBomHtml").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control.GetPlanBomHtml?.Invoke(control, e.Arguments[0].StringValue));
                };
                AddFunction("HasBom").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control.HasBom.ToString());
                };
                AddFunction("SavePlan").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control.SavePlan?.Invoke(control, e.Arguments[0].StringValue));
                };
                AddFunction("InsertBom").Execute += (sender, e) =>
                {
                    // InsertBom writes the BOM only when none exists yet. With an empty ID, or
                    // when the remote check throws, the existence check returns true, so nothing
                    // is inserted.
                    if (control.IsMyTemplateBomExist(e.Arguments[0].StringValue)) return;
                    control.UpdateMyTemplateBom?.Invoke(control, e.Arguments[0].StringValue);
                };
                AddFunction("UpdateMyTemplateBom").Execute += (sender, e) =>
                {
                    control.UpdateMyTemplateBom?.Invoke(control, e.Arguments[0].StringValue);
                };
                AddFunction("ReplaceMyTemplateBom").Execute += (sender, e) =>
                {
                    control.ReplaceMyTemplateBom?.Invoke(control, e.Arguments[0].StringValue);
                };
                AddFunction("IsMyTemplateBomExist").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control.IsMyTemplateBomExist(e.Arguments[0].StringValue).ToString());
                };
                AddFunction("IsMyTemplateFileExist").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control.IsMyTemplateFileExist(e.Arguments[0].StringValue).ToString());
                };
                AddFunction("MsgQuestion").Execute += (sender, e) =>
                {
                    // Script gets "1" for Yes and "0" for No, so it can test a plain string.
                    DialogResult result = MessageBox.Show(control, e.Arguments[0].StringValue, "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                    if (result == DialogResult.Yes)
                    {
                        e.SetReturnValue("1");
                    }
                    else
                    {
                        e.SetReturnValue("0");
                    }
                };
                AddFunction("MsgWarning").Execute += (sender, e) =>
                {
                    MessageBox.Show(control, e.Arguments[0].StringValue, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    e.SetReturnValue("0");
                };
                AddFunction("ShowFrmMyTemplateNew").Execute += (sender, e) =>
                {
                    control.ShowFrmMyTemplateNew(control, e.Arguments[0].StringValue, e.Arguments[1].BoolValue); 
                };
                
                AddFunction("GetFileName").Execute += (sender, e) =>
                {
                    if (File.Exists(control.filepath))
                    {
                        e.SetReturnValue(new Uri(control.filepath).ToString());
                    }
                    else
                    {
                        e.SetReturnValue("");
                    }
                };
                AddFunction("GetFileType").Execute += (sender, e) =>
                {
                    // The extension includes its dot, for example ".dwg", and is empty when the
                    // path has none.
                    e.SetReturnValue(Path.GetExtension(control.filepath));
                };

                AddFunction("GetDhubUrl").Execute += (sender, e) =>
                {
                    e.SetReturnValue(ConfigCache.DhubUrl);
                };

                AddFunction("SetUploadState").Execute += (sender, e) =>
                {
                    // Script sets this flag while an upload runs. The FormClosing handler reads it
                    // to decide whether to ask before closing.
                    control.onupload = e.Arguments[0].BoolValue;
                };

                AddFunction("GetPlanType").Execute += (sender, e) =>
                {
                    // The type name is resolved through the static GetPlanType mapping below.
                    e.SetReturnValue(frmAddPlanSet4cad.GetPlanType(control._templateTypeID));
                };
                AddFunction("GetTemplateTypeID").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control._templateTypeID);
                };
                AddFunction("Cancel").Execute += (sender, e) =>
                {
                    control.Cancel();
                };
            }
        }
        readonly string _url;
        public readonly string filepath;
        /// <summary>
        /// Holds the DWG path only when it was given, exists, and ends in .dwg in any letter case;
        /// otherwise it stays null.
        /// </summary>
        public readonly string dwgFile;
        readonly string _addPlanSetJson;

        public readonly string _templateTypeID;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// These delegates, supplied from outside the form, do the real work. The form only routes
        /// script calls to them and passes itself as the first argument.
        /// </summary>
        public Func<frmAddPlanSet4cad, string, string> SavePlan { get; set; }
        public Func<frmAddPlanSet4cad, string> GetBomHtml { get; set; }
        public Func<frmAddPlanSet4cad, string, string> GetPlanBomHtml { get; set; }
        public Action<frmAddPlanSet4cad, string, bool> ShowFrmMyTemplateNew { get; set; }
        public Action<frmAddPlanSet4cad, string> UpdateMyTemplateBom { get; set; }
        public Action<frmAddPlanSet4cad, string> ReplaceMyTemplateBom { get; set; }
        public bool onupload { get; set; }
        /// <summary>
        /// Set from outside the form. Script reads it through HasBom as "True" or "False".
        /// </summary>
        public bool _hasBom { get; set; }

        public  bool HasBom
        {
            get
            {
                return _hasBom;
            }
        }
        public frmAddPlanSet4cad(string addPlanSetJson, string file, string dwgfile, string templateTypeID)
            : base()
        {
            InitializeComponent();
            _addPlanSetJson = addPlanSetJson;
            this.filepath = file;
            if (!string.IsNullOrEmpty(dwgfile) && File.Exists(dwgfile) && Path.GetExtension(dwgfile).ToLower()==".dwg")
            {
                this.dwgFile = dwgfile;
            }
            this._templateTypeID = templateTypeID;

            // With no file to upload, the window's outer size becomes 711x496 instead of the
            // 523x300 client area set in InitializeComponent.
            if (string.IsNullOrEmpty(filepath))
            {
                this.Size = new Size(711, 496);
            }
            // Both pages are resolved under the install folder. The browser starts on
            // MainFrame.html, and _url, the add-plan-set page, is handed to JsEvent.
            _url = Path.Combine(SsoOtherUtils.InstallPath, "DhubCADPages/frmAddPlanSet.html");
            var url = Path.Combine(SsoOtherUtils.InstallPath, "CommonPages/MainFrame.html");
            // A browser is created only if the base form has not already made one. In that case
            // the script object and load handler are registered too.
            if (webBrowser == null)
            {
                this.webBrowser = new Chromium.WebBrowser.BrowserCore(this, url);
                webBrowser.RemoteCallbackInvokeMode = JSInvokeMode.OnBrowserUIThread;
                // Page script sees these handlers as the global frmAddPlanSet, and the handler
                // object is given the add-plan-set page address in Url.
                webBrowser.GlobalObject.Add("frmAddPlanSet", new JsEvent(this) { Url = _url });
                webBrowser.LoadHandler.OnLoadEnd += webBrowser_LoadEnd;
            }
        }

        /// <summary>
        /// Runs after each frame finishes loading and acts on two pages, matched by file name in
        /// lower case.
        /// </summary>
        private void webBrowser_LoadEnd(object sender, CfxOnLoadEndEventArgs e)
        {
            if (Path.GetFileName(e.Frame.Url).ToLower() == "mainframe.html")
            {
                string jsString = "MainFrameEvent = frmAddPlanSet;";
                // On the main frame, script aliases MainFrameEvent to the registered object. It
                // then posts the SSO ticket to the Dhub tlogin endpoint synchronously and calls
                // top.navigate() in jQuery's complete callback, which runs whether the login
                // succeeded or failed.
                jsString += @"top.$.ajax({ type: 'POST', url: '" + ConfigCache.DhubUrl + "/main/user/tlogin', async: false, data: { ticket: '" + SsoDataLayer.m_Ticket + "', " +
                "    rememberMe: 1, " +
                "    from: 'cad'}," +
                "complete: function () { " +
                "    top.navigate();" +
                "}});";
                this.webBrowser.ExecuteJavascript(jsString);
            }
            if (Path.GetFileName(e.Frame.Url).ToLower() == "frmaddplanset.html")
            {
                // The heading becomes 加入到 plus the plan type name; for example, type "2" gives
                // 加入到二次方案.
                string jsString = "$('h1').html('加入到" + GetPlanType(_templateTypeID) + "');";
                e.Frame.ExecuteJavaScript(jsString, "", 0);

                if (!string.IsNullOrEmpty(filepath))
                {
                    // For types 1 and 2 with a file, the upload tip states that only one drawing
                    // is allowed, and the method returns before the hiding step. Every other case
                    // hides #pUploadTip.
                    if (_templateTypeID == "1" || _templateTypeID == "2")
                    {
                        jsString = "$('#uploadTip').html('" + GetPlanType(_templateTypeID) + "仅允许上传一张图纸。');";
                        e.Frame.ExecuteJavaScript(jsString, "", 0);
                        return;
                    }
                }

                jsString = "$('#pUploadTip').hide();";
                e.Frame.ExecuteJavaScript(jsString, "", 0);
            }
        }

        public string F_ProjectTemplateTree_ID { get; set; }

        public void Cancel()
        {
            this.Close();
        }

        /// <summary>
        /// Returns true when the ID is empty or the remote check throws, so an unknown state counts
        /// as existing.
        /// </summary>
        bool IsMyTemplateBomExist(string F_ProjectTemplateTree_ID)
        {
            bool bret = true;
            if (string.IsNullOrEmpty(F_ProjectTemplateTree_ID))
            {
                return bret;
            }

            try
            {
                bret = DataLayerDhub.IsMyTemplateBomExist(F_ProjectTemplateTree_ID);
            }
            catch
            {
            }

            return bret;
        }

        /// <summary>
        /// 是否存在我的设计文件
        /// </summary>
        /// <param name="F_ProjectTemplateTree_ID"></param>
        /// <returns></returns>
        bool IsMyTemplateFileExist(string F_ProjectTemplateTree_ID)
        {
            // Same fallback as the BOM check: an empty ID or an exception yields true.
            bool bret = true;
            if (string.IsNullOrEmpty(F_ProjectTemplateTree_ID))
            {
                return bret;
            }

            try
            {
                bret = DataLayerDhub.IsMyTemplateFileExist(F_ProjectTemplateTree_ID);
            }
            catch
            {
            }

            return bret;
        }

        private void frmAddPlanSet_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (onupload)
            {
                // The prompt defaults to No, and No cancels the close. Only Yes lets the window
                // close during an upload.
                DialogResult result = MessageBox.Show(null, "文件正在上传中，是否取消上传？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.No) e.Cancel = true;
            }
        }

        private void frmAddPlanSet_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.Controls.Clear();
            GC.Collect();
        }

        /// <summary>
        /// Maps type IDs "1" to "4" to plan type names. Any other value, including null, falls to
        /// the default, which gives the same name as "1".
        /// </summary>
        public static string GetPlanType(string templateTypeID)
        {
            switch (templateTypeID)
            {
                case "1":
                    return "一次方案";
                case "2":
                    return "二次方案";
                case "3":
                    return "行业方案";
                case "4":
                    return "设备方案";
                default:
                    return "一次方案";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(523, 300);
            this.Name = "frmAddPlanSet";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "加入到";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmAddPlanSet_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmAddPlanSet_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
