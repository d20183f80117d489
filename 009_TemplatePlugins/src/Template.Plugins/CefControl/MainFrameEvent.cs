using System.Windows.Forms;
using Chromium.WebBrowser;

namespace Velnera.CefControl
{
    /// <summary>
    /// 主框架页面（CommonPages/MainFrame.html）的脚本对象：告诉主框架要导航到的页面，并关闭窗体
    /// </summary>
    public class MainFrameEvent : JSObject
    {
        public MainFrameEvent(Form form)
        {
            AddFunction("GetUrl").Execute += (sender, e) =>
            {
                e.SetReturnValue(Url);
            };
            AddFunction("Close").Execute += (sender, e) =>
            {
                form.Close();
            };
        }

        /// <summary>
        /// 主框架导航到的页面
        /// </summary>
        public string Url { get; set; }
    }
}
