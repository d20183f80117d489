/*
 * Drives the ValneRio Collect API in a fixed order from one thread: Init, log path and bucket size
 * come first, then a login, then click, stay and custom records. Exception, dump and process
 * monitors are then started one after another. Each monitor is triggered by real events: a thrown
 * exception, dump files written into watched folders, or the process ending. Sleeps between steps
 * keep the process alive long enough for background work to run before the next step or exit.
 */
using System;
using System.IO;
using System.Threading;
using ValneRio;

namespace CollectExample
{
    /// <summary>
    /// 005 ValneRio 的示例：把各类采集记录发到采集服务。
    /// 用法：CollectExample.exe 监视的dump目录 日志文件
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Both arguments are required; running with fewer than two throws
            // IndexOutOfRangeException here.
            string dumpFolder = args[0], logFile = args[1];

            Collect.Init("CollectExample", "1.0.0");
            Collect.SetLogPath(logFile, 1);
            // Sets the bucket size that the later click and stay records count towards.
            Collect.SetBucket(3);
            Collect.Login("u1", "张三", "t1", "示例租户", "13800000000", "login");

            // 点击与停留时间：凑满 3 条才发送
            Collect.Click("报价/新建");
            Collect.Begin("报价");
            // The gap between Begin and End is just over one second, so the recorded stay for the
            // page is measurable.
            Thread.Sleep(1100);
            Collect.End("报价", "stay");
            Collect.Click("报价/保存");

            // 自定义记录，由 DumpBucket 立即发送
            Collect.Custom("Open", "报价", "data", "e1", "e2", "e3", "custom");
            Collect.DumpBucket();

            // 异常监控：同一处的异常只上报一次，附带日志
            Collect.StartExceptionMonitor();
            // Fail throws from the same place on both passes, so the second exception exercises
            // the report-once rule.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Fail();
                }
                catch (InvalidOperationException)
                {
                }
                Thread.Sleep(500);
            }

            // dump 监控：新的 dump 文件先发出已收集的数据，再启动 zalbevio_windows_anycpu.exe CollectDump
            Collect.StartDumpMonitorEx(dumpFolder, @"\.dmp$");
            Collect.Click("dump之前");
            // The file name ends in .dmp, so it matches the regular expression passed to
            // StartDumpMonitorEx; the four bytes are only file content.
            File.WriteAllBytes(Path.Combine(dumpFolder, "crash.dmp"), new byte[] { 0x4d, 0x44, 0x4d, 0x50 });
            Thread.Sleep(2000);

            // 已知类型的 dump 监控：HC 监视临时目录中的 gcmini*.dmp
            Collect.StartDumpMonitor("HC", null);
            Collect.Click("HC dump之前");
            var hcDump = Path.Combine(Path.GetTempPath(), "gcmini_example.dmp");
            File.WriteAllBytes(hcDump, new byte[] { 0x4d, 0x44, 0x4d, 0x50 });
            Thread.Sleep(2000);
            // The temporary file is removed so later runs start without a leftover gcmini dump.
            File.Delete(hcDump);

            // Wait blocks until the returned task finishes, so the manual dump completes before
            // the process monitor starts.
            Collect.Dump("手动转储", "dump data", "txt").Wait();

            // 进程监视：zalbevio_windows_anycpu.exe ProcessMonitor 等本进程结束后上报日志
            Collect.StartProcessMonitor();
            Console.WriteLine("process monitor started");
            Thread.Sleep(3000);

            Collect.Exit("bye");
            // Keeps the process alive for a second after Exit before Main returns.
            Thread.Sleep(1000);
            Console.WriteLine("done");
        }

        private static void Fail()
        {
            throw new InvalidOperationException("示例异常");
        }
    }
}
