/*
 * Registers SuperWinner.dll as a COM add-in in both the Excel add-in keys and the Kingsoft ET
 * AddinsWL list, repairs that registration, and removes it. Install and Repair4Start require the
 * DLL under InstallPath. They write per-user load and ProgID keys, clear stale CLSID trees, run
 * RegAsm and add the ProgIDs to AddinsWL. UnInstall runs RegAsm /u and deletes the same entries
 * from both machine-wide views and from the current user. Each registry helper in this class
 * catches and logs its own exceptions, so one failing step does not stop the later ones.
 */
using Velnera.Utils;
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;

namespace Velnera.Utils
{
    public class RepairSuperWinner : RepairInstall
    {
        /// <summary>
        /// One logger is shared by all instances; the catch blocks log here, and most also echo the
        /// message to the console.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(RepairSuperWinner));

        /// <summary>
        /// HKCU path holding the AppComponentMode value that SetAppComponentMode rewrites, trying
        /// the 64-bit view first and then the 32-bit view.
        /// </summary>
        private const string WPS_KEY = @"Software\kingsoft\Office\6.0\wpsoffice\Application Settings";

        /// <summary>
        /// DLL file name, looked up under InstallPath; if it is absent, Install and Repair4Start
        /// stop and RegAsm skips registration.
        /// </summary>
        private readonly string _dllName = "SuperWinner.dll";
        /// <summary>
        /// The two ProgIDs pair with the two CLSIDs by position, _progId with _classId and _progId2
        /// with _classId2, which is how WriteProgIdReg links them.
        /// </summary>
        private readonly string _progId = "SuperWinner.Connect";
        private readonly string _progId2 = "SuperWinner2.Connect";
        private readonly string _classId = "{1D049D99-0DEF-46D2-8369-7B768D2BC1DC}";
        private readonly string _classId2 = "{6A854191-B40F-4DA7-8369-A1E53827AE29}";

        public RepairSuperWinner()
        {
        }

        /// <summary>
        /// Returns false only when the DLL is missing; otherwise it returns true even if some steps
        /// failed, because their errors are logged rather than thrown. The load and ProgID keys are
        /// written before RegAsm runs, and RegAsm clears old CLSID trees before registering again.
        /// </summary>
        public override bool Install()
        {
            if (!File.Exists(Path.Combine(InstallPath, _dllName)))
                return false;
            WriteLoadReg(Registry.CurrentUser);
            WriteProgIdReg(Registry.CurrentUser);
            RegAsm();
            WriteWpsReg(Registry.CurrentUser);
            DisableHeighDpi();
            DelStartInfo();
            DelFirstFlag();
            DelCache();
            DelCustomReport();
            ChangeEvn4Xp();
            AddFormula4Xml();

            AddReg4Dwg();
            EnableFips4GetMd5();
            // Switches AppComponentMode from prome_independ to prome_fushion, leaving any other
            // current value untouched.
            SetAppComponentMode("prome_independ", "prome_fushion");
            WriteInstallPath("SuperWinner", "SuperWinner成套报价软件WPS版");
            return true;
        }

        /// <summary>
        /// Unregisters first so RegAsm starts from a clean registration, then rewrites the same
        /// keys as Install. It skips DisableHeighDpi, DelStartInfo, DelFirstFlag, DelCache,
        /// DelCustomReport, AddFormula4Xml, AddReg4Dwg and SetAppComponentMode.
        /// </summary>
        public override bool Repair4Start()
        {
            if (!File.Exists(Path.Combine(InstallPath, _dllName)))
                return false;
            UnregAsm();
            WriteLoadReg(Registry.CurrentUser);
            WriteProgIdReg(Registry.CurrentUser);
            RegAsm();
            WriteWpsReg(Registry.CurrentUser);
            ChangeEvn4Xp();
            EnableFips4GetMd5();
            WriteInstallPath("SuperWinner", "SuperWinner成套报价软件WPS版");
            return true;
        }

        /// <summary>
        /// No DLL check is needed here: UnregAsm returns quietly when RegAsm.exe or the DLL is
        /// missing, and each delete below ignores absent keys and values, so running it twice just
        /// finds nothing left to remove.
        /// </summary>
        public override bool UnInstall()
        {
            UnregAsm();
            // Machine-wide entries are cleaned in the process's default view and then again
            // through the explicit 32-bit view, so entries in either view are removed.
            DeleteLoadReg(Registry.LocalMachine);
            DeleteProgIdReg(Registry.LocalMachine);
            DeleteClsidReg(Registry.LocalMachine);
            using (var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                DeleteLoadReg(localMachine32);
                DeleteProgIdReg(localMachine32);
                DeleteClsidReg(localMachine32);
            }
            DeleteLoadReg(Registry.CurrentUser);
            DeleteProgIdReg(Registry.CurrentUser);
            DeleteWpsReg(Registry.CurrentUser);
            DelDisableHeighDpi();
            DelCustomReport();
            DeleteInstallPath("SuperWinner");
            return true;
        }
        /// <summary>
        /// 写入入口参数
        /// </summary>
        /// <param name="root"></param>
        private void WriteProgIdReg(RegistryKey root)
        {
            // Builds Classes\<ProgID>\CLSID under root for each ProgID, setting that key's default
            // value to the paired CLSID so COM can resolve the ProgID. A null from CreateSubKey
            // ends the method quietly, leaving later entries unwritten. A missing SOFTWARE\Classes
            // leaves classesKey null, and the resulting exception is logged.
            try
            {
                var classesKey = root.OpenSubKey("SOFTWARE\\Classes", true);
                var classKey = classesKey.CreateSubKey(_progId);
                if (classKey == null)
                    return;
                // CreateSubKeyAndClose disposes the ProgID key, so classKey now refers only to its
                // CLSID child.
                classKey = CreateSubKeyAndClose(classKey, "CLSID");
                if (classKey == null)
                    return;
                // An empty value name writes the key's default value.
                classKey.SetValue("", _classId);
                classKey.Close();
                var classKey2 = classesKey.CreateSubKey(_progId2);
                if (classKey2 == null)
                    return;

                classKey2 = CreateSubKeyAndClose(classKey2, "CLSID");
                if (classKey2 == null)
                    return;
                classKey2.SetValue("", _classId2);
                classKey2.Close();

                classesKey.Close();
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 删除入口参数（仅卸载时候使用）
        /// </summary>
        /// <param name="root"></param>
        private void DeleteProgIdReg(RegistryKey root)
        {
            try
            {
                // The key is opened with write rights so whole subtrees can be deleted; passing
                // false lets the deletion succeed when a ProgID was never registered.
                var classesKey = root.OpenSubKey("SOFTWARE\\Classes", RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.WriteKey);
                if (classesKey != null)
                {
                    classesKey.DeleteSubKeyTree(_progId, false);
                    classesKey.DeleteSubKeyTree(_progId2, false);
                    classesKey.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 删除CLSID
        /// </summary>
        /// <param name="root"></param>
        private void DeleteClsidReg(RegistryKey root)
        {
            try
            {
                var classesKey = root.OpenSubKey("SOFTWARE\\Classes\\CLSID", true);
                if (classesKey != null)
                {
                    // Removes each CLSID's whole subtree; missing ones are ignored.
                    classesKey.DeleteSubKeyTree(_classId, false);
                    classesKey.DeleteSubKeyTree(_classId2, false);
                    classesKey.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 在父键下创建（或打开）子键，并关闭父键
        /// </summary>
        private static RegistryKey CreateSubKeyAndClose(RegistryKey parent, string subKey)
        {
            // Callers reassign their variable to the result, so each step down a path holds only
            // one handle; the key that was passed in must not be used after this call.
            using (parent)
            {
                return parent.CreateSubKey(subKey);
            }
        }
        /// <summary>
        /// 写入加载参数
        /// </summary>
        /// <param name="root"></param>
        private void WriteLoadReg(RegistryKey root)
        {
            try
            {
                // Walks from SOFTWARE\Microsoft down through Office and Excel to Addins, creating
                // missing levels and releasing each parent, then writes one add-in entry per
                // ProgID.
                var loadTypeKey = root.OpenSubKey("SOFTWARE\\Microsoft", true);
                loadTypeKey = CreateSubKeyAndClose(loadTypeKey, "Office");
                if (loadTypeKey == null)
                    return;
                loadTypeKey = CreateSubKeyAndClose(loadTypeKey, "Excel");
                if (loadTypeKey == null)
                    return;
                loadTypeKey = CreateSubKeyAndClose(loadTypeKey, "Addins");
                if (loadTypeKey == null)
                    return;
                var addinKey = loadTypeKey.CreateSubKey(_progId);
                if (addinKey == null)
                    return;
                // In this format "/" and ":" are the current culture's date and time separators,
                // so the stored text follows the machine's culture.
                addinKey.SetValue("CreatedAt", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                addinKey.SetValue("Description", "SuperWinner4WPS");
                addinKey.SetValue("FriendlyName", "SuperWinner Addin");
                // LoadBehavior 3 is the Office COM add-in setting for loaded and loading at
                // startup.
                addinKey.SetValue("LoadBehavior", 3);
                addinKey.Close();
                var addinKey2 = loadTypeKey.CreateSubKey(_progId2);
                if (addinKey2 == null)
                    return;
                addinKey2.SetValue("CreatedAt", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                addinKey2.SetValue("Description", "SuperWinner4WPS");
                addinKey2.SetValue("FriendlyName", "SuperWinner Addin 2");
                addinKey2.SetValue("LoadBehavior", 3);
                addinKey2.Close();
                loadTypeKey.Close();
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 删除加载参数（仅卸载时候使用）
        /// </summary>
        /// <param name="root"></param>
        private void DeleteLoadReg(RegistryKey root)
        {
            try
            {
                // Deletes only the two add-in entries, leaving the Addins key and any other
                // add-ins in place.
                var loadTypeKey = root.OpenSubKey("SOFTWARE\\Microsoft\\Office\\Excel\\Addins", true);
                if (loadTypeKey != null)
                {
                    loadTypeKey.DeleteSubKeyTree(_progId, false);
                    loadTypeKey.DeleteSubKeyTree(_progId2, false);
                    loadTypeKey.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 写入加载参数
        /// </summary>
        /// <param name="root"></param>
        private void WriteWpsReg(RegistryKey root)
        {
            try
            {
                // Writes only when the AddinsWL key already exists, since the key is never created
                // here; each ProgID becomes a value name with empty data.
                var loadTypeKey = root.OpenSubKey("SOFTWARE\\Kingsoft\\Office\\ET\\AddinsWL", true);
                if (loadTypeKey != null)
                {
                    loadTypeKey.SetValue(_progId, "");
                    loadTypeKey.SetValue(_progId2, "");
                    loadTypeKey.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 删除加载参数（仅卸载时候使用）
        /// </summary>
        /// <param name="root"></param>
        private void DeleteWpsReg(RegistryKey root)
        {
            try
            {
                var loadTypeKey = root.OpenSubKey("SOFTWARE\\Kingsoft\\Office\\ET\\AddinsWL",
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.WriteKey);
                if (loadTypeKey != null)
                {
                    // Passing false ignores values that are already absent.
                    loadTypeKey.DeleteValue(_progId, false);
                    loadTypeKey.DeleteValue(_progId2, false);
                    loadTypeKey.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// 删除部分注册表项
        /// </summary>
        /// <param name="root"></param>
        private void DeleteOtherAsmReg(RegistryKey root)
        {
            try
            {
                // Same CLSID removal as DeleteClsidReg, run before each RegAsm registration so
                // stale class entries do not remain after registering again.
                var classesKey = root.OpenSubKey("SOFTWARE\\Classes\\CLSID",
                    RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
                if (classesKey != null)
                {
                    classesKey.DeleteSubKeyTree(_classId, false);
                    classesKey.DeleteSubKeyTree(_classId2, false);
                    classesKey.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        ///     清理一些会影响SuperWinner加载的注册表项<br />
        ///     使用 Regasm
        /// </summary>
        private void RegAsm()
        {
            //清理残余的注册表项
            DeleteOtherAsmReg(Registry.LocalMachine);
            // Both HKLM views and HKCU are cleared before RegAsm writes fresh CLSID entries.
            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                DeleteOtherAsmReg(localKey);
            }
            DeleteOtherAsmReg(Registry.CurrentUser);

            // Prefers the .NET 4 RegAsm at the fixed v4.0.30319 folder under Framework, not
            // Framework64.
            var windPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            windPath = Path.Combine(windPath, "Microsoft.NET", "Framework", "v4.0.30319", "RegAsm.exe");
            if (!File.Exists(windPath))
            {
                windPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                windPath = Path.Combine(windPath, "Microsoft.NET", "Framework");
                if (!Directory.Exists(windPath))
                    return;
                // Fallback: takes the first v4.* subfolder, in enumeration order, that contains
                // RegAsm.exe. If none qualifies, windPath still names the Framework folder, which
                // fails the File.Exists check below and ends registration.
                var winDirInfo = new DirectoryInfo(windPath);
                foreach (var dir in winDirInfo.GetDirectories())
                {
                    if (dir.Name.StartsWith("v4."))
                    {
                        var tempPath = Path.Combine(dir.FullName, "RegAsm.exe");
                        if (File.Exists(tempPath))
                        {
                            windPath = tempPath;
                            break;
                        }
                    }
                }
            }
            if (!File.Exists(windPath))
                return;
            try
            {
                var path = Path.Combine(InstallPath, _dllName);
                if (!File.Exists(path))
                    return;
                var startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = windPath,
                    Arguments = $"\"{path}\" /codebase "
                };
                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    // Blocks until RegAsm exits so the following steps see its registry writes.
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// 反注册
        /// </summary>
        private void UnregAsm()
        {
            // Only the fixed v4.0.30319 RegAsm is tried here, without the folder scan RegAsm uses;
            // when it is absent, unregistration is skipped quietly.
            var windPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            windPath = Path.Combine(windPath, "Microsoft.NET", "Framework", "v4.0.30319", "RegAsm.exe");
            if (!File.Exists(windPath))
                return;
            try
            {
                var path = Path.Combine(InstallPath, _dllName);
                if (!File.Exists(path))
                    return;
                var startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = windPath,
                    Arguments = $" /u \"{path}\""
                };
                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// 显示Docer标签页
        /// </summary>
        public void ShowDocerTab()
        {
            try
            {
                // Sets docerTabShow to 1 only when the kdocerpage key already exists under HKCU;
                // HideDocerTab writes 0 in the same way.
                var currentUserKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Kingsoft\Office\6.0\plugins\kdocerpage", RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.WriteKey);
                if (currentUserKey != null)
                {
                    currentUserKey.SetValue("docerTabShow", 1);
                    currentUserKey.Close();
                }
                Registry.CurrentUser.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 隐藏Docer标签页
        /// </summary>
        public void HideDocerTab()
        {
            try
            {
                var currentUserKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Kingsoft\Office\6.0\plugins\kdocerpage", RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.WriteKey);
                if (currentUserKey != null)
                {
                    currentUserKey.SetValue("docerTabShow", 0);
                    currentUserKey.Close();
                }
                Registry.CurrentUser.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        ///<summary>SetRegistryAppComponentMode</summary>
        ///<param name="oldValue">Old Value</param>
        ///<param name="newValue">New Value</param>
        public static void SetAppComponentMode(string oldValue, string newValue)
        {
            // Local function: in the given HKCU view it reads AppComponentMode and replaces it
            // with newValue only when it equals oldValue exactly. It returns the value read before
            // any change, or empty or null when the key or value is absent or opening fails.
            string SetRegistryKey(RegistryView view)
            {
                string strValue = string.Empty;
                try
                {
                    using (var currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    {
                        // Requests read, set-value and subkey rights but no delete rights, which
                        // is enough to change one value.
                        var appSettingsKey = currentUserKey.OpenSubKey(WPS_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree,
                            RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                            RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions);

                        if (appSettingsKey != null)
                        {
                            strValue = appSettingsKey.GetValue("AppComponentMode")?.ToString();
                            if (strValue == oldValue)
                            {
                                appSettingsKey.SetValue("AppComponentMode", newValue);
                            }
                            appSettingsKey.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
                return strValue;
            }

            // The 32-bit view is tried only when the 64-bit read gave nothing. Example: if the
            // 64-bit view holds prome_independ, it becomes prome_fushion and the non-empty return
            // skips the 32-bit view. If the 64-bit view has no value, the 32-bit view is tried.
            var appComponentMode = SetRegistryKey(RegistryView.Registry64);
            if (string.IsNullOrEmpty(appComponentMode))
            {
                SetRegistryKey(RegistryView.Registry32);
            }
        }
    }
}
