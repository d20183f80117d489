/*
 * Opens the add-to-plan dialog with a ticket and an optional drawing file. It then acts as the
 * page script from a worker thread. Host callbacks are set before Application.Run. Once the form
 * is shown, PlayPage reads the registered frmAddPlanSet object, loads its URL on the UI thread and
 * calls each exposed function in turn, printing the results.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velnera.Dhub.Template;
using Velnera.LoginControl;

namespace PlanSetExample
{
    /// <summary>
    /// 009 的示例：打开“加入到方案”对话框，并通过渲染器替身扮演页面脚本。
    /// 用法：PlanSetExample.exe 票据 [图纸文件]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and the embedded browser need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The ticket is static and must be set before the form is constructed.
            SsoDataLayer.m_Ticket = args[0];
            var form = new frmAddPlanSet4cad("{\"F_Name\":\"示例方案\"}", args.Length > 1 ? args[1] : "", "", "1");
            // This delegate returns its result as a string, so a SavePlan call that reaches it
            // gets back "saved " followed by the JSON.
            form.SavePlan = (f, json) => "saved " + json;
            form.UpdateMyTemplateBom = (f, id) => Console.WriteLine("UpdateMyTemplateBom " + id);
            // The script replay starts only after Shown, so the form's handle exists for the
            // Invoke calls; it runs on the thread pool so the UI thread stays free to serve them.
            form.Shown += (s, e) => Task.Run(() => PlayPage(form));
            Application.Run(form);
        }

        private static void PlayPage(frmAddPlanSet4cad form)
        {
            var browser = form.webBrowser;
            var page = browser.GlobalObject["frmAddPlanSet"];

            // 主框架已加载并执行了登录脚本，接着导航到它的页面
            form.Invoke(new Action(() => browser.LoadUrl(page.Invoke("GetUrl"))));
            foreach (var script in browser.ExecutedScripts)
            {
                Console.WriteLine("script: " + script.Item2);
            }

            foreach (var name in new[] { "GetAddPlanSetJson", "GetPlanType", "GetTemplateTypeID", "GetDhubUrl", "GetFileName", "GetFileType", "HasBom" })
            {
                Console.WriteLine(name + " = " + page.Invoke(name));
            }
            Console.WriteLine("IsMyTemplateBomExist(tree-1) = " + page.Invoke("IsMyTemplateBomExist", "tree-1"));
            Console.WriteLine("IsMyTemplateFileExist(tree-2) = " + page.Invoke("IsMyTemplateFileExist", "tree-2"));
            page.Invoke("InsertBom", "tree-9");
            Console.WriteLine("SavePlan = " + page.Invoke("SavePlan", "{\"F_Name\":\"示例方案\"}"));
            // Cancel is called last because it ends the dialog.
            page.Invoke("Cancel");
        }
    }
}
