/*
 * Console entry point that picks install or uninstall from the first argument. With no arguments
 * it installs, prints a success or failure message and waits for a key. With an argument it works
 * silently.
 */
using System;
using Velnera;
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
                Console.WriteLine(Velnera.Utils.InstallUtils.Install() ? "\n缓存清理完成...\n\n加载项修复完成...\n\n请关闭所有WPS窗口，重新启动SuperWinner再试！" : "\n加载项修复失败！");
                Console.ReadKey(true);
                return;
            }
            // The argument is trimmed of spaces and then of dashes and compared
            // case-insensitively, so "u", "-U" and "--u" all uninstall. Any other non-empty or
            // empty first argument falls through to Install, whose result is ignored.
            if (!string.IsNullOrEmpty(args[0]) && args[0].Trim().Trim(new char[] { '-' }).ToUpper() == "U")
            {
                Velnera.Utils.InstallUtils.UnInstall();
            }
            else
            {
                Velnera.Utils.InstallUtils.Install();
            }
        }
    }
}
