/*
 * Tests for the 005 ValneRio collect library and the 006 helper exe, with the collect-service stub
 * receiving what they post. CollectExampleRun is an xUnit class fixture. It runs
 * CollectExample.exe once in a proxied sandbox and scans /proc every 100 ms while that process
 * lives, recording command lines of the 006 helper. CollectExampleTests only check that one run's
 * posted records, output and recorded command lines. CollectRuleTests call 005 code directly,
 * reaching EncryptHelper.GetMD5FromFile and Collect.DoException by reflection. LdDumpCollectTests
 * run the 006 exe itself with JSON and file arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValneRio;
using ValneRio.Model;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 运行一次 005 的示例程序（引用 005 与 006），同时记下 006 子进程的命令行
    /// </summary>
    public sealed class CollectExampleRun : IDisposable
    {
        public readonly CollectService Service = new CollectService();
        public readonly Sandbox Box = new Sandbox();
        public readonly string Output;
        public readonly int Pid;
        /// <summary>
        /// The same child is seen on many scans; the set keeps each distinct command line once.
        /// </summary>
        public readonly HashSet<string> MonitorCommandLines = new HashSet<string>();
        public string DumpFolder => Path.Combine(Box.Root, "dumps");
        public string Log => Path.Combine(Box.Root, "app.log");

        public CollectExampleRun()
        {
            // The output is copied first; Use then needs the box's Home for the certificate
            // import.
            Box.CopyOutput("examples/CollectExample");
            Service.Use(Box);
            // Temporary files the example creates land inside the sandbox root, which Dispose
            // removes.
            Box.Env["TMPDIR"] = Box.Root;
            Directory.CreateDirectory(DumpFolder);
            File.WriteAllLines(Log, new[] { "line0", "line1", "line2" });
            // The dump folder and the log path are the example's two arguments, in that order.
            using (var p = Box.Start(Path.Combine(Box.App, "CollectExample.exe"), DumpFolder, Log))
            {
                Pid = p.Id;
                // Both streams are read asynchronously so the example cannot block on a full pipe
                // while the loop polls.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                while (!p.WaitForExit(100))
                {
                    // Every /proc entry is read, including ones that are not processes; those give
                    // "" from ReadCmdline. NUL separators between arguments become spaces.
                    foreach (var cmdline in Directory.GetDirectories("/proc").Select(d => ReadCmdline(Path.Combine(d, "cmdline"))))
                    {
                        if (cmdline.Contains("zalbevio_windows_anycpu.exe"))
                        {
                            MonitorCommandLines.Add(cmdline);
                        }
                    }
                }
                // stdout followed by stderr; the tests search this text for unhandled exception
                // traces.
                Output = output.Result + error.Result;
            }
        }

        /// <summary>
        /// A process can end between listing and reading, and some entries have no cmdline. Any
        /// read error gives "".
        /// </summary>
        private static string ReadCmdline(string file)
        {
            try
            {
                return File.ReadAllText(file).Replace('\0', ' ');
            }
            catch (Exception)
            {
                return "";
            }
        }

        public void Dispose()
        {
            Service.Dispose();
            Box.Dispose();
        }
    }

    /// <summary>
    /// 005 ValneRio 通过示例程序：记录到达采集服务；dump 与进程监视器启动 006
    /// </summary>
    public class CollectExampleTests : IClassFixture<CollectExampleRun>
    {
        private readonly CollectExampleRun _run;

        public CollectExampleTests(CollectExampleRun run)
        {
            _run = run;
        }

        /// <summary>
        /// The operator_info.type of a record, such as "Click" or "Dump".
        /// </summary>
        private static string Type(JObject record) => (string)record["operator_info"]["type"];

        [Fact]
        public void RecordsReachTheServiceInBatchesWithUserAndSoftInfo()
        {
            var batches = _run.Service.Batches();
            // Every batch the example sends arrives over plain http.
            Assert.All(batches, b => Assert.Equal("http", b.Item1));
            var records = batches.SelectMany(b => b.Item2).ToList();
            Assert.All(records, r => Assert.Equal("CollectExample", (string)r["soft_info"]["soft_name"]));
            // Each record's pid is the example's own process id, as a string.
            Assert.All(records, r => Assert.Equal(_run.Pid.ToString(), (string)r["pid"]));

            // Exactly one batch starts with a Login record, and that batch holds only that record.
            var login = Assert.Single(batches, b => Type(b.Item2[0]) == "Login").Item2.Single();
            Assert.Equal("张三", (string)login["user_info"]["user_name"]);
            Assert.Equal("login", (string)login["operator_info"]["comment"]);

            // SetBucket(3)：两次点击与一次停留凑满一批
            var filled = Assert.Single(batches, b => b.Item2.Count == 3).Item2;
            Assert.Equal(new[] { "Click", "Stay", "Click" }, filled.Select(Type));
            Assert.Equal("报价/新建", (string)filled[0]["operator_info"]["modules"]);
            // The Stay record's data is parsed invariantly and must be at least 1.0.
            Assert.True(double.Parse((string)filled[1]["operator_info"]["data"], System.Globalization.CultureInfo.InvariantCulture) >= 1.0);
            Assert.Equal("张三", (string)filled[1]["user_info"]["user_name"]);

            // DumpBucket 立即发出自定义记录
            var custom = Assert.Single(records, r => Type(r) == "Open");
            Assert.Equal("data", (string)custom["operator_info"]["data"]);
            Assert.Equal("e3", (string)custom["operator_info"]["ext3"]);

            // The dump record's ext1 is "txt", the kind of file the example drops into the dump
            // folder.
            var dump = Assert.Single(records, r => Type(r) == "Dump");
            Assert.Equal("txt", (string)dump["operator_info"]["ext1"]);
            Assert.Equal("bye", (string)Assert.Single(records, r => Type(r) == "Exit")["operator_info"]["comment"]);
        }

        [Fact]
        public void NewDumpFileAndProcessMonitorStartTheCollectHelper()
        {
            // 新 dump 文件（自定义目录，及 HC 类型的临时目录）：先发出已收集的点击，再启动 006 CollectDump
            Assert.Contains(_run.Service.Records(), r => (string)r["operator_info"]["modules"] == "dump之前");
            Assert.Contains(_run.Service.Records(), r => (string)r["operator_info"]["modules"] == "HC dump之前");
            Assert.Contains("at LdDumpCollect.Program.CollectDump", _run.Output);
            // 一个 dump 文件（新建后又多次修改）只启动一次 CollectDump：两个文件，两次（这里各以 JsonReaderException 结束）
            Assert.Equal(2, Regex.Matches(_run.Output, "Unhandled Exception:").Count);
            // 进程监视：006 ProcessMonitor 带着本进程号、日志路径与起始行运行
            var monitor = Assert.Single(_run.MonitorCommandLines, c => c.Contains(" ProcessMonitor "));
            Assert.Contains(" " + _run.Pid + " " + _run.Log + " 1", monitor);
            // Mono 按 shell 规则拆分参数，Collect.cs 为 Windows 写的 """ 引号在这里丢失了 JSON 的引号
            Assert.Contains("{pid:" + _run.Pid + ",", monitor);
        }
    }

    /// <summary>
    /// 005 的规则：批次装满、同一异常只报一次、文件的 MD5
    /// </summary>
    public class CollectRuleTests
    {
        /// <summary>
        /// Bucket 2: one record is not full and two are. The clone still holds 2 after the original
        /// list is cleared, so Clone copies the list rather than sharing it.
        /// </summary>
        [Fact]
        public void BatchIsFullAtItsBucketAndCloneKeepsIt()
        {
            var batch = new CollectBatchInfo();
            batch.SetBucket(2);
            batch.collect_infos.Add(new CollectInfo());
            Assert.False(batch.IsFill());
            batch.collect_infos.Add(new CollectInfo());
            var clone = batch.Clone();
            batch.collect_infos.Clear();
            Assert.True(clone.IsFill());
            Assert.Equal(2, clone.collect_infos.Count);
        }

        /// <summary>在 depth 层调用之下抛出，不同的 depth 给出不同的堆栈</summary>
        private static Exception Thrown(string message, int depth = 0)
        {
            try
            {
                Throw(message, depth);
            }
            catch (InvalidOperationException e)
            {
                return e;
            }
            return null;
        }

        /// <summary>
        /// Recurses depth times before throwing, so depth 3 leaves four Throw frames on the stack.
        /// Each depth gives a different stack trace.
        /// </summary>
        private static void Throw(string message, int depth)
        {
            if (depth > 0)
            {
                Throw(message, depth - 1);
            }
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// "abc" is written as three bytes, since WriteAllText uses UTF-8 without a BOM, and its
        /// MD5 is the expected hex string.
        /// </summary>
        [Fact]
        public void Md5OfAFileLeavesTheFileFree()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            // The type is looked up by name in the ValneRio assembly, and the method is called
            // statically with the file path.
            var md5 = typeof(Collect).Assembly.GetType("ValneRio.Utils.EncryptHelper").GetMethod("GetMD5FromFile");

            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5.Invoke(null, new object[] { file }));
            // 算完即关闭文件：可以独占打开
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
            File.Delete(file);
        }

        /// <summary>
        /// Mono 从不引发 FirstChanceException，异常监控在这里收不到异常；
        /// 它交给的 DoException 的规则直接调用：同一堆栈只上报一次，并附带起始行之后的日志
        /// </summary>
        [Fact]
        public void SameStackTraceIsReportedOnceWithTheLogFromItsStartLine()
        {
            // Mono 的同步 HttpWebRequest 要等线程池，线程池按 CPU 数起步、增长缓慢：整套测试并行时，同时发出的 22 次上报会超过 10 秒超时。
            // Mono 的线程池要在任务完成时才用上新的下限，所以先让它完成一阵小任务
            ThreadPool.SetMinThreads(64, 64);
            // Short tasks for 500 ms, so the raised minimum takes effect before the reports start.
            for (var warm = Stopwatch.StartNew(); warm.ElapsedMilliseconds < 500;)
            {
                Task.Run(() => Thread.Sleep(1)).Wait();
            }
            using (var service = new CollectService())
            using (var box = new Sandbox())
            {
                var log = Path.Combine(box.Root, "app.log");
                File.WriteAllLines(log, new[] { "line0", "line1" });
                // DoException is private static, so it is reached by reflection.
                var doException = typeof(Collect).GetMethod("DoException", BindingFlags.NonPublic | BindingFlags.Static);
                // http_proxy is set for the test process so Collect's reports go to the stub. The
                // finally below clears it.
                Environment.SetEnvironmentVariable("http_proxy", service.Proxy);
                try
                {
                    Collect.Init("RuleTest", "1.0");
                    Collect.SetLogPath(log, 1);
                    var first = Thrown("one");
                    // The same exception twice is the same stack, so only one "one" record is
                    // expected.
                    doException.Invoke(null, new object[] { first });
                    doException.Invoke(null, new object[] { first });
                    try
                    {
                        // Thrown in this method, so its stack differs from "one" even apart from
                        // the message.
                        throw new InvalidOperationException("two");
                    }
                    catch (InvalidOperationException other)
                    {
                        doException.Invoke(null, new object[] { other });
                    }
                    // 异常监控为每个异常起一个任务：同时到达的异常各报一次，一条不丢
                    var together = Enumerable.Range(1, 20).Select(i => Thrown("n" + i, i)).ToList();
                    var gate = new ManualResetEventSlim();
                    var threads = together.Concat(together).Select(e => new Thread(() => { gate.Wait(); doException.Invoke(null, new object[] { e }); })).ToList();
                    threads.ForEach(t => t.Start());
                    gate.Set();
                    threads.ForEach(t => t.Join());
                    // Waits up to 600 × 100 ms = 60 s for the 22 expected records (one, two and n1
                    // to n20). It then waits 500 ms more so a late duplicate would still be
                    // counted.
                    for (var i = 0; i < 600 && service.Records().Count < 22; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Thread.Sleep(500);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("http_proxy", null);
                }

                var records = service.Records();
                var expected = new[] { "one", "two" }.Concat(Enumerable.Range(1, 20).Select(i => "n" + i));
                // Both lists are sorted and compared whole, so a missing report or a duplicate
                // fails alike.
                Assert.Equal(expected.OrderBy(c => c), records.Select(r => (string)r["operator_info"]["comment"]).OrderBy(c => c));
                Assert.All(records, r => Assert.Equal("Exception", (string)r["operator_info"]["type"]));
                Assert.All(records, r => Assert.EndsWith("Log:\n\nline1\n", (string)r["operator_info"]["data"]));
                Assert.All(records, r => Assert.DoesNotContain("line0", (string)r["operator_info"]["data"]));
            }
        }
    }

    /// <summary>
    /// 006 zalbevio_windows_anycpu，命令行运行（JSON 用 shell 规则加引号）
    /// </summary>
    public class LdDumpCollectTests
    {
        /// <summary>
        /// Path of the 006 exe in the sandbox's copied output.
        /// </summary>
        private static string Exe(Sandbox box) => Path.Combine(box.App, "zalbevio_windows_anycpu.exe");

        /// <summary>一个只含 MiscInfoStream（15）的 minidump</summary>
        private static byte[] MiniDump(uint pid)
        {
            // Writes the listed values in order as 32-bit little-endian words, 68 bytes in all,
            // with pid as one of them.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var field in new uint[] { 0x504d444d, 0xa793, 1, 32, 0, 0, 0, 0, 15, 24, 44, 24, 1, pid, 0, 0, 0 })
            {
                writer.Write(field);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// With the dump written for process 4242, a JSON pid of "4242" or "" is posted and "1" is
        /// not.
        /// </summary>
        [Theory]
        [InlineData("4242", true)]
        [InlineData("", true)]
        [InlineData("1", false)]
        public void CollectDumpPostsOnlyTheDumpOfTheSameProcess(string pid, bool posted)
        {
            using (var service = new CollectService())
            using (var box = service.Use(new Sandbox().CopyOutput("006_LdDumpCollect")))
            {
                var dump = Path.Combine(box.Root, "a.dmp");
                // The same bytes are rebuilt below to check the posted data.
                File.WriteAllBytes(dump, MiniDump(4242));

                // Arguments are the command name, the JSON context and the dump path.
                var run = box.Run(Exe(box), "CollectDump", "{\"pid\":\"" + pid + "\",\"guid\":\"g\",\"soft_info\":{\"soft_name\":\"ExWinner\",\"soft_version\":\"1.0\"}}", dump);

                // The first item of the run result is 0 in every case, including when nothing is
                // posted.
                Assert.Equal(0, run.Item1);
                var batches = service.Batches();
                Assert.Equal(posted ? 1 : 0, batches.Count);
                if (posted)
                {
                    // The helper posts over https, so the sandbox must trust the stub's CA, which
                    // Use set up.
                    Assert.Equal("https", batches[0].Item1);
                    var record = Assert.Single(batches[0].Item2);
                    Assert.Equal("Dump", (string)record["operator_info"]["type"]);
                    Assert.Equal("dmp", (string)record["operator_info"]["ext1"]);
                    // The whole dump file is sent as Base64 in data, with ext1 "dmp".
                    Assert.Equal(Convert.ToBase64String(MiniDump(4242)), (string)record["operator_info"]["data"]);
                    Assert.Equal("ExWinner", (string)record["soft_info"]["soft_name"]);
                }
            }
        }

        [Fact]
        public void ProcessMonitorPostsTheLogFromTheStartLineWhenTheProcessEnds()
        {
            using (var service = new CollectService())
            using (var box = service.Use(new Sandbox().CopyOutput("006_LdDumpCollect")))
            {
                var log = Path.Combine(box.Root, "app.log");
                File.WriteAllLines(log, new[] { "a0", "a1", "a2" }, Encoding.Default);
                // The "sleep 2" process ends by itself after about 2 s; the monitor must notice
                // that end.
                using (var watched = Process.Start("sleep", "2"))
                {
                    var run = box.Run(Exe(box), "ProcessMonitor", "{\"pid\":\"" + watched.Id + "\",\"soft_info\":{\"soft_name\":\"ExWinner\"}}", watched.Id.ToString(), log, "2");

                    Assert.Equal(0, run.Item1);
                    // The run returns only after the watched process has ended.
                    Assert.True(watched.HasExited);
                }
                var record = Assert.Single(service.Records());
                Assert.Equal("Log", (string)record["operator_info"]["type"]);
                Assert.Equal("txt", (string)record["operator_info"]["ext1"]);
                Assert.Equal("a2\n", (string)record["operator_info"]["data"]);
            }
        }
    }
}
