/*
 * Static helpers that read Windows settings from the registry: the current user's proxy, install
 * paths recorded under the machine's Software key, and the default browser command. GetCefPath
 * builds on GetInstallPath to find a CEF runtime folder. OpenWebSite opens a URL with
 * GetIEFilePath and falls back to GetDefaultWebBrowserFilePath. Each registry key opened here is
 * closed before a normal return.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Velnera.Base.WebView
{
    /// <summary>
    /// 其它工具类
    /// </summary>
    internal static class OtherUtils
    {
        /// <summary>
        /// 获取IE代理
        /// </summary>
        /// <returns></returns>
        public static string GetIEProxy()
        {
            // The method returns whatever value parsing has reached. It can be null when
            // ProxyEnable is 1 but ProxyServer is absent, so callers should test it with
            // IsNullOrEmpty.
            string proxy = string.Empty;
            try
            {
                RegistryKey settingKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                if (settingKey != null)
                {
                    if (settingKey.GetValue("ProxyEnable")?.ToString() == "1")
                    {
                        proxy = settingKey.GetValue("ProxyServer")?.ToString();
                        // Only values containing "http" are trimmed. Anything else, such as a bare
                        // host:port, is returned as it was read.
                        if (!string.IsNullOrEmpty(proxy) && proxy.Contains("http"))
                        {
                            if (proxy.Contains(";"))
                            {
                                // A per-protocol list such as "http=h:80;https=h:443" becomes
                                // "h:80;https=h:443" after the first '=', then "h:80" before the
                                // first ';'. Whatever its protocol, the first entry is the one
                                // kept.
                                proxy = proxy.Substring(proxy.IndexOf('=') + 1);
                                proxy = proxy.Substring(0, proxy.IndexOf(';'));
                            }
                            else
                            {
                                // A single entry "http=h:80" becomes "h:80". With no '=', IndexOf
                                // gives -1, so the start index is 0 and the whole string is kept.
                                proxy = proxy.Substring(proxy.IndexOf('=') + 1);
                            }
                        }
                    }
                    settingKey.Close();
                    // Loopback proxies are discarded unless they contain the one allowed
                    // host:port. Because of the null-conditional form, a null proxy skips this
                    // test.
                    if (proxy?.IndexOf("127.0.0.1") > -1 && proxy?.IndexOf("127.0.0.1:8888") < 0)
                    {
                        proxy = string.Empty;
                    }
                }
            }
            catch
            {
                // ignored
            }
            return proxy;
        }
        /// <summary>
        /// 获取Cef路径
        /// </summary>
        /// <param name="version"></param>
        /// <param name="bit">64或32位</param>
        /// <returns></returns>
        public static string GetCefPath(string version, string bit)
        {
            // "32" and "64" become folder names, while "x86" and "x64" pass through unchanged. The
            // key searched is then, for example, VelneRa\Cef\<version>\x64.
            if (bit == "32") bit = "x86"; else if (bit == "64") bit = "x64";
            var installPath = GetInstallPath(@"VelneRa\Cef\" + version + @"\" + bit);
            // A registered path counts only if libcef.dll exists there. Otherwise the method
            // returns an empty string, not null.
            if (!string.IsNullOrEmpty(installPath) && File.Exists(Path.Combine(installPath, "libcef.dll")))
            {
                return installPath;
            }
            return "";
        }
        /// <summary>
        /// 获取零售版安装目录
        /// </summary>
        /// <param name="strRegLocation">相对于Software项的路径</param>
        /// <returns></returns>
        public static string GetInstallPath(string strRegLocation)
        {
            string strInstallLocation = null;
            string strRegLocationKey = "Software\\" + strRegLocation;
            // The 32-bit registry view is searched first, and the 64-bit view only on a 64-bit OS.
            // A missing or blank INSTALLPATH yields null; otherwise the trimmed value is returned.
            var localKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
            var regKey = localKey.OpenSubKey(strRegLocationKey);
            if (regKey == null || regKey.GetValue("INSTALLPATH") == null || regKey.GetValue("INSTALLPATH").ToString().Trim() == "")
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    // The 32-bit handles are closed before the variables are reused for the 64-bit
                    // view.
                    regKey?.Close();
                    localKey.Close();
                    localKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
                    regKey = localKey.OpenSubKey(strRegLocationKey);
                    if ((regKey != null) && (regKey.GetValue("INSTALLPATH") != null) && (regKey.GetValue("INSTALLPATH").ToString().Trim() != ""))
                        strInstallLocation = regKey.GetValue("INSTALLPATH").ToString().Trim();
                }
            }
            else
            {
                strInstallLocation = regKey.GetValue("INSTALLPATH").ToString().Trim();
            }
            regKey?.Close();
            localKey.Close();
            return strInstallLocation;
        }
        /// <summary>
        /// 打开IE浏览器窗口
        /// </summary>
        /// <param name="url"></param>
        public static void OpenWebSite(string url)
        {
            try
            {
                // If Internet Explorer fails to start for any reason, the default browser is tried
                // instead. A failure there propagates to the caller.
                Process.Start(GetIEFilePath(), url);
            }
            catch (Exception)
            {
                Process.Start(GetDefaultWebBrowserFilePath(), url);
            }
        }
        /// <summary>
        /// 获得IE浏览器文件位置
        /// </summary>
        /// <returns></returns>
        public static string GetIEFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Internet Explorer\iexplore.exe");
        }

        /// <summary>
        /// 获取默认浏览器路径
        /// </summary>
        public static string GetDefaultWebBrowserFilePath()
        {

            // Only the executable is kept from the default value of the http open command:
            // "\"X:\b\browser.exe\" \"%1\"" becomes X:\b\browser.exe. An unquoted command is
            // returned whole, arguments included.
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command", false);
            string result = key.GetValue("").ToString();
            if (result.Contains("\""))
            {
                result = result.TrimStart('\"');
                result = result.Substring(0, result.IndexOf('\"'));
            }
            key.Close();
            return result;

        }
    }
}
