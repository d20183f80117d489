/*
 * Applies the image gallery fixes on top of the shared steps in RepairInstall. Install runs five
 * steps in a fixed order: the pre-Win7 library swap, DWG MIME registration, the 64-bit executable
 * swap, the FIPS policy change and install-path registration. Any exception that reaches Install
 * is logged and makes it return false. UnInstall only deletes the VelneRa\ImageGallery registry
 * keys.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using log4net;
using Microsoft.Win32;

namespace Velnera.Utils
{
    public class RepairImageGallery : RepairInstall
    {
        public RepairImageGallery()
        {
        }

        public override bool Install()
        {
            bool isOK = false;
            try
            {
                // A throw skips the steps after it. ChangeEvn4Xp, AddReg4Dwg, EnableFips4GetMd5
                // and WriteInstallPath catch their own exceptions, so only ChangeTo64BitExe can
                // stop the sequence here.
                ChangeEvn4Xp();
                AddReg4Dwg();
                ChangeTo64BitExe();
                EnableFips4GetMd5();
                WriteInstallPath("ImageGallery","CAD扒图");
                isOK = true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return isOK;
        }

        public override bool UnInstall()
        {
            bool isOK = false;
            try
            {
                DeleteInstallPath("ImageGallery");
                isOK = true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return isOK;
        }

        /// <summary>
        /// Disables the 'Use FIPS compliant algorithms for encryption, hashing, and signing' policy
        /// </summary>
        public static void EnableFips4GetMd5()
        {
            try
            {
                RegistryKey localMachine = Registry.LocalMachine;
                RegistryKey fipsKey = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (fipsKey != null)
                {
                    object flag = fipsKey.GetValue("Enabled");
                    // The value is compared as text. A missing value, or any value other than 0
                    // (for example 1), leads to writing 0; a stored 0 is left alone.
                    if (flag == null || flag.ToString() != "0")
                    {
                        fipsKey.SetValue("Enabled", 0);
                    }
                    fipsKey.Close();
                    fipsKey.Dispose();
                }
                localMachine.Close();
            }
            catch (Exception)
            {
            }
        }
 
        /// <summary>
        /// 如果是64位操作系统，将使用64位的EXE启动DWGGrillTool进程
        /// </summary>
        private void ChangeTo64BitExe()
        {
            // Nothing changes on a 32-bit OS, or when no DwgGrillTool64.exe sits in this
            // assembly's folder.
            if (!Environment.Is64BitOperatingSystem)
                return;
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string x64ExeName = Path.Combine(path, "DwgGrillTool64.exe");
            string x86ExeName = Path.Combine(path, "DwgGrillTool.exe");
            if (!File.Exists(x64ExeName))
                return;
            if (File.Exists(x86ExeName))
                File.Move(x86ExeName, x86ExeName + DateTime.Now.ToString("yyyyMMddhhmmss"));
            File.Move(x64ExeName, x86ExeName);

        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
    }
}
