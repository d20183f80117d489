/*
 * Console entry point that runs the repair according to its arguments. With no arguments it
 * repairs, prints a notice and waits for a key. With a single XP argument (dashes and case
 * ignored) it kills running DwgGrillTool processes, repairs and relaunches DwgGrillTool.exe. Any
 * other first argument repairs silently, except U, which does nothing.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Velnera.Utils;

namespace RepairTool
{
    static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.WriteLine("......");
                InstallUtils.Install();
                Console.WriteLine("修复完成，请重新打开CAD扒图！");
                Console.ReadKey(true);
                return;
            }
            if (args.Length == 1 && args[0].Trim().Trim(new[]{ '-'}).ToUpper()=="XP")
            {
                //结束正在运行的后台进程
                foreach (var process in Process.GetProcessesByName("DwgGrillTool"))
                {
                    process.Kill();
                }

                InstallUtils.Install();
                // Starts DwgGrillTool.exe from this assembly's folder. After the repair, that name
                // may point to the 64-bit build.
                Process.Start(new ProcessStartInfo(
                    System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"DwgGrillTool.exe")));
                return;
            }
            if (string.IsNullOrEmpty(args[0]) || args[0].Trim().Trim(new[] {'-'}).ToUpper() != "U")
            {
                InstallUtils.Install();
            }

        }
    }
}
