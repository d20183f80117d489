using System.Windows.Forms;
using Chromium.WebBrowser;

namespace Velnera.CefControl
{
    /// <summary>
    /// 承载 Chromium 浏览器的窗体基类
    /// </summary>
    public class BaseForm : Form
    {
        /// <summary>
        /// 窗体中的浏览器，由子类创建
        /// </summary>
        public BrowserCore webBrowser;
    }
}
