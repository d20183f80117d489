/*
 * Runs the two repair tools as child processes in a Sandbox that holds a copy of their build
 * output, its own registry and its own folders, and then reads back registry values and files.
 * SuperWinnerApp lays out a folder for the COM add-in kind, while ExWinnerApp and XllApp lay out
 * one for the xll kind, with an InstallRoot pointing at a minimal EXCEL.EXE whose header sets its
 * bitness. The tools decide what to repair from what these folders and keys contain. Every theory
 * runs once for each tool, and each asserts the few places where the two tools differ.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 001 RepairToolForm 与 012 SuperWinnerRepairTool：作为子进程运行，读回注册表与文件
    /// </summary>
    public class RepairToolTests
    {
        /// <summary>
        /// Build output folders passed to CopyOutput; Exe maps each one to its executable.
        /// </summary>
        private const string Tool001 = "001_BriraRio", Tool012 = "012_SuperWinnerRepairTools";
        private const string Office = @"HKCU\SOFTWARE\Microsoft\Office\16.0\Excel";
        private const string Wps = @"HKCU\Software\kingsoft\Office\6.0\wpsoffice\Application Settings";
        private const string FormulaGuid = "232cc66d-f0b4-4cb6-94e8-ab89f93dfc46";

        /// <summary>
        /// Any tool other than Tool001 maps to the 012 executable.
        /// </summary>
        private static string Exe(string tool) => tool == Tool001 ? "RepairToolForm.exe" : "SuperWinnerRepairTool.exe";

        /// <summary>
        /// Item1 is the exit code and Item2 the tool's output text, which the tests search for
        /// messages.
        /// </summary>
        private static System.Tuple<int, string> RunTool(Sandbox box, string tool, params string[] args) => box.Run(Path.Combine(box.App, Exe(tool)), args);

        private static Sandbox SuperWinnerApp(string tool)
        {
            // Adds the SuperWinner stub output to the tool and seeds the keys the install writes
            // under, so they exist before the tool runs.
            var box = new Sandbox().CopyOutput(tool).CopyOutput("stubs/SuperWinner");
            box.Seed(@"HKCU\SOFTWARE\Microsoft", @"HKCU\SOFTWARE\Classes", @"HKCR\CLSID", @"HKCU\SOFTWARE\Kingsoft\Office\ET\AddinsWL");
            // Starts as prome_independ so the test can see the install change it to prome_fushion.
            box.SetValue(Wps, "AppComponentMode", "prome_independ");
            foreach (var dir in new[] { "Cache", "LdExternal", "ExcelTemplate", "ProjectFeeXml" })
            {
                Directory.CreateDirectory(Path.Combine(box.App, dir));
            }
            // Marker files and folders: the install deletes some and keeps others, and it adds the
            // GUID of the Formula_ file to FormulaGroup.xml.
            foreach (var file in new[] { "start.txt", "IsFirst", "Cache/a.dat", "LdExternal/velnera.LdExternal.exe", "甲方报表(valrivik).xlsx", "ExcelTemplate/QUALATIA_Model.xlsx", "ProjectFeeXml/Formula_" + FormulaGuid + ".xml" })
            {
                File.WriteAllText(Path.Combine(box.App, file), "x");
            }
            // Lists only one group before the install, with a comment node before it.
            File.WriteAllText(Path.Combine(box.App, "ProjectFeeXml/FormulaGroup.xml"), "<FormulaGroups><!-- 分组 --><FormulaGroup Name=\"a\" Guid=\"1\" /></FormulaGroups>");
            return box;
        }

        /// <summary>一个 Excel：InstallRoot 指向一个 PE 文件，其机器类型决定 32/64 位</summary>
        internal static Sandbox ExWinnerApp(string tool, bool excel64 = true)
        {
            var box = XllApp(tool);
            // This value is how the tool finds Excel's executable, and so its bitness.
            box.SetValue(@"HKLM\SOFTWARE\Microsoft\Office\16.0\Excel\InstallRoot", "Path", WriteExcel(box, excel64));
            return box;
        }

        /// <summary>程序目录放 ExWinner.xll；Windows 的文件名不分大小写，卸载按小写 exwinner.xll 查找，故两种写法都放</summary>
        private static Sandbox XllApp(string tool)
        {
            var box = new Sandbox().CopyOutput(tool);
            File.WriteAllText(Path.Combine(box.App, "ExWinner.xll"), "xll");
            File.WriteAllText(Path.Combine(box.App, "exwinner.xll"), "xll");
            // Seeds the Office keys so they exist before the tool runs.
            box.Seed(@"HKCU\SOFTWARE\Microsoft\Office\16.0", @"HKLM\SOFTWARE\Microsoft\Office");
            return box;
        }

        internal static string WriteExcel(Sandbox box, bool excel64)
        {
            // Written in the sandbox root, outside the App folder.
            var excel = Path.Combine(box.Root, "EXCEL.EXE");
            // "MZ" and 62 zero bytes put "PE\0\0" at offset 64; the two bytes after it are the
            // machine type, chosen by excel64.
            var header = "MZ" + new string('\0', 62) + "PE\0\0" + (excel64 ? "d\u0086" : "L\u0001");
            File.WriteAllBytes(excel, Encoding.GetEncoding("iso-8859-1").GetBytes(header));
            return excel;
        }

        [Theory]
        [InlineData(Tool001)]
        [InlineData(Tool012)]
        public void InstallSuperWinnerRegistersTheAddInAndCleansTheFolder(string tool)
        {
            using (var box = SuperWinnerApp(tool))
            {
                RunTool(box, tool, "-I");

                foreach (var progId in new[] { "SuperWinner.Connect", "SuperWinner2.Connect" })
                {
                    // Both ProgIDs load with LoadBehavior 3 and are added to the AddinsWL value
                    // list.
                    Assert.Equal("3", box.Value(@"HKCU\SOFTWARE\Microsoft\Office\Excel\Addins\" + progId, "LoadBehavior"));
                    Assert.Contains(progId, box.ValueNames(@"HKCU\SOFTWARE\Kingsoft\Office\ET\AddinsWL"));
                }
                // Tool001 writes the ProgID keys under HKCR, Tool012 under the current user's
                // Classes key.
                var progIdRoot = tool == Tool001 ? @"HKCR\" : @"HKCU\SOFTWARE\Classes\";
                Assert.Equal("{1D049D99-0DEF-46D2-8369-7B768D2BC1DC}", box.Value(progIdRoot + @"SuperWinner.Connect\CLSID", ""));
                Assert.Equal("{6A854191-B40F-4DA7-8369-A1E53827AE29}", box.Value(progIdRoot + @"SuperWinner2.Connect\CLSID", ""));
                var server = @"HKCR\CLSID\{1D049D99-0DEF-46D2-8369-7B768D2BC1DC}\InprocServer32";
                // Only Tool001 writes the in-process server registration itself.
                if (tool == Tool001)
                {
                    Assert.Equal("SuperWinner, Version=3.2.1.0, Culture=neutral, PublicKeyToken=null", box.Value(server, "Assembly"));
                    Assert.Equal("SuperWinner.RibbonScmNet", box.Value(server, "Class"));
                    Assert.EndsWith("/SuperWinner.dll", box.Value(server, "CodeBase"));
                    Assert.Equal("v4.0.30319", box.Value(server, "RuntimeVersion"));
                    Assert.Equal("SuperWinner.RibbonScmNet", box.Value(server + @"\3.2.1.0", "Class"));
                }
                else
                {
                    // 012 把这一步交给 Windows 的 RegAsm.exe，这里没有它
                    Assert.False(box.KeyExists(server));
                }

                // The install folder is recorded under both HKCU and HKLM.
                Assert.Equal(box.App, box.Value(@"HKCU\SOFTWARE\VelneRa\SuperWinner", "INSTALLPATH"));
                Assert.Equal(box.App, box.Value(@"HKLM\SOFTWARE\VelneRa\SuperWinner", "INSTALLPATH"));
                Assert.Equal("prome_fushion", box.Value(Wps, "AppComponentMode"));
                // The second argument names the entry when the assertion fails.
                foreach (var gone in new[] { "start.txt", "IsFirst", "Cache", "甲方报表(valrivik).xlsx", "ExcelTemplate/QUALATIA_Model.xlsx" })
                {
                    Assert.False(File.Exists(Path.Combine(box.App, gone)) || Directory.Exists(Path.Combine(box.App, gone)), gone);
                }
                // LdExternal is removed by Tool001 and kept by Tool012.
                Assert.Equal(tool == Tool012, Directory.Exists(Path.Combine(box.App, "LdExternal")));
                // The install adds the GUID of ProjectFeeXml/Formula_<guid>.xml to
                // FormulaGroup.xml.
                Assert.Contains(FormulaGuid, File.ReadAllText(Path.Combine(box.App, "ProjectFeeXml/FormulaGroup.xml")));
            }
        }

        [Theory]
        [InlineData(Tool001)]
        [InlineData(Tool012)]
        public void InstallExWinnerTrustsTheFolderAndOpensTheXllOfExcelsBitness(string tool)
        {
            // 另有一个卸载后留下的空 InstallRoot 键
            using (var box = ExWinnerApp(tool).Seed(@"HKLM\SOFTWARE\Microsoft\Office\15.0\Excel\InstallRoot"))
            {
                // With no arguments the xll kind is installed; the empty 15.0 InstallRoot is
                // passed over and the 16.0 one, pointing at a 64-bit file, selects ExWinner64.xll.
                RunTool(box, tool);

                // The App folder becomes trusted location Location0, subfolders included.
                Assert.Equal(box.App, box.Value(Office + @"\Security\Trusted Locations\Location0", "Path"));
                Assert.Equal("1", box.Value(Office + @"\Security\Trusted Locations\Location0", "AllowSubfolders"));
                // OPEN holds /R followed by the quoted path of the xll.
                Assert.Equal("/R \"" + Path.Combine(box.App, "ExWinner64.xll") + "\"", box.Value(Office + @"\Options", "OPEN"));
                Assert.Equal(box.App, box.Value(@"HKCU\SOFTWARE\VelneRa\ExWinner", "INSTALLPATH"));
            }
        }

        [Theory]
        [InlineData(Tool001, true)]
        [InlineData(Tool001, false)]
        [InlineData(Tool012, true)]
        [InlineData(Tool012, false)]
        public void UninstallRemovesWhatInstallWrote(string tool, bool superWinner)
        {
            using (var box = superWinner ? SuperWinnerApp(tool) : ExWinnerApp(tool))
            {
                var kind = superWinner ? "SuperWinner" : "ExWinner";
                // Uses the /I spelling, where the other install test uses -I; both install.
                RunTool(box, tool, "/I");
                Assert.NotNull(box.Value(@"HKCU\SOFTWARE\VelneRa\" + kind, "INSTALLPATH"));

                // Uninstall; the checks below cover the values install wrote.
                RunTool(box, tool, "-U");

                Assert.False(box.KeyExists(@"HKCU\SOFTWARE\VelneRa\" + kind));
                Assert.False(box.KeyExists(@"HKLM\SOFTWARE\VelneRa\" + kind));
                if (superWinner)
                {
                    Assert.False(box.KeyExists(@"HKCU\SOFTWARE\Microsoft\Office\Excel\Addins\SuperWinner.Connect"));
                    // The whitelist entries written by install are gone, and no others were
                    // seeded.
                    Assert.Empty(box.ValueNames(@"HKCU\SOFTWARE\Kingsoft\Office\ET\AddinsWL"));
                    Assert.False(box.KeyExists(tool == Tool001 ? @"HKCR\SuperWinner.Connect" : @"HKCU\SOFTWARE\Classes\SuperWinner.Connect"));
                    Assert.False(box.KeyExists(@"HKCR\CLSID\{1D049D99-0DEF-46D2-8369-7B768D2BC1DC}"));
                }
                else
                {
                    // The OPEN value and every trusted location written by install are removed.
                    Assert.Null(box.Value(Office + @"\Options", "OPEN"));
                    Assert.Empty(box.SubKeys(Office + @"\Security\Trusted Locations"));
                }
            }
        }

        [Theory]
        [InlineData(Tool001, "加载项修复完成")]
        [InlineData(Tool012, "修复完成，请重新打开WPS表格启动SuperWinner！")]
        public void WithoutArgumentsInstallsAndSaysSo(string tool, string message)
        {
            using (var box = SuperWinnerApp(tool))
            {
                // A SuperWinner folder with no arguments installs and reports the tool's own
                // message.
                var run = RunTool(box, tool);

                Assert.Contains(message, run.Item2);
                Assert.Equal(box.App, box.Value(@"HKCU\SOFTWARE\VelneRa\SuperWinner", "INSTALLPATH"));
            }
        }

        [Theory]
        [InlineData(Tool001)]
        [InlineData(Tool012)]
        public void WithNeitherAddInTheToolCannotTellTheKindAndWritesNothing(string tool)
        {
            // The folder holds only the tool itself, with neither add-in present.
            using (var box = new Sandbox().CopyOutput(tool))
            {
                var run = RunTool(box, tool);

                Assert.Contains("无法检测出当前是需修复的软件类别!", run.Item2);
                Assert.DoesNotContain("修复完成", run.Item2);
                // The run still exits with code 0 when it cannot tell the kind.
                Assert.Equal(0, run.Item1);
                // Mono keeps the current user's registry under .mono in the home folder, so its
                // absence and an empty Machine folder show that nothing was written to either
                // hive.
                Assert.False(Directory.Exists(Path.Combine(box.Home, ".mono")));
                Assert.Empty(Directory.GetDirectories(box.Machine));
            }
        }

        /// <summary>
        /// Calls a static method of InstallUtils inside the tool's executable with string arguments
        /// and returns its result as text.
        /// </summary>
        private static string Invoke(Sandbox box, string tool, string method, params string[] args) =>
            box.Invoke(Path.Combine(box.App, Exe(tool)), "Velnera.Utils.InstallUtils", method, args);

        [Theory]
        [InlineData(Tool001)]
        [InlineData(Tool012)]
        public void Repair4StartRewritesTheLoadEntriesOfEachKind(string tool)
        {
            using (var box = SuperWinnerApp(tool))
            {
                // start.txt is still present afterwards, while a full install deletes it.
                Assert.Equal("True", Invoke(box, tool, "Repair4Start"));
                Assert.Equal("3", box.Value(@"HKCU\SOFTWARE\Microsoft\Office\Excel\Addins\SuperWinner.Connect", "LoadBehavior"));
                Assert.True(File.Exists(Path.Combine(box.App, "start.txt")));
            }
            using (var box = ExWinnerApp(tool))
            {
                // For the xll kind Repair4Start writes the OPEN value for the 64-bit xll.
                Assert.Equal("True", Invoke(box, tool, "Repair4Start"));
                Assert.Equal("/R \"" + Path.Combine(box.App, "ExWinner64.xll") + "\"", box.Value(Office + @"\Options", "OPEN"));
            }
        }

        [Theory]
        [InlineData(Tool001)]
        [InlineData(Tool012)]
        public void ManualRepairRecordsExcelsInstallRootThenInstalls(string tool)
        {
            // XllApp writes no InstallRoot, so ManualRepair must record the one it is given.
            using (var box = XllApp(tool))
            {
                var excel = WriteExcel(box, false);

                // The version name "Excel 2016" leads to the 16.0 key checked below, and the
                // 32-bit file selects ExWinner.xll.
                Assert.Equal("True", Invoke(box, tool, "ManualRepair", excel, "Excel 2016"));

                Assert.Equal(excel, box.Value(@"HKLM\SOFTWARE\Microsoft\Office\16.0\Excel\InstallRoot", "Path"));
                Assert.Equal("/R \"" + Path.Combine(box.App, "ExWinner.xll") + "\"", box.Value(Office + @"\Options", "OPEN"));
            }
        }

        [Theory]
        [InlineData(Tool001)]
        [InlineData(Tool012)]
        public void InstallPathIsKeptWhenSameAndReplacedWhenOther(string tool)
        {
            using (var box = ExWinnerApp(tool))
            {
                // HKCU already points at App, with a trailing slash, and still counts as the same
                // folder, so its key and Description are kept; HKLM points elsewhere, so its key
                // is written again and Description is reset.
                box.SetValue(@"HKCU\SOFTWARE\VelneRa\ExWinner", "INSTALLPATH", box.App + "/");
                box.SetValue(@"HKCU\SOFTWARE\VelneRa\ExWinner", "Description", "kept");
                box.SetValue(@"HKLM\SOFTWARE\VelneRa\ExWinner", "INSTALLPATH", "/elsewhere");
                box.SetValue(@"HKLM\SOFTWARE\VelneRa\ExWinner", "Description", "replaced");

                RunTool(box, tool);

                Assert.Equal("kept", box.Value(@"HKCU\SOFTWARE\VelneRa\ExWinner", "Description"));
                Assert.Equal(box.App, box.Value(@"HKLM\SOFTWARE\VelneRa\ExWinner", "INSTALLPATH"));
                Assert.Equal("ExWinner成套报价软件", box.Value(@"HKLM\SOFTWARE\VelneRa\ExWinner", "Description"));
            }
        }

        [Theory]
        [InlineData(Tool001)]
        [InlineData(Tool012)]
        public void NewOpenNameDoesNotClashAndFollowsA32BitExcel(string tool)
        {
            // 新 Location 名也按同样规则避让，但 Mono 的注册表把子键名读回成小写（location0），比较不出，故这里只验证 OPEN 值名
            using (var box = ExWinnerApp(tool, excel64: false))
            {
                // An OPEN value already loads another file, so the tool leaves it and writes its
                // own entry under the next name, OPEN1, using the 32-bit ExWinner.xll.
                box.SetValue(Office + @"\Options", "OPEN", "/R \"" + Path.Combine(box.Root, "other.xla") + "\"");

                RunTool(box, tool);

                Assert.Equal("/R \"" + Path.Combine(box.Root, "other.xla") + "\"", box.Value(Office + @"\Options", "OPEN"));
                Assert.Equal("/R \"" + Path.Combine(box.App, "ExWinner.xll") + "\"", box.Value(Office + @"\Options", "OPEN1"));
            }
        }
    }
}
