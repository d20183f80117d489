// 替身（stand-in）：NetDimension.NanUI 的 Bootstrap（见 Chromium.cs 顶部的说明）。
using System;
using Chromium;

namespace NetDimension.NanUI
{
    /// <summary>启动 CEF 运行时</summary>
    public static class Bootstrap
    {
        public static string LibCefDir { get; set; }
        public static string LocalesDir { get; set; }
        public static string ResourcesDir { get; set; }

        /// <summary>程序设置过的 CEF 设置</summary>
        public static CfxSettings Settings { get; private set; }

        /// <summary>程序设置过的命令行</summary>
        public static CfxCommandLine CommandLine { get; private set; }

        /// <summary>把设置与命令行交给程序的回调，记下结果；替身渲染器总能加载</summary>
        public static bool Load(Action<CfxSettings> settings = null, Action<CfxCommandLine> commandLine = null)
        {
            Settings = new CfxSettings();
            CommandLine = new CfxCommandLine();
            settings?.Invoke(Settings);
            commandLine?.Invoke(CommandLine);
            // NanUI returns false when the CEF files are missing from these folders; this stub
            // never reads them.
            return true;
        }
    }
}
