/*
 * Runs RepairTool.exe as a child process in a Sandbox. The sandbox holds the tool's build output,
 * one built program copied under both the names DwgGrillTool.exe and DwgGrillTool64.exe, and a
 * registry with the FIPS policy value Enabled set to 1. After a run, AssertInstalled expects
 * several results. DwgGrillTool64.exe is gone and DwgGrillTool.exe remains, with exactly one file
 * named DwgGrillTool.exe2 followed by more characters. The .dwg extension is registered, the
 * policy is 0, and the app folder is stored as INSTALLPATH.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 002 RepairTool（CAD扒图修复）：作为子进程运行
    /// </summary>
    public class ImageGalleryRepairTests
    {
        private static Sandbox App()
        {
            var box = new Sandbox().CopyOutput("002_KTImageGalleryRepair");
            var standIn = Path.Combine(Sandbox.Output("stubs/DwgGrillTool"), "DwgGrillTool.exe");
            File.Copy(standIn, Path.Combine(box.App, "DwgGrillTool.exe"));
            File.Copy(standIn, Path.Combine(box.App, "DwgGrillTool64.exe"));
            box.SetValue(@"HKLM\SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", "Enabled", 1);
            return box;
        }

        private static void AssertInstalled(Sandbox box)
        {
            Assert.False(File.Exists(Path.Combine(box.App, "DwgGrillTool64.exe")));
            Assert.True(File.Exists(Path.Combine(box.App, "DwgGrillTool.exe")));
            Assert.Single(Directory.GetFiles(box.App, "DwgGrillTool.exe2*"));
            Assert.Equal(".dwg", box.Value(@"HKCR\MIME\Database\Content Type\application/x-autocad", "Extension"));
            Assert.Equal("0", box.Value(@"HKLM\SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", "Enabled"));
            Assert.Equal(box.App, box.Value(@"HKCU\SOFTWARE\VelneRa\ImageGallery", "INSTALLPATH"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("-I")]
        public void InstallSwapsIn64BitToolAndRegistersDwg(string arg)
        {
            using (var box = App())
            {
                // Creates HKCU\SOFTWARE in the sandbox registry before the run.
                box.Seed(@"HKCU\SOFTWARE");
                // No argument and -I are expected to give the same install, with no
                // DwgGrillTool.txt written.
                box.Run(Path.Combine(box.App, "RepairTool.exe"), arg == "" ? new string[0] : new[] { arg });

                AssertInstalled(box);
                Assert.False(File.Exists(Path.Combine(box.App, "DwgGrillTool.txt")));
            }
        }

        [Fact]
        public void XpEndsRunningToolInstallsAndStartsIt()
        {
            using (var box = App())
            {
                box.Seed(@"HKCU\SOFTWARE");
                // A process named DwgGrillTool that only sleeps lets the test see whether -XP ends
                // it.
                var running = box.StartNamed("DwgGrillTool", "/bin/sleep", "60");

                box.Run(Path.Combine(box.App, "RepairTool.exe"), "-XP");

                Assert.True(running.WaitForExit(10000));
                AssertInstalled(box);
                var log = Path.Combine(box.App, "DwgGrillTool.txt");
                // DwgGrillTool.txt appears only once the tool has started DwgGrillTool again, so
                // it is polled for up to 10 seconds.
                for (var i = 0; i < 100 && !File.Exists(log); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains("started", File.ReadAllText(log));
            }
        }
    }
}
