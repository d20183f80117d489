/*
 * Shows a borderless Chromium window for adding a plan set, loading its pages from the
 * cefcontrol.resource.local resource host rather than the install folder. The main frame logs into
 * Dhub with the SSO ticket and then navigates, after which the add-plan-set page gets a heading
 * for the template type. Script functions registered by JsEvent return the plan set JSON, save
 * through the SavePlan delegate, and open the template form on the UI thread. They also return
 * model names read from a dictionary file as an array literal. WndProc reports window moves to the
 * browser host and closes the window on one hotkey ID.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Chromium.WebBrowser;
using Chromium.Remote.Event;
using Chromium.Event;
using Velnera.CefControl;
using log4net;
using Velnera.LoginControl;
using Velnera.LoginControl.Utils;

namespace Velnera.Dhub.Template
{
    public class frmFactoryAddPlanSet : BaseForm
    {
        public class JsEvent : MainFrameEvent
        {
            public JsEvent(frmFactoryAddPlanSet control)
                : base(control)
            {
                AddFunction("GetAddPlanSetJson").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control._addPlanSetJson);
                };
                
                AddFunction("SavePlan").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control.SavePlan?.Invoke(control, e.Arguments[0].StringValue));
                };

                AddFunction("ShowFrmMyTemplateNew").Execute += (sender, e) =>
                {
                    // Always passes pid 0. The form method queues the action delegate onto the UI
                    // thread.
                    control.ShowFrmMyTemplateNew(e.Arguments[0].StringValue, e.Arguments[1].BoolValue, 0);
                };

                AddFunction("GetPlanType").Execute += (sender, e) =>
                {
                    e.SetReturnValue(frmFactoryAddPlanSet.GetPlanType(control._templateTypeID));
                };

                AddFunction("InitalizeModelComBox").Execute += (sender, e) =>
                {
                    e.SetReturnValue(control.InitalizeModelComBox());
                };
            }
        }

        private const int WM_MOVE = 0x0003;
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Hotkey ID compared with WParam of WM_HOTKEY; a match closes the window.
        /// </summary>
        private const int EXIT_CODE = 1001;

        readonly string _url;
        public string _templateTypeID { get; set; }
        readonly string _addPlanSetJson;
        private System.ComponentModel.IContainer components = null;
        public Func<frmFactoryAddPlanSet, string, string> SavePlan { get; set; }
        /// <summary>
        /// Called by ShowFrmMyTemplateNew with this form, the tree ID, the close flag and pid.
        /// </summary>
        public Action<frmFactoryAddPlanSet, string, bool, int> ShowFrmMyTemplateNewAction { get; set; }

        private static readonly ILog log = LogManager.GetLogger(typeof(frmFactoryAddPlanSet));
        public frmFactoryAddPlanSet(string addPlanSetJson, string templateTypeID)
            : base()
        {
            this._templateTypeID = templateTypeID;
            InitializeComponent();
            _addPlanSetJson = addPlanSetJson;
            _url = @"http://cefcontrol.resource.local/ExWinnerPages/frmAddPlanSet.html";
            var url = @"http://cefcontrol.resource.local/CommonPages/MainFrame.html";
            if (webBrowser == null)
            {
                this.webBrowser = new Chromium.WebBrowser.BrowserCore(this, url);
                webBrowser.RemoteCallbackInvokeMode = JSInvokeMode.OnBrowserUIThread;
                // Page script reaches these handlers through the global frmAddPlanSet, as in the
                // CAD form.
                webBrowser.GlobalObject.Add("frmAddPlanSet", new JsEvent(this) { Url = _url });
                webBrowser.LoadHandler.OnLoadEnd += webBrowser_LoadEnd;
            }
        }
        void webBrowser_LoadEnd(object sender, CfxOnLoadEndEventArgs e)
        {
            if (Path.GetFileName(e.Frame.Url).ToLower() == "mainframe.html")
            {
                string jsString = "MainFrameEvent = frmAddPlanSet;";
                // This login request has no async:false, so it runs asynchronously, and navigation
                // waits in the complete callback until it finishes.
                jsString += @"top.$.ajax({ type: 'POST', url: '" + ConfigCache.DhubUrl + "/main/user/tlogin', data: { ticket: '" + SsoDataLayer.m_Ticket + "', " +
                "    rememberMe: 1, " +
                "    from: 'cad'}," +
                "complete: function () { " +
                "    top.navigate();" +
                "}});";
                this.webBrowser.ExecuteJavascript(jsString);
            }
            if (Path.GetFileName(e.Frame.Url).ToLower() == "frmaddplanset.html")
            {
                // The heading is set from the top-level browser through frame1's content window,
                // not by running script in the loaded frame itself.
                string jsString = "frame1.contentWindow.$('h1').html('加入到" + GetPlanType(_templateTypeID) + "');";
                this.webBrowser.ExecuteJavascript(jsString);
            }
        }

        public void ShowFrmMyTemplateNew(string F_ProjectTemplateTree_ID, bool isClose, int pid = 0)
        {
            // BeginInvoke queues the work on the form's UI thread and returns at once, so the
            // script callback does not wait for the template form.
            this.BeginInvoke((MethodInvoker)delegate
            {
                ShowFrmMyTemplateNewAction?.Invoke(this, F_ProjectTemplateTree_ID, isClose, pid);
            });
        }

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

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_MOVE:
                    // Moves are reported to the browser host only when the browser, its Browser
                    // and Host all exist. base.WndProc still runs for every message.
                    if (this.webBrowser != null && this.webBrowser.Browser != null && this.webBrowser.Browser.Host != null)
                    {
                        this.webBrowser.Browser.Host.NotifyMoveOrResizeStarted();
                    }
                    break;

                case WM_HOTKEY:
                    if (m.WParam.ToInt32() == EXIT_CODE)
                    {
                        // Pending window messages are processed before the form closes.
                        System.Windows.Forms.Application.DoEvents();
                        this.Close();
                    }
                    break;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Reads Dic/model.dic under the install folder line by line and joins the lines into an
        /// array of quoted strings. For example, lines A and B give ["A" ,"B" ]. The opening
        /// bracket is added only with the first line, so a missing or empty file yields just "]". A
        /// read error is logged, and whatever was built so far is returned with "]" appended.
        /// </summary>
        string InitalizeModelComBox()
        {
            string line = "";
            StringBuilder modelComboxContent = new StringBuilder();
            try
            {
                // The separator is added with Path.DirectorySeparatorChar, so the path follows the
                // platform's convention.
                StreamReader sr = new StreamReader(Path.Combine(SsoOtherUtils.InstallPath, string.Format("Dic{0}model.dic", Path.DirectorySeparatorChar)));
                while (line != null)
                {
                    line = sr.ReadLine();
                    if (line != null)
                    {
                        if (modelComboxContent.Length == 0)
                        {
                            modelComboxContent = new StringBuilder("[\"" + line + "\" ");
                        }
                        else
                        {
                            modelComboxContent.Append(",\"" + line + "\" ");
                        }
                    }
                }
                sr.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            // The closing bracket is appended on every path, including after an exception.
            return modelComboxContent.ToString() + "]";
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
            this.ClientSize = new System.Drawing.Size(523, 350);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frmAddPlanSet";
            this.ShowIcon = false;
            this.ShowInTaskbar = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "加入到";
            this.ResumeLayout(false);
        }
    }
}
