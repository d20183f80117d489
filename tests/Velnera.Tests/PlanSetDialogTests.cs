/*
 * Opens the two plan-set dialogs the way the host program does and plays the page script by
 * calling the page object directly, checking what the dialog, the Dhub service and the caller's
 * callbacks answer. DhubService runs a Python stub server fed from a temporary JSON file, and
 * SignIn writes its address, the ticket and the install folder into the host's static settings,
 * which these tests depend on. DialogHost runs each form on its own STA thread with its own
 * message loop and returns only once the form has been shown. Each PlanSetDialogTests instance
 * signs in with t1 and records forwarded calls in _handed, in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Chromium.WebBrowser;
using Newtonsoft.Json;
using Velnera.Dhub.Template;
using Velnera.LoginControl;
using Velnera.LoginControl.Utils;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 启动与停止 Dhub 服务的替身（stubs/dhub_service）：票据 t1；tree-1 有 BOM，tree-2 有文件
    /// </summary>
    public sealed class DhubService : IDisposable
    {
        /// <summary>
        /// The stub server process; it runs for the life of this object and is killed in Dispose.
        /// </summary>
        private readonly Process _server;
        /// <summary>
        /// GetTempFileName creates the file, so the data written below replaces an empty file; it
        /// is deleted after the server has exited.
        /// </summary>
        private readonly string _data = Path.GetTempFileName();
        public readonly string Url;

        public DhubService()
        {
            // The two lists are disjoint, so tree-1 answers True only to the BOM query and tree-2
            // only to the file query; the query tests cross the ids to get the False cases.
            File.WriteAllText(_data, "{\"tickets\":[\"t1\"],\"boms\":[\"tree-1\"],\"files\":[\"tree-2\"]}");
            var script = Path.Combine(Sandbox.RepoRoot, "stubs", "dhub_service", "dhub_service.py");
            // StartPython hands back the first line the server prints; the address is taken as
            // everything after its last space.
            _server = Sandbox.StartPython($"\"{script}\" --data \"{_data}\"", out var line);
            Url = "http://" + line.Substring(line.LastIndexOf(' ') + 1);
        }

        /// <summary>宿主程序的设置：服务地址、登录票据、安装目录</summary>
        public void SignIn(string ticket, string installPath)
        {
            // These settings are static and shared by every test in the process, so each test must
            // call SignIn before opening a dialog or querying the service.
            SsoCommonDefine.DhubUrl = Url;
            SsoCommonDefine.DhubAPI = Url + "/api/";
            SsoDataLayer.m_Ticket = ticket;
            SsoOtherUtils.InstallPath = installPath;
        }

        public void Dispose()
        {
            // WaitForExit makes sure the server is gone before its data file is deleted and before
            // the next test starts another server.
            _server.Kill();
            _server.WaitForExit();
            File.Delete(_data);
        }
    }

    /// <summary>
    /// 在自己的 UI 线程上运行一个对话框（Xvfb 下）
    /// </summary>
    internal sealed class DialogHost<T> : IDisposable where T : Velnera.CefControl.BaseForm
    {
        /// <summary>
        /// Assigned on the UI thread; the test thread reads it only after the Shown wait below has
        /// succeeded.
        /// </summary>
        public T Form;
        public readonly Thread UiThread;

        public DialogHost(Func<T> create)
        {
            // Signalled from the form's Shown event, so the constructor does not return before the
            // page has been loaded and the form is visible.
            var shown = new ManualResetEventSlim();
            UiThread = new Thread(() =>
            {
                // The form is created on the UI thread so that its window handle and browser
                // belong to the thread that runs its message loop.
                Form = create();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            // Windows Forms expects an STA thread for its UI, so the apartment must be set before
            // Start.
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            // Fails the test if the form is not shown within 30 seconds.
            Assert.True(shown.Wait(30000));
        }

        /// <summary>
        /// The form's browser; ExecutedScripts lists each (page path, script) pair the form has
        /// run, in order.
        /// </summary>
        public BrowserCore Browser => Form.webBrowser;

        /// <summary>
        /// The object the form exposes to page script under the name frmAddPlanSet; Invoke calls
        /// one of its methods by name, as the page script would.
        /// </summary>
        public JSObject Page => Form.webBrowser.GlobalObject["frmAddPlanSet"];

        /// <summary>主框架导航到它的页面（页面脚本 top.navigate() 所做的）</summary>
        public void Navigate() => Form.Invoke(new Action(() => Browser.LoadUrl(Page.Invoke("GetUrl"))));

        /// <summary>
        /// The UI thread ends when Application.Run returns, that is when the form has closed; false
        /// means it was still open after 15 seconds.
        /// </summary>
        public bool WaitClosed() => UiThread.Join(15000);

        public void Dispose()
        {
            // A test that has already closed the form, such as one that calls Cancel, leaves
            // nothing to do here.
            if (UiThread.IsAlive)
            {
                // Disposing and leaving the message loop must happen on the UI thread, so both are
                // queued there and the test thread only waits for the thread to end.
                Form.BeginInvoke(new Action(() =>
                {
                    Form.Dispose();
                    Application.ExitThread();
                }));
                UiThread.Join(15000);
            }
        }
    }

    /// <summary>
    /// 009 的两个对话框，如宿主程序那样打开，由渲染器替身扮演页面脚本
    /// </summary>
    public class PlanSetDialogTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// server, sandbox and _handed list, and Dispose below runs after each test.
        /// </summary>
        private readonly DhubService _service = new DhubService();
        private readonly Sandbox _box = new Sandbox();
        private readonly List<string> _handed = new List<string>();

        public PlanSetDialogTests()
        {
            // t1 is the one ticket the stub accepts, and the sandbox's App folder becomes the
            // install folder that the page paths resolve under.
            _service.SignIn("t1", _box.App);
        }

        /// <summary>
        /// Builds the CAD dialog with a fixed plan JSON and replaces the host's callbacks: the ones
        /// that return a value echo their input, and the ones that return nothing append a line to
        /// _handed.
        /// </summary>
        private frmAddPlanSet4cad Cad(string templateTypeID, string file)
        {
            var form = new frmAddPlanSet4cad("{\"F_Name\":\"方案\"}", file, "", templateTypeID);
            form.SavePlan = (f, json) => "saved " + json;
            form.GetBomHtml = f => "<table>bom</table>";
            form.GetPlanBomHtml = (f, id) => "<table>" + id + "</table>";
            form.UpdateMyTemplateBom = (f, id) => _handed.Add("update " + id);
            form.ReplaceMyTemplateBom = (f, id) => _handed.Add("replace " + id);
            form.ShowFrmMyTemplateNew = (f, id, close) => _handed.Add("show " + id + " " + close);
            return form;
        }

        /// <summary>
        /// By default the type id is "1" and no drawing is passed.
        /// </summary>
        private DialogHost<frmAddPlanSet4cad> OpenCad(string templateTypeID = "1", string file = "") => new DialogHost<frmAddPlanSet4cad>(() => Cad(templateTypeID, file));

        [Fact]
        public void MainFrameLoadRunsTheSignInScriptWithTicketAndDhubUrl()
        {
            using (var dialog = OpenCad())
            {
                // Before Navigate only the main-frame load has run a script, the sign-in script,
                // so Single also proves no page script ran yet.
                var script = dialog.Browser.ExecutedScripts.Single();
                Assert.Equal(Path.Combine(_box.App, "CommonPages/MainFrame.html"), script.Item1);
                Assert.StartsWith("MainFrameEvent = frmAddPlanSet;", script.Item2);
                Assert.Contains("url: '" + _service.Url + "/main/user/tlogin'", script.Item2);
                Assert.Contains("ticket: 't1'", script.Item2);
                // The page URL resolves under the sandbox's App folder set by SignIn.
                Assert.Equal(Path.Combine(_box.App, "DhubCADPages/frmAddPlanSet.html"), dialog.Page.Invoke("GetUrl"));
            }
        }

        [Theory]
        [InlineData("2", true, "$('#uploadTip').html('二次方案仅允许上传一张图纸。');")]
        [InlineData("3", true, "$('#pUploadTip').hide();")]
        [InlineData("1", false, "$('#pUploadTip').hide();")]
        public void PageLoadSetsTheTitleAndTheUploadTip(string type, bool withDrawing, string tip)
        {
            // A real file in the sandbox root, so the dialog receives an existing drawing path.
            var drawing = Path.Combine(_box.Root, "a.dwg");
            File.WriteAllText(drawing, "dwg");
            using (var dialog = OpenCad(type, withDrawing ? drawing : ""))
            {
                dialog.Navigate();

                // Skip(1) drops the sign-in script; what remains was run on the page itself after
                // Navigate.
                var page = dialog.Browser.ExecutedScripts.Skip(1).ToList();
                Assert.All(page, s => Assert.Equal(Path.Combine(_box.App, "DhubCADPages/frmAddPlanSet.html"), s.Item1));
                // Exactly two scripts, in this order: the title built from GetPlanType, then the
                // upload tip; only type "2" with a drawing sets the tip text, while type "3" with
                // a drawing and type "1" without one both hide it.
                Assert.Equal(new[] { "$('h1').html('加入到" + frmAddPlanSet4cad.GetPlanType(type) + "');", tip }, page.Select(s => s.Item2));
            }
        }

        [Fact]
        public void PageCallsAreAnsweredByTheDialogTheServiceAndTheCaller()
        {
            var drawing = Path.Combine(_box.Root, "a.dwg");
            File.WriteAllText(drawing, "dwg");
            using (var dialog = OpenCad("2", drawing))
            {
                var page = dialog.Page;
                Assert.Equal("{\"F_Name\":\"方案\"}", page.Invoke("GetAddPlanSetJson"));
                Assert.Equal("二次方案", page.Invoke("GetPlanType"));
                Assert.Equal("2", page.Invoke("GetTemplateTypeID"));
                Assert.Equal(_service.Url, page.Invoke("GetDhubUrl"));
                // The file name comes back as the drawing's file URI, not as a plain path.
                Assert.Equal(new Uri(drawing).ToString(), page.Invoke("GetFileName"));
                Assert.Equal(".dwg", page.Invoke("GetFileType"));
                Assert.Equal("False", page.Invoke("HasBom"));
                // These four answers come from the stub through the signed-in ticket, following
                // the tree-1 and tree-2 lists written by DhubService.
                Assert.Equal("True", page.Invoke("IsMyTemplateBomExist", "tree-1"));
                Assert.Equal("False", page.Invoke("IsMyTemplateBomExist", "tree-2"));
                Assert.Equal("True", page.Invoke("IsMyTemplateFileExist", "tree-2"));
                Assert.Equal("False", page.Invoke("IsMyTemplateFileExist", "tree-1"));

                // tree-1 already has a BOM on the service, so InsertBom hands nothing on; tree-9
                // has none, so it reaches UpdateMyTemplateBom, as the _handed check below shows.
                page.Invoke("InsertBom", "tree-1");
                page.Invoke("InsertBom", "tree-9");
                page.Invoke("ReplaceMyTemplateBom", "tree-3");
                page.Invoke("ShowFrmMyTemplateNew", "tree-4", true);
                Assert.Equal(new[] { "update tree-9", "replace tree-3", "show tree-4 True" }, _handed);
                Assert.Equal("saved {}", page.Invoke("SavePlan", "{}"));
                Assert.Equal("<table>bom</table>", page.Invoke("GetBomHtml"));
                Assert.Equal("<table>tree-5</table>", page.Invoke("GetPlanBomHtml", "tree-5"));

                // With no upload in progress, Cancel closes the dialog without asking.
                page.Invoke("SetUploadState", false);
                page.Invoke("Cancel");
                Assert.True(dialog.WaitClosed());
            }
        }

        [Fact]
        public void ClosingWhileUploadingAsksFirst()
        {
            using (var dialog = OpenCad())
            {
                // Marks an upload as running, so Cancel must ask before closing.
                dialog.Page.Invoke("SetUploadState", true);

                // Run on another thread because Cancel blocks while its prompt window is open.
                var cancel = Task.Run(() => dialog.Page.Invoke("Cancel"));
                var prompt = X11.WaitForWindow("提示", TimeSpan.FromSeconds(20));
                Assert.NotEqual(IntPtr.Zero, prompt);
                // The call is still pending while the prompt window is open, which shows Cancel
                // waits for the answer.
                Assert.False(cancel.IsCompleted);
                // Closing the prompt lets Cancel return and the dialog close, as the two waits
                // below check.
                X11.Close(prompt);

                Assert.True(cancel.Wait(15000));
                Assert.True(dialog.WaitClosed());
            }
        }

        [Fact]
        public void FactoryDialogAnswersItsPageAndHandsOnThroughItsThread()
        {
            // The model list is read from App/Dic/model.dic; InitalizeModelComBox returns its
            // lines as a JSON array, in file order.
            Directory.CreateDirectory(Path.Combine(_box.App, "Dic"));
            File.WriteAllLines(Path.Combine(_box.App, "Dic", "model.dic"), new[] { "KYN28", "GGD" });
            Thread handedOn = null;
            // The factory dialog with type id "4"; only the two callbacks this test uses are set.
            using (var dialog = new DialogHost<frmFactoryAddPlanSet>(() => new frmFactoryAddPlanSet("{\"F_Name\":\"厂\"}", "4")
            {
                SavePlan = (f, json) => "saved " + json,
                ShowFrmMyTemplateNewAction = (f, id, close, pid) =>
                {
                    handedOn = Thread.CurrentThread;
                    _handed.Add("show " + id + " " + close + " " + pid);
                }
            }))
            {
                // Loading still runs the sign-in script first and only.
                Assert.Contains("/main/user/tlogin", dialog.Browser.ExecutedScripts.Single().Item2);
                dialog.Navigate();
                // This dialog runs its title script inside frame1's content window, unlike the CAD
                // dialog.
                Assert.Equal("frame1.contentWindow.$('h1').html('加入到设备方案');", dialog.Browser.ExecutedScripts.Last().Item2);

                var page = dialog.Page;
                Assert.Equal("{\"F_Name\":\"厂\"}", page.Invoke("GetAddPlanSetJson"));
                Assert.Equal("saved {}", page.Invoke("SavePlan", "{}"));
                Assert.Equal("设备方案", page.Invoke("GetPlanType"));
                Assert.Equal(new[] { "KYN28", "GGD" }, JsonConvert.DeserializeObject<string[]>(page.Invoke("InitalizeModelComBox")));

                // Invoked from a pool thread, not the UI thread; the loop after it gives the
                // callback up to 5 seconds in case it arrives after Invoke has returned.
                Task.Run(() => page.Invoke("ShowFrmMyTemplateNew", "tree-7", false)).Wait();
                for (var i = 0; i < 50 && handedOn == null; i++)
                {
                    Thread.Sleep(100);
                }
                // The factory callback receives a fourth argument, which arrives here as 0.
                Assert.Equal(new[] { "show tree-7 False 0" }, _handed);
                // The callback ran on the dialog's UI thread, not on the thread that invoked the
                // page method.
                Assert.Same(dialog.UiThread, handedOn);
            }
        }

        public void Dispose()
        {
            // The server is stopped before the sandbox is removed.
            _service.Dispose();
            _box.Dispose();
        }
    }
}

namespace Velnera.Tests
{
    /// <summary>
    /// 009 DataLayerDhub 的分支：存在、不存在、票据失效且重新登录失败、服务不可达
    /// </summary>
    public class DataLayerDhubTests
    {
        /// <summary>
        /// Cases: ticket t1 with an id the service has gives true; t1 with an id it lacks gives
        /// false; an expired ticket gives false even for an id the service has.
        /// </summary>
        [Theory]
        [InlineData("t1", true, true)]
        [InlineData("t1", false, false)]
        [InlineData("expired", true, false)]
        public void AsksTheServiceWithTheSignedInTicket(string ticket, bool exists, bool expected)
        {
            using (var service = new DhubService())
            using (var box = new Sandbox())
            {
                service.SignIn(ticket, box.App);

                // With exists set, tree-1 is asked for a BOM and tree-2 for a file; otherwise the
                // ids are swapped, so each query asks about a tree that has only the other kind of
                // data.
                Assert.Equal(expected, DataLayerDhub.IsMyTemplateBomExist(exists ? "tree-1" : "tree-2"));
                Assert.Equal(expected, DataLayerDhub.IsMyTemplateFileExist(exists ? "tree-2" : "tree-1"));
            }
        }

        [Fact]
        public void UnreachableServiceIsAnErrorAndNotANo()
        {
            string url;
            // The server is started and stopped at once, so url names a port that no longer
            // answers.
            using (var service = new DhubService())
            {
                url = service.Url;
            }
            // Set directly instead of through SignIn, since there is no live service to sign in
            // to.
            SsoCommonDefine.DhubAPI = url + "/api/";
            SsoDataLayer.m_Ticket = "t1";

            // 查询失败不能当作"不存在"：对话框因此按已存在处理，InsertBom 不会去覆盖
            Assert.Throws<WebException>(() => DataLayerDhub.IsMyTemplateBomExist("tree-1"));
            Assert.Throws<WebException>(() => DataLayerDhub.IsMyTemplateFileExist("tree-2"));
        }
    }
}
