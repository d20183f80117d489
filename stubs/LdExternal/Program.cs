// 替身（stand-in）：LdExternal 弹窗程序（velnera.LdExternal.exe / velnera.LdExternal64.exe）。
// 真实程序不在本项目中。本替身没有窗口：它把 Velnera.Common.LdExternal.Utils.RunLdExternal
// 传来的两个参数（窗口类型、经 UTF-16 + BZip2 + Base64 编码的 JSON）还原，
// 打印出来，并追加到它旁边的 LdExternal.txt（每行：窗口类型 TAB JSON）。
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;

namespace Velnera.LdExternal
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("用法: velnera.LdExternal.exe <窗口类型> <数据>");
                return 1;
            }

            string json = Decompress(args[1]);
            string line = args[0] + "\t" + json;
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LdExternal.txt"), line + Environment.NewLine);
            return 0;
        }

        /// <summary>
        /// 与 Utils.Compress 相反：Base64 解码、BZip2 解压、按 UTF-16 还原字符串
        /// </summary>
        private static string Decompress(string compressedString)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(compressedString)))
            using (var bzip2 = new BZip2InputStream(input))
            using (var output = new MemoryStream())
            {
                bzip2.CopyTo(output);
                return Encoding.Unicode.GetString(output.ToArray());
            }
        }
    }
}
