/*
 * Checks Utils.RunLdExternal, which writes the LdExternal programs into an LdExternal folder under
 * Utils.InstallPath and starts one of them with a window type and a JSON argument. The program
 * started there records its two arguments, tab-separated, in LdExternal.txt, which WaitForRecord
 * reads. Each test points the static InstallPath at a fresh Sandbox before calling. The tests
 * cover when nothing is started and when an existing folder is rewritten or kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Velnera.Common.LdExternal;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 007 Utils.RunLdExternal：释放并启动 LdExternal 程序（替身记录它收到的窗口类型与 JSON）
    /// </summary>
    public class LdExternalTests
    {
        private static string Folder(Sandbox box) => Path.Combine(box.App, "LdExternal");

        private static string Record(Sandbox box) => Path.Combine(Folder(box), "LdExternal.txt");

        /// <summary>等替身写下记录：窗口类型 TAB JSON</summary>
        private static string[] WaitForRecord(Sandbox box)
        {
            // Polls for up to 15 seconds for the record, then waits a little longer so the write
            // has finished before it is read. Exactly one line is expected.
            for (var i = 0; i < 150 && !File.Exists(Record(box)); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(200);
            return File.ReadAllLines(Record(box)).Single().Split('\t');
        }

        [Fact]
        public void OpensAPopUpFromParaDtoOrString()
        {
            using (var box = new Sandbox())
            {
                Utils.InstallPath = box.App;
                var para = new ParaDto { Title = "提示", Content = "报价已保存", Width = "400", Height = "200", FormStartPosition = "1" };

                Utils.RunLdExternal("5", para);

                // A ParaDto arrives as its Json.NET serialization, so the record must equal
                // SerializeObject of the same object.
                Assert.Equal(new[] { "5", JsonConvert.SerializeObject(para) }, WaitForRecord(box));
                Assert.True(File.Exists(Path.Combine(Folder(box), "velnera.LdExternal.exe")));

                File.Delete(Record(box));
                // A string argument is passed through unchanged.
                Utils.RunLdExternal("4", "{\"Title\":\"窗口\",\"Class\":\"#32770\"}");

                Assert.Equal(new[] { "4", "{\"Title\":\"窗口\",\"Class\":\"#32770\"}" }, WaitForRecord(box));
            }
        }

        [Fact]
        public void NotRepeatableStartsNothingWhileOneRuns()
        {
            using (var box = new Sandbox())
            using (var running = box.StartNamed(IntPtr.Size == 4 ? "velnera.LdExternal" : "velnera.LdExternal64", "/bin/sleep", "30"))
            {
                Utils.InstallPath = box.App;
                Thread.Sleep(300);

                // With repeatable false and a same-named process running, nothing is started and
                // the folder is not even written.
                Utils.RunLdExternal("1", "{}", repeatable: false);

                running.Kill();
                Assert.False(Directory.Exists(Folder(box)));
            }
        }

        [Fact]
        public void ForcedRunHandsFileAndArgumentsToTheCaller()
        {
            using (var box = new Sandbox())
            {
                Utils.InstallPath = box.App;
                string[] handed = null;

                // The two true arguments hand the start to the callback. It receives the message
                // 加载中, the exe path, and arguments beginning with the window type. Because it
                // starts nothing, no record appears.
                Utils.RunLdExternal("2", "{}", true, true, (msg, file, arguments, a, b, c) =>
                {
                    handed = new[] { msg, file, arguments };
                    return true;
                }, "加载中");

                Assert.Equal("加载中", handed[0]);
                Assert.Equal(Path.Combine(Folder(box), IntPtr.Size == 4 ? "velnera.LdExternal.exe" : "velnera.LdExternal64.exe"), handed[1]);
                Assert.StartsWith("2 ", handed[2]);
                Thread.Sleep(1000);
                Assert.False(File.Exists(Record(box)));
            }
        }

        [Fact]
        public void OldFolderIsWrittenAnewButOneHoldingTheSubprocessPairIsKept()
        {
            using (var box = new Sandbox())
            {
                Utils.InstallPath = box.App;
                Directory.CreateDirectory(Folder(box));
                File.WriteAllText(Path.Combine(Folder(box), "old.dll"), "old");

                // An existing folder without the subprocess files is written anew, so old.dll is
                // gone.
                Utils.RunLdExternal("5", "{}");

                WaitForRecord(box);
                Assert.False(File.Exists(Path.Combine(Folder(box), "old.dll")));
            }
            using (var box = new Sandbox())
            {
                Utils.InstallPath = box.App;
                Directory.CreateDirectory(Folder(box));
                var kept = new string('k', 200);
                // When both BrowserSubprocess files are present, the folder is kept. Existing
                // files keep their 200-character contents, and only the missing 64-bit exe is
                // added.
                foreach (var file in new[] { "velnera.base.BrowserSubprocess.exe", "velnera.base.BrowserSubprocess64.exe", "old.dll", "velnera.LdExternal.exe" })
                {
                    File.WriteAllText(Path.Combine(Folder(box), file), kept);
                }

                Utils.RunLdExternal("5", "{}");

                WaitForRecord(box);
                Assert.Equal(kept, File.ReadAllText(Path.Combine(Folder(box), "old.dll")));
                Assert.Equal(kept, File.ReadAllText(Path.Combine(Folder(box), "velnera.LdExternal.exe")));
                Assert.True(File.Exists(Path.Combine(Folder(box), "velnera.LdExternal64.exe")));
            }
        }
    }
}
