/*
 * Test helper that runs the Python collect-service stub as its own process, with a fresh temp
 * folder per instance. The stub writes each batch it receives as one JSON line to batches.jsonl
 * and keeps its CA certificate under certs. The proxy address is the last space-separated word of
 * the line that Sandbox.StartPython hands back. Use routes a sandbox's child processes through the
 * stub and makes them trust its CA. Batches and Records read the file back, and Dispose stops the
 * server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Velnera.Tests
{
    /// <summary>
    /// 启动与停止采集服务的替身（stubs/collect_service），读回它收到的批次
    /// </summary>
    public sealed class CollectService : IDisposable
    {
        private readonly Process _server;
        /// <summary>
        /// A new GUID per instance keeps parallel tests from sharing output or certificates.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "velnera-collect-" + Guid.NewGuid().ToString("N"));
        public string Proxy { get; }
        public string CaCert => Path.Combine(Folder, "certs", "ca.crt");
        /// <summary>
        /// Each line holds "scheme" and "batch.collect_infos", as Batches reads them.
        /// </summary>
        private string Out => Path.Combine(Folder, "batches.jsonl");

        public CollectService()
        {
            Directory.CreateDirectory(Folder);
            var script = Path.Combine(Sandbox.RepoRoot, "stubs", "collect_service", "collect_service.py");
            _server = Sandbox.StartPython($"\"{script}\" --out \"{Out}\" --certs \"{Path.Combine(Folder, "certs")}\"", out var line);
            Proxy = "http://" + line.Substring(line.LastIndexOf(' ') + 1);
        }

        /// <summary>让沙箱里的子进程经由本服务访问 collect.example（https 信任测试 CA）</summary>
        public Sandbox Use(Sandbox box)
        {
            // The variable is set only for processes the sandbox starts, not for the test runner.
            box.Env["http_proxy"] = Proxy;
            // cert-sync --user imports into the user store under HOME. Pointing HOME at the
            // sandbox keeps the test CA out of the runner's own store.
            var info = new ProcessStartInfo("cert-sync", $"--user \"{CaCert}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["HOME"] = box.Home;
            using (var p = Process.Start(info))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            return box;
        }

        /// <summary>收到的批次：(scheme, 记录列表)</summary>
        public List<Tuple<string, List<JObject>>> Batches()
        {
            // Before the first batch arrives the file may not exist, which counts as no batches.
            if (!File.Exists(Out))
            {
                return new List<Tuple<string, List<JObject>>>();
            }
            return File.ReadAllLines(Out).Select(JObject.Parse)
                .Select(b => Tuple.Create((string)b["scheme"], b["batch"]["collect_infos"].Cast<JObject>().ToList())).ToList();
        }

        /// <summary>
        /// All records flattened, in the order their batches were written.
        /// </summary>
        public List<JObject> Records() => Batches().SelectMany(b => b.Item2).ToList();

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException if the server has already exited. That is
                // swallowed so the folder is still deleted.
                _server.Kill();
                _server.WaitForExit();
            }
            catch (InvalidOperationException)
            {
            }
            Directory.Delete(Folder, true);
        }
    }
}
