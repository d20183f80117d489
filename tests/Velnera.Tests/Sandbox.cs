/*
 * Builds a throwaway directory tree under the temp folder and runs Mono child processes against
 * it, so each test gets its own home directory, machine registry and app folder. Registry keys are
 * modelled the way Mono stores them on disk: one directory per key holding a values.xml, which
 * Seed, SetValue and the readers create and inspect directly. Start, Run, StartNamed and Invoke
 * all pass through Isolate, which points the child's HOME and MONO_REGISTRY_PATH at the sandbox
 * and layers Env on top, so Env must be filled before starting a process. Dispose removes the
 * whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Velnera.Tests
{
    /// <summary>
    /// 子进程的独立运行环境：自己的 HOME 与 MONO_REGISTRY_PATH（Mono 以文件模拟的注册表）和一个小写路径的程序目录。
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// A fresh GUID in "N" form, 32 hex digits with no dashes, keeps parallel sandboxes from
        /// sharing a root.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "velnera-" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Root, "home");
        public string Machine => Path.Combine(Root, "machine");
        public string App => Path.Combine(Root, "app");
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Sandbox()
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Machine);
            Directory.CreateDirectory(App);
        }

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries one parent at a time until the directory holding
                // Velnera.sln is found.
                while (!File.Exists(Path.Combine(dir.FullName, "Velnera.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        /// <summary>某个项目的生成目录（与测试同一配置）</summary>
        public static string Output(string project)
        {
            // The configuration name is the parent of the test output folder; for example
            // ".../bin/Debug/net48/" trims to ".../bin/Debug/net48", whose parent is "Debug". The
            // trailing slash is trimmed first so that Parent steps past net48 rather than
            // returning net48 itself.
            var config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;
            return Path.Combine(RepoRoot, project, "bin", config, "net48");
        }

        public Sandbox CopyOutput(string project, string dest = null)
        {
            var from = Output(project);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The path relative to the build output is kept, so subfolders are recreated under
                // the destination, and existing files there are overwritten.
                var target = Path.Combine(dest ?? App, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            return this;
        }

        private string KeyDir(string key)
        {
            // The first segment picks the hive and every later segment is lower-cased, so
            // "HKCU\Software\Foo" maps to Home/.mono/registry/CurrentUser/software/foo. Any other
            // hive prefix throws ArgumentException.
            var parts = key.Split('\\');
            string hive;
            switch (parts[0])
            {
                case "HKCU": hive = Path.Combine(Home, ".mono", "registry", "CurrentUser"); break;
                case "HKLM": hive = Path.Combine(Machine, "LocalMachine"); break;
                case "HKCR": hive = Path.Combine(Machine, "ClassesRoot"); break;
                default: throw new ArgumentException(key);
            }
            return Path.Combine(new[] { hive }.Concat(parts.Skip(1).Select(p => p.ToLowerInvariant())).ToArray());
        }

        public bool KeyExists(string key) => Directory.Exists(KeyDir(key));

        public Sandbox Seed(params string[] keys)
        {
            foreach (var key in keys)
            {
                Directory.CreateDirectory(KeyDir(key));
            }
            return this;
        }

        private XDocument Values(string key, out string file)
        {
            file = Path.Combine(KeyDir(key), "values.xml");
            // A key with no values.xml reads as an empty values root, so the readers return
            // nothing instead of throwing.
            return File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
        }

        public Sandbox SetValue(string key, string name, object value)
        {
            Seed(key);
            var doc = Values(key, out var file);
            // Any existing entries with the same name are removed first, so setting a value twice
            // leaves a single entry.
            doc.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            // Only int is stored with type "int"; every other object is written as its ToString
            // text with type "string".
            doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value.ToString()));
            doc.Save(file);
            return this;
        }

        /// <summary>值（字符串形式）；键或值不存在时为 null</summary>
        public string Value(string key, string name)
        {
            var doc = Values(key, out _);
            return doc.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        public string[] ValueNames(string key) => Values(key, out _).Root.Elements("value").Select(v => (string)v.Attribute("name")).ToArray();

        /// <summary>
        /// A key that does not exist yields an empty array; names come back as stored on disk,
        /// which is lower-case when created through Seed.
        /// </summary>
        public string[] SubKeys(string key) => Directory.Exists(KeyDir(key)) ? Directory.GetDirectories(KeyDir(key)).Select(Path.GetFileName).ToArray() : new string[0];

        public Process Start(string exe, params string[] args)
        {
            // Every argument, including the exe path, goes through Quote before being joined into
            // one command line for mono.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = Root,
            };
            // Drops any inherited http_proxy so the child's HTTP calls are not routed through the
            // test host's proxy.
            info.EnvironmentVariables.Remove("http_proxy");
            return Process.Start(Isolate(info));
        }

        /// <summary>子进程用沙箱的 HOME、注册表与 Env</summary>
        private ProcessStartInfo Isolate(ProcessStartInfo info)
        {
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Machine;
            foreach (var kv in Env)
            {
                info.EnvironmentVariables[kv.Key] = kv.Value;
            }
            return info;
        }

        /// <summary>运行 mono 程序直到结束，返回退出码与标准输出 + 标准错误</summary>
        public Tuple<int, string> Run(string exe, params string[] args)
        {
            using (var p = Start(exe, args))
            {
                // Closing stdin gives the child end of input at once, so it cannot wait on a read.
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // and stall the child.
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                // Waits up to 120000 ms (two minutes), then kills the process and throws with the
                // exe path as the message.
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                    throw new TimeoutException(exe);
                }
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }

        /// <summary>
        /// Backslashes are doubled and quotes escaped before wrapping, so a"b becomes "a\"b".
        /// </summary>
        public static string Quote(string arg) => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>以给定进程名运行一个原生进程（Mono 只按可执行文件名认出别的进程）</summary>
        public Process StartNamed(string processName, string binary, params string[] args)
        {
            var dir = Path.Combine(Root, "named-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, processName);
            // The binary is copied under the requested file name into its own unique folder and
            // made executable with chmod before it is started; its output is not redirected.
            File.Copy(binary, path);
            Process.Start("chmod", "+x " + Quote(path)).WaitForExit();
            return Process.Start(Isolate(new ProcessStartInfo(path, string.Join(" ", args.Select(Quote))) { UseShellExecute = false, WorkingDirectory = Root }));
        }

        /// <summary>在子进程里（tests/Invoke）调用程序集中某个类型的静态方法，返回它打印的返回值</summary>
        public string Invoke(string assembly, string type, string method, params string[] args)
        {
            // The invoker's build output is copied into Root/invoke on every call, overwriting the
            // previous copy.
            CopyOutput("tests/Invoke", Path.Combine(Root, "invoke"));
            var output = Run(Path.Combine(Root, "invoke", "Invoke.exe"), new[] { assembly, type, method }.Concat(args).ToArray()).Item2;
            // Takes the text after the first "RESULT=" up to the end of that line; if no such line
            // was printed, the result is an empty string.
            return Regex.Match(output, "RESULT=(.*)").Groups[1].Value.TrimEnd('\r', '\n');
        }

        /// <summary>启动一个 python3 服务，读它打印的第一行（监听的地址）</summary>
        public static Process StartPython(string arguments, out string firstLine)
        {
            // Unlike the other starters this is static and does not use Isolate, so the server
            // inherits the test process's environment; the caller owns the returned process.
            var server = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            firstLine = server.StandardOutput.ReadLine();
            return server;
        }

        public void Dispose()
        {
            try
            {
                // Only IOException is swallowed, so a tree still in use is left behind; other
                // failures propagate out of Dispose.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
