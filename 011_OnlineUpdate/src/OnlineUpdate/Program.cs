/*
 * Runs a single-instance background updater. It quits early if another copy is running or the
 * network check fails. Otherwise it reads an UpdateUrl override from ExWinner.dll.config and hands
 * the check to the SimpleUpdater singleton, using ExWinner.dll's product version as the current
 * version. Updater events either end the process or set _startedUpdate, which the main loop polls
 * so that an update that never starts is dropped after three minutes. IsConnected pings only when
 * GetIEProxy finds no enabled proxy.
 */
using FSLib.App.SimpleUpdater;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Xml;

namespace Updater
{
    static class Program
    {
        private static string _updateUrl = @"http://updates.example/EXCEL/update2/net40/update.xml";
        /// <summary>
        /// Set by the download and external-update handlers; once it is true, the three-minute
        /// timeout in Main no longer applies.
        /// </summary>
        private static bool _startedUpdate = false;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                //判断是否打开过，如果多次打开则直接退出
                Process[] processes = System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                // GetProcessesByName includes the current process, so a count above one means
                // another copy is already running.
                if (processes.Length > 1 || !IsConnected())
                    return;
                //ExWinner.dll.config
                string configFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExWinner.dll.config");
                if (File.Exists(configFile))
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(configFile);
                    // "//add" matches add elements at any depth; the first one whose key is
                    // UpdateUrl and whose value is not blank replaces the default URL.
                    var configs = xmlDocument.SelectNodes("//add");
                    foreach (XmlNode node in configs)
                    {
                        if (node.SelectSingleNode("@key") != null
                            && node.SelectSingleNode("@key").Value == "UpdateUrl"
                            && !string.IsNullOrWhiteSpace(node.SelectSingleNode("@value").Value))
                        {
                            _updateUrl = node.SelectSingleNode("@value").Value;
                            break;
                        }
                    }
                }
                //设置超时时间
                var startTime = DateTime.Now;

                FSLib.App.SimpleUpdater.Updater updater = FSLib.App.SimpleUpdater.Updater.Instance;
                // Each error, no-update or cancel outcome ends the process at once, so the wait
                // loop below only keeps running while a check or an update is pending.
                updater.Error += (s, e) => { Environment.Exit(0); };
                updater.NoUpdatesFound += (s, e) => { Environment.Exit(0); };
                updater.UpdateCancelled += (s, e) => { Environment.Exit(0); };
                updater.PackageDownloadFailed += (s, e) => { Environment.Exit(0); };
                updater.PackageDownload += (s, e) => { _startedUpdate = true; };
                updater.DownloadProgressChanged += (s, e) => { _startedUpdate = true; };
                updater.ExternalUpdateStarted += (s, e) => { _startedUpdate = true; };
                // Processes named excel are killed just before the external update starts, so the
                // files being replaced are not held open.
                updater.ExternalUpdateStart += (s, e) => { _startedUpdate = true; KillExcelProcess(); };
                updater.Context.AutoKillProcesses = true;

                FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExWinner.dll"));
                // ProductVersion must parse as a Version; if it does not, the constructor throws
                // and the catch and finally below end the process.
                updater.Context.CurrentVersion = new Version(verInfo.ProductVersion);
                FSLib.App.SimpleUpdater.Updater.CheckUpdateSimple(_updateUrl);

                //必须设置结束时间，否则可能会被excel挂起，无法结束
                while (true)
                {
                    Thread.Sleep(1000);
                    if (!_startedUpdate)
                    {
                        // For example, a check begun at time T that never starts a download exits
                        // at the first one-second tick after T plus three minutes. Once an update
                        // has started, this loop has no exit of its own and relies on the
                        // updater's handlers.
                        if (startTime.AddMinutes(3) < DateTime.Now)
                            Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                // Runs after the catch as well, so an exception is written to the console and the
                // process still exits with code 0.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// 杀掉excel进程 如果更新中excel还在运行则无法更新
        /// </summary>
        private static void KillExcelProcess()
        {
            try
            {
                var processList = Process.GetProcesses();
                foreach (var process in processList)
                {
                    // Names are lower-cased, so the match ignores case. A failure to kill one
                    // process is swallowed, and the loop moves on to the rest.
                    if (process.ProcessName.ToLower() == "excel")
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// 获取IE代理
        /// </summary>
        /// <returns></returns>
        public static string GetIEProxy()
        {
            string proxyStr = "";
            try
            {
                RegistryKey registry = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
                // Any ProxyEnable value other than "0" counts as enabled, and ProxyServer is
                // returned as stored. A missing key or value throws and leaves the result empty.
                if (registry.GetValue("ProxyEnable").ToString() != "0")
                {
                    proxyStr = registry.GetValue("ProxyServer").ToString();
                }
                registry.Close();
            }
            catch { }
            return proxyStr;
        }

        /// <summary>
        /// 判断网络连接是否正好
        /// </summary>
        /// <returns></returns>
        public static bool IsConnected()
        {
            try
            {
                // A ping is sent only when no proxy is configured; with a proxy, the connection is
                // assumed to be up.
                if (string.IsNullOrEmpty(GetIEProxy()))
                {
                    using (System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping())
                    {
                        // Any status other than Success, or an exception from Send, is reported as
                        // no connection.
                        PingReply reply = pingSender.Send("114.114.114.114");
                        if (reply.Status != IPStatus.Success)
                        {
                            return false;
                        }
                        return true;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
