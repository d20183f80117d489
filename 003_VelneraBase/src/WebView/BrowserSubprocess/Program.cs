/*
 * Starts the browser subprocess. It looks up a CEF runtime for a fixed version and the current
 * architecture in the registry, or falls back to a cef folder beside the executable. It then
 * points NanUI's Bootstrap at that folder and loads the runtime with Chinese-locale settings and a
 * proxy switch taken from the user's Internet settings. The main form runs only if Bootstrap.Load
 * returns true.
 */
using NetDimension.NanUI;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Velnera.Base.WebView;

namespace BrowserSubprocess {
    internal static class Program {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);


            string version = "3.3239.1723.0";
            // The architecture is already written as x86 or x64, so GetCefPath uses it without
            // mapping.
            string bit = Chromium.CfxRuntime.PlatformArch == Chromium.CfxPlatformArch.X86 ? "x86" : "x64";
            string libCefDir = OtherUtils.GetCefPath(version, bit);
            // This fallback applies when no registered install with libcef.dll exists.
            if (string.IsNullOrEmpty(libCefDir) || !Directory.Exists(libCefDir)) libCefDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cef");

            Bootstrap.LibCefDir = libCefDir;
            // Locales and resources are expected under the chosen CEF folder.
            Bootstrap.LocalesDir = Path.GetFullPath(Path.Combine(libCefDir, "Resources/locales"));
            Bootstrap.ResourcesDir = Path.GetFullPath(Path.Combine(libCefDir, @"Resources"));


            if (Bootstrap.Load(settings =>
            {
                settings.LogSeverity = Chromium.CfxLogSeverity.Disable;
                settings.LogFile = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs/CefGlue.log"));
                settings.Locale = "zh-CN";
                settings.CachePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Cache\"));

                settings.AcceptLanguageList = "zh-CN; en-US";
            },
                commandline =>
                {
                    string proxy = OtherUtils.GetIEProxy();
                    if (string.IsNullOrEmpty(proxy))
                    {
                        // A null or empty proxy turns proxying off; any other value is passed to
                        // proxy-server in quotes.
                        commandline.AppendSwitch("no-proxy-server");
                    }
                    else
                    {
                        commandline.AppendSwitch("proxy-server=\"" + proxy + "\"");
                    }
                }))
            {
                Application.Run(new Form1());
            }
        }
    }
}
