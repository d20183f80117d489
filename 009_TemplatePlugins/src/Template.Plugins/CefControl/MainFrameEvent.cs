/*
 * Exposes a GetUrl function to the main frame page's script; its handler returns the current Url
 * property, so the page gets whatever the host last assigned before the call.
 */
using System.Windows.Forms;
using Chromium.WebBrowser;

namespace Velnera.CefControl
{
    /// <summary>
    /// 主框架页面（CommonPages/MainFrame.html）的脚本对象：告诉主框架要导航到的页面
    /// </summary>
    public class MainFrameEvent : JSObject
    {
        /// <param name="form">主框架所在的窗体</param>
        public MainFrameEvent(Form form)
        {
            AddFunction("GetUrl").Execute += (sender, e) =>
            {
                e.SetReturnValue(Url);
            };
        }

        /// <summary>
        /// 主框架导航到的页面
        /// </summary>
        public string Url { get; set; }
    }
}
