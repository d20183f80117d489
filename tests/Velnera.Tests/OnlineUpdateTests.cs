/*
 * Runs OnlineUpdate.exe as a child process against an update description served over HTTP on the
 * loopback address. App prepares the sandbox: the build output, a built library copied as
 * ExWinner.dll with a config whose UpdateUrl points at the server, a data.txt reading old, and IE
 * proxy settings in the registry. Serve publishes update.xml and update.zip and returns the server
 * process. The tests then read data.txt and added.txt to see whether the package was unpacked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 011 OnlineUpdate：作为子进程运行；IE 代理已设（不去 ping），更新描述与包由本机的 python3 -m http.server 提供
    /// </summary>
    public class OnlineUpdateTests
    {
        private static Sandbox App(string updateUrl)
        {
            var box = new Sandbox().CopyOutput("011_OnlineUpdate");
            // The config beside this dll supplies the UpdateUrl the updater fetches.
            File.Copy(Path.Combine(Sandbox.Output("stubs/SuperWinner"), "SuperWinner.dll"), Path.Combine(box.App, "ExWinner.dll"));
            File.WriteAllText(Path.Combine(box.App, "ExWinner.dll.config"),
                "<configuration><appSettings><add key=\"UpdateUrl\" value=\"" + updateUrl + "\" /></appSettings></configuration>");
            File.WriteAllText(Path.Combine(box.App, "data.txt"), "old");
            const string key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            // The proxy is already enabled in the registry, so the updater does not go looking for
            // one.
            box.SetValue(key, "ProxyEnable", 1).SetValue(key, "ProxyServer", "127.0.0.1:3128");
            return box;
        }

        /// <summary>发布一个版本：描述 update.xml 与包 update.zip（data.txt 改为 new，新增 added.txt）</summary>
        private static Process Serve(Sandbox box, string version, out string url)
        {
            var site = Path.Combine(box.Root, "site");
            var package = Path.Combine(box.Root, "package");
            Directory.CreateDirectory(site);
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "data.txt"), "new");
            File.WriteAllText(Path.Combine(package, "added.txt"), "added");
            // The zip holds the two files at its root, so unpacking it over the app folder
            // replaces data.txt and adds added.txt.
            ZipFile.CreateFromDirectory(package, Path.Combine(site, "update.zip"));
            File.WriteAllText(Path.Combine(site, "update.xml"), "<UpdateInfo><AppVersion>" + version + "</AppVersion><Package>update.zip</Package></UpdateInfo>");
            var server = Sandbox.StartPython($"-u -m http.server 0 --bind 127.0.0.1 --directory \"{site}\"", out var line);
            url = "http://127.0.0.1:" + line.Split(' ')[5] + "/update.xml";
            return server;
        }

        private static int RunUpdater(Sandbox box)
        {
            using (var p = box.Start(Path.Combine(box.App, "OnlineUpdate.exe")))
            {
                // Waits up to 30 seconds for the updater and returns its exit code.
                Assert.True(p.WaitForExit(30000));
                return p.ExitCode;
            }
        }

        private static string Data(Sandbox box) => File.ReadAllText(Path.Combine(box.App, "data.txt"));

        [Fact]
        public void NewerVersionIsUnpackedOverTheFolderExcelIsEndedAndTheProgramEnds()
        {
            using (var box = new Sandbox())
            {
                using (var server = Serve(box, "3.3.0.0", out var url))
                using (var app = App(url))
                using (var excel = app.StartNamed("EXCEL", "/bin/sleep", "60"))
                {
                    Assert.Equal(0, RunUpdater(app));

                    Assert.Equal("new", Data(app));
                    Assert.Equal("added", File.ReadAllText(Path.Combine(app.App, "added.txt")));
                    Assert.True(excel.WaitForExit(5000));
                    server.Kill();
                }
            }
        }

        [Fact]
        public void SameVersionEndsWithNothingChanged()
        {
            using (var box = new Sandbox())
            using (var server = Serve(box, "3.2.1.0", out var url))
            using (var app = App(url))
            {
                Assert.Equal(0, RunUpdater(app));

                Assert.Equal("old", Data(app));
                Assert.False(File.Exists(Path.Combine(app.App, "added.txt")));
                server.Kill();
            }
        }

        [Fact]
        public void UnreachableUpdateUrlEndsIt()
        {
            // Taking a free port and stopping at once leaves an address where nothing listens.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            using (var app = App("http://127.0.0.1:" + port + "/update.xml"))
            {
                Assert.Equal(0, RunUpdater(app));
                Assert.Equal("old", Data(app));
            }
        }

        [Fact]
        public void SecondCopyEndsAtOnce()
        {
            // 第一份在检查更新时停住：服务接受连接但不应答
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var connections = 0;
            // This background thread accepts connections and counts them but never answers, so the
            // first copy stalls while checking for updates.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        silent.AcceptTcpClient();
                        Interlocked.Increment(ref connections);
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
            using (var app = App("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/update.xml"))
            {
                // Mono 只按可执行文件名认出别的进程：第一份由名为 OnlineUpdate 的 mono 运行
                using (var first = app.StartNamed("OnlineUpdate", "/usr/bin/mono-sgen", Path.Combine(app.App, "OnlineUpdate.exe")))
                {
                    // Waits until the first copy has connected, so it is running before the second
                    // copy starts.
                    for (var i = 0; i < 100 && connections == 0; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal(1, connections);

                    // The second copy exits with 0 without opening a connection, while the first
                    // copy is still running.
                    Assert.Equal(0, RunUpdater(app));

                    Assert.Equal(1, connections);
                    Assert.False(first.HasExited);
                    first.Kill();
                }
            }
            // Stopping the listener makes AcceptTcpClient throw SocketException, which ends the
            // background thread.
            silent.Stop();
        }
    }
}
