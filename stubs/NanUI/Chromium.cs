// 替身（stand-in）：ChromiumFX（命名空间 Chromium、Chromium.Event、Chromium.Remote、Chromium.Remote.Event、
// Chromium.WebBrowser）与 NetDimension.NanUI 的 Bootstrap。Chromium 渲染器在这里无法运行，
// 本库只有 003 与 009 调用的成员，没有 JS 引擎：控件窗口创建时引发初始网址的加载完成事件，
// 记下被要求执行的脚本以便读回，并允许调用方像页面脚本那样按名称调用已注册对象的函数。
using System;
using System.Collections.Generic;

namespace Chromium
{
    public enum CfxPlatformArch
    {
        X86,
        X64
    }

    public static class CfxRuntime
    {
        /// <summary>当前进程的平台</summary>
        public static CfxPlatformArch PlatformArch => IntPtr.Size == 4 ? CfxPlatformArch.X86 : CfxPlatformArch.X64;
    }

    public enum CfxLogSeverity
    {
        Default,
        Disable = 99
    }

    /// <summary>CEF 初始化设置</summary>
    public class CfxSettings
    {
        public CfxLogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string Locale { get; set; }
        public string CachePath { get; set; }
        public string AcceptLanguageList { get; set; }
    }

    /// <summary>CEF 命令行</summary>
    public class CfxCommandLine
    {
        public List<string> Switches { get; } = new List<string>();

        public void AppendSwitch(string name)
        {
            Switches.Add(name);
        }
    }

    /// <summary>页面中的一个框架</summary>
    public class CfxFrame
    {
        private readonly WebBrowser.BrowserCore _browser;

        internal CfxFrame(WebBrowser.BrowserCore browser, string url)
        {
            _browser = browser;
            Url = url;
        }

        public string Url { get; }

        public void ExecuteJavaScript(string code, string scriptUrl, int startLine)
        {
            // scriptUrl and startLine are ignored here; CEF uses them only for reporting script
            // errors.
            _browser.ExecutedScripts.Add(Tuple.Create(Url, code));
        }
    }

    public class CfxBrowserHost
    {
        /// <summary>窗口开始移动或改变大小：没有渲染器的弹出层需要跟随，无事可做</summary>
        public void NotifyMoveOrResizeStarted()
        {
        }
    }

    public class CfxBrowser
    {
        public CfxBrowserHost Host { get; } = new CfxBrowserHost();
    }

    public class CfxLoadHandler
    {
        public event Event.CfxOnLoadEndEventHandler OnLoadEnd;

        internal void RaiseLoadEnd(object sender, CfxFrame frame)
        {
            OnLoadEnd?.Invoke(sender, new Event.CfxOnLoadEndEventArgs(frame));
        }
    }
}

namespace Chromium.Event
{
    public delegate void CfxOnLoadEndEventHandler(object sender, CfxOnLoadEndEventArgs e);

    public class CfxOnLoadEndEventArgs : EventArgs
    {
        internal CfxOnLoadEndEventArgs(CfxFrame frame)
        {
            Frame = frame;
        }

        public CfxFrame Frame { get; }
    }
}

namespace Chromium.Remote
{
    /// <summary>页面脚本传来的一个参数</summary>
    public class CfrV8Value
    {
        private readonly object _value;

        public CfrV8Value(object value)
        {
            _value = value;
        }

        public string StringValue => _value as string ?? Convert.ToString(_value);

        public bool BoolValue => _value is bool b ? b : Convert.ToBoolean(_value);
    }
}

namespace Chromium.Remote.Event
{
    using Chromium.Remote;

    public delegate void CfrV8HandlerExecuteEventHandler(object sender, CfrV8HandlerExecuteEventArgs e);

    public class CfrV8HandlerExecuteEventArgs : EventArgs
    {
        internal CfrV8HandlerExecuteEventArgs(string name, CfrV8Value[] arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; }

        public CfrV8Value[] Arguments { get; }

        public string ReturnValue { get; private set; }

        public void SetReturnValue(string value)
        {
            ReturnValue = value;
        }
    }
}
