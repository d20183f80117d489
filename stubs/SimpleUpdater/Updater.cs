// 替身（stand-in）：FSLib.App.SimpleUpdater（不在可用的包源中），只有 011 OnlineUpdate 调用的成员。
// 它做真实的工作：下载更新描述（自己的小 XML：<UpdateInfo><AppVersion>新版本</AppVersion><Package>包文件</Package></UpdateInfo>，
// 包文件相对于描述的网址），与当前版本比较，带进度下载 zip 包，引发 ExternalUpdateStart，
// 把包解压覆盖到程序目录，引发 ExternalUpdateStarted，然后像交给外部更新步骤的更新程序那样结束进程。
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Xml;

namespace FSLib.App.SimpleUpdater
{
    /// <summary>
    /// 更新的上下文
    /// </summary>
    public class UpdateContext
    {
        /// <summary>更新前结束从程序目录启动的其它进程</summary>
        public bool AutoKillProcesses { get; set; }

        /// <summary>当前版本</summary>
        public Version CurrentVersion { get; set; }
    }

    /// <summary>
    /// 更新程序
    /// </summary>
    public class Updater
    {
        public static Updater Instance { get; } = new Updater();

        public UpdateContext Context { get; } = new UpdateContext();

        public event EventHandler Error;
        public event EventHandler NoUpdatesFound;
        /// <summary>用户取消更新（替身没有界面，不会取消）</summary>
#pragma warning disable 67
        public event EventHandler UpdateCancelled;
#pragma warning restore 67
        public event EventHandler PackageDownloadFailed;
        public event EventHandler PackageDownload;
        public event EventHandler DownloadProgressChanged;
        public event EventHandler ExternalUpdateStart;
        public event EventHandler ExternalUpdateStarted;

        /// <summary>在后台检查 url 处的更新描述，有新版本时下载并应用</summary>
        public static void CheckUpdateSimple(string url)
        {
            new Thread(() => Instance.Update(new Uri(url))) { IsBackground = true }.Start();
        }

        private void Raise(EventHandler handler, EventArgs e = null)
        {
            handler?.Invoke(this, e ?? EventArgs.Empty);
        }

        private void Update(Uri url)
        {
            Version version;
            Uri package;
            try
            {
                var description = new XmlDocument();
                using (var client = new WebClient())
                {
                    description.LoadXml(client.DownloadString(url));
                }
                version = new Version(description.SelectSingleNode("/UpdateInfo/AppVersion").InnerText.Trim());
                package = new Uri(url, description.SelectSingleNode("/UpdateInfo/Package").InnerText.Trim());
            }
            catch (Exception ex)
            {
                Raise(Error, new ErrorEventArgs(ex));
                return;
            }
            if (Context.CurrentVersion != null && version <= Context.CurrentVersion)
            {
                Raise(NoUpdatesFound);
                return;
            }

            var zip = Path.Combine(Path.GetTempPath(), "SimpleUpdater-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                Raise(PackageDownload);
                Download(package, zip);
            }
            catch (Exception ex)
            {
                Raise(PackageDownloadFailed, new ErrorEventArgs(ex));
                return;
            }

            try
            {
                Raise(ExternalUpdateStart);
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                if (Context.AutoKillProcesses)
                {
                    KillProcessesIn(folder);
                }
                Unpack(zip, folder);
                File.Delete(zip);
                Raise(ExternalUpdateStarted);
            }
            catch (Exception ex)
            {
                Raise(Error, new ErrorEventArgs(ex));
                return;
            }
            Environment.Exit(0);
        }

        private void Download(Uri package, string file)
        {
            var request = WebRequest.Create(package);
            using (var response = request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(file))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    Raise(DownloadProgressChanged);
                }
            }
        }

        private static void KillProcessesIn(string folder)
        {
            var self = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id != self && process.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                    }
                }
                catch (Exception)
                {
                    // 无权访问的进程
                }
            }
        }

        /// <summary>把包里的文件解压覆盖到程序目录（不允许写到目录之外）</summary>
        private static void Unpack(string zip, string folder)
        {
            var root = Path.GetFullPath(folder);
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.Ordinal))
                    {
                        throw new IOException("包中的文件在程序目录之外：" + entry.FullName);
                    }
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
