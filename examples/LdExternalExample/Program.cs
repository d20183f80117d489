/*
 * Points Utils at the install folder passed on the command line, then launches the LdExternal
 * popup as window type 5 with a fixed title, text, size, position and topmost flag.
 */
using System;
using Velnera.Common.LdExternal;

namespace LdExternalExample
{
    /// <summary>
    /// 007 的示例：打开一个自定义弹窗（窗口类型 5）。
    /// 用法：LdExternalExample.exe 安装目录
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Utils.InstallPath = args[0];
            // Every ParaDto field is a string, so sizes, coordinates and flags are written as
            // text.
            var para = new ParaDto
            {
                Title = "提示",
                Content = "报价已保存",
                Width = "400",
                Height = "200",
                FormStartPosition = "0",
                LocationX = "100",
                LocationY = "80",
                TopMost = "1"
            };
            Utils.RunLdExternal("5", para);
            Console.WriteLine("LdExternal started from " + System.IO.Path.Combine(args[0], "LdExternal"));
        }
    }
}
