/*
 * Console entry point. With no arguments it installs interactively, printing a success or failure
 * message and waiting for a key. With arguments it installs or uninstalls silently and ignores the
 * result.
 */
using System;
using Velnera.Utils;

namespace SuperWinnerRepairTool
{
    public static class Program
    {
        /// <summary>
        ///     应用程序的主入口点。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.WriteLine("......");
                Console.WriteLine(InstallUtils.Install() ? "修复完成，请重新打开WPS表格启动SuperWinner！" : "修复失败！");
                Console.ReadKey(true);
            }
            else
            {
                var arg = args[0];
                // Spaces and then dashes are trimmed before comparing, so "-u", " --U" and "u" all
                // uninstall; any other value, including an empty one, installs.
                if (!string.IsNullOrEmpty(arg) && arg.Trim().Trim('-').ToUpper() == "U")
                    InstallUtils.UnInstall();
                else
                    InstallUtils.Install();
            }
        }
    }
}
