// 替身（stand-in）：CAD扒图程序 DwgGrillTool.exe（一个 CAD 程序，不在本项目中）。
// 它只表明自己被启动了：把启动时间与参数追加到它旁边的 DwgGrillTool.txt。
using System;
using System.IO;

namespace DwgGrillTool
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " started " + string.Join(" ", args);
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DwgGrillTool.txt"), line + Environment.NewLine);
        }
    }
}
