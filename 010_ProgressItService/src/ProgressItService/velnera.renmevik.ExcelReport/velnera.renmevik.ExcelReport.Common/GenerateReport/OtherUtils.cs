/*
 * Provides process-wide lookups: the folder of the executing assembly, cached after the first
 * read, and whether the host process is Excel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace velnera.renmevik.ExcelReport.Common
{
    internal static class OtherUtils
    {
        private static string _installPath = "";
        public static string InstallPath
        {
            get
            {
                if (string.IsNullOrEmpty(_installPath))
                {
                    var exeLocation = Assembly.GetExecutingAssembly().Location;
                    // An empty Location falls back to the AppDomain base directory.
                    if (string.IsNullOrEmpty(exeLocation))
                    {
                        // 单元测试例子
                        exeLocation = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    }
                    else
                        exeLocation = Path.GetDirectoryName(exeLocation);

                    _installPath = exeLocation;
                }

                return _installPath;
            }
        }
        /// <summary>
        /// Set once at type load by comparing the upper-cased process name with EXCEL.
        /// </summary>
        public static bool IsExcel = Process.GetCurrentProcess().ProcessName.ToUpper() == "EXCEL";
    }
}
