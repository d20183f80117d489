// 替身（stand-in）：ChromiumFX 的 Chromium.WebBrowser（见 Chromium.cs 顶部的说明）。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Chromium.Remote;
using Chromium.Remote.Event;

namespace Chromium.WebBrowser
{
    /// <summary>页面回调在哪个线程上执行</summary>
    public enum JSInvokeMode
    {
        Inherit,
        OnBrowserUIThread
    }

    /// <summary>暴露给页面脚本的函数</summary>
    public class JSFunction
    {
        public event CfrV8HandlerExecuteEventHandler Execute;

        internal string Call(object sender, CfrV8HandlerExecuteEventArgs e)
        {
            Execute?.Invoke(sender, e);
            return e.ReturnValue;
        }
    }

    /// <summary>暴露给页面脚本的对象</summary>
    public class JSObject
    {
        private readonly Dictionary<string, JSFunction> _functions = new Dictionary<string, JSFunction>();

        internal BrowserCore Browser { get; set; }

        public JSFunction AddFunction(string name)
        {
            var function = new JSFunction();
            _functions[name] = function;
            return function;
        }

        /// <summary>像页面脚本那样调用函数，返回它设置的返回值；按浏览器的 RemoteCallbackInvokeMode 在控件线程上执行</summary>
        public string Invoke(string name, params object[] arguments)
        {
            var function = _functions[name];
            var e = new CfrV8HandlerExecuteEventArgs(name, arguments.Select(a => new CfrV8Value(a)).ToArray());
            var control = Browser?.HostControl;
            if (Browser != null && Browser.RemoteCallbackInvokeMode == JSInvokeMode.OnBrowserUIThread && control.InvokeRequired)
            {
                return (string)control.Invoke(new Func<string>(() => function.Call(this, e)));
            }
            return function.Call(this, e);
        }
    }

    /// <summary>页面的全局对象</summary>
    public class JSGlobalObject
    {
        private readonly BrowserCore _browser;
        private readonly Dictionary<string, JSObject> _objects = new Dictionary<string, JSObject>();

        internal JSGlobalObject(BrowserCore browser)
        {
            _browser = browser;
        }

        public void Add(string name, JSObject jsObject)
        {
            jsObject.Browser = _browser;
            _objects[name] = jsObject;
        }

        public JSObject this[string name] => _objects[name];
    }

    /// <summary>寄宿在控件上的浏览器</summary>
    public class BrowserCore
    {
        public BrowserCore(Control hostControl, string initialUrl)
        {
            HostControl = hostControl;
            GlobalObject = new JSGlobalObject(this);
            if (hostControl.IsHandleCreated)
            {
                hostControl.BeginInvoke(new Action(() => LoadUrl(initialUrl)));
            }
            else
            {
                hostControl.HandleCreated += (s, e) => LoadUrl(initialUrl);
            }
        }

        public Control HostControl { get; }

        public JSInvokeMode RemoteCallbackInvokeMode { get; set; }

        public JSGlobalObject GlobalObject { get; }

        public CfxLoadHandler LoadHandler { get; } = new CfxLoadHandler();

        public CfxBrowser Browser { get; } = new CfxBrowser();

        /// <summary>执行过的脚本：(框架网址, 脚本)</summary>
        public List<Tuple<string, string>> ExecutedScripts { get; } = new List<Tuple<string, string>>();

        /// <summary>最近一次加载的网址</summary>
        public string Url { get; private set; }

        /// <summary>加载网址：没有渲染器，直接引发该框架的加载完成事件</summary>
        public void LoadUrl(string url)
        {
            Url = url;
            LoadHandler.RaiseLoadEnd(this, new CfxFrame(this, url));
        }

        public void ExecuteJavascript(string code)
        {
            // The script is only recorded with the current URL; ChromiumFX sends it to the page,
            // which runs it.
            ExecutedScripts.Add(Tuple.Create(Url, code));
        }
    }
}
