/*
 * Registers and unregisters a managed COM add-in DLL and its helper classes by writing the
 * registry entries directly. The constructor fills two lists of class descriptors. Install,
 * Repair4Start and UnInstall walk those lists through private helpers. Each helper opens a
 * registry path, writes or deletes entries, and logs any exception instead of rethrowing. Install
 * first clears earlier registrations, then writes add-in load entries, ProgId keys and CLSID keys
 * in both the 32-bit and the default ClassesRoot view. A few public helpers change single host
 * settings on their own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using Microsoft.Win32;
using System.Reflection;

namespace Velnera.Utils
{
    /// <summary>
    /// 对SuperWinner的加载项注册，以及安装目录下的文件进行安装或修复，如果指定路径下不存在SuperWinner.dll,则不进行修复
    /// </summary>
    public class RepairSuperWinner : RepairInstall
    {
        /// <summary>
        /// Per-user settings path that SetAppComponentMode opens under both registry views.
        /// </summary>
        private const string WPS_KEY = @"Software\kingsoft\Office\6.0\wpsoffice\Application Settings";
        /// <summary>
        /// File name joined to InstallPath. Install and Repair4Start do nothing and return false
        /// when this file is absent.
        /// </summary>
        private readonly string _dllName = "SuperWinner.dll";
        /// <summary>
        /// Classes that are registered as load-on-startup add-ins (Addins and AddinsWL keys) as
        /// well as COM classes. Their old per-user and per-machine Classes entries are purged on
        /// install.
        /// </summary>
        private readonly List<RegClassInfo> _listSuperWinner = new List<RegClassInfo>();
        /// <summary>
        /// Classes that get only ProgId and CLSID registration, never add-in load entries.
        /// </summary>
        private readonly List<RegClassInfo> _listVelneRa = new List<RegClassInfo>();

        /// <summary>
        /// Fills the two lists: two add-in entry classes and seven more COM classes, nine in all.
        /// ClsId values keep their braces because they are used verbatim as subkey names under
        /// CLSID.
        /// </summary>
        public RepairSuperWinner()
        {
            var classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.RibbonScmNet",
                ProgId = "SuperWinner.Connect",
                ClsId = "{1D049D99-0DEF-46D2-8369-7B768D2BC1DC}"
            };
            _listSuperWinner.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.RibbonScmNet2",
                ProgId = "SuperWinner2.Connect",
                ClsId = "{6A854191-B40F-4DA7-8369-A1E53827AE29}"
            };
            _listSuperWinner.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.Cabinet.LdRtdServer4Cabinet",
                ProgId = "velnera.RtdServer.Cabinet",
                ClsId = "{3E48C04E-064A-3425-A32F-C876AEE7859F}"
            };
            _listVelneRa.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.Cabinet.TopicResult",
                ProgId = "velnera.RtdServer.Cabinet.TopicResult",
                ClsId = "{1E196363-0E0E-313B-8850-6D23D41FE7E8}"
            };
            _listVelneRa.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.RtdServer",
                ProgId = "velnera.RtdServer.NetworkPrice",
                ClsId = "{73305DB3-0058-4BDD-BF35-EED771AF8B14}"
            };
            _listVelneRa.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.TopicResult",
                ProgId = "velnera.RtdServer.NetworkPrice.TopicResult",
                ClsId = "{A904EEFB-A58E-3A2A-B6A7-BCD3FB6C415D}"
            };
            _listVelneRa.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.BrandReplace.RtdServer4BrandReplace",
                ProgId = "velnera.RtdServer.BrandReplace",
                ClsId = "{67637F24-AF8E-420F-AFA8-419DF680C030}"
            };
            _listVelneRa.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.BrandReplace.TopicResult",
                ProgId = "velnera.RtdServer.BrandReplace.TopicResult",
                ClsId = "{44F6C3B9-4F70-485D-AE18-562C167E329E}"
            };
            _listVelneRa.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.RtdServerImport",
                ProgId = "velnera.RtdServer.Import",
                ClsId = "{6F719F01-2617-4085-A564-82DA4C44E194}"
            };
            _listVelneRa.Add(classInfo);
            classInfo = new RegClassInfo()
            {
                ClassName = "SuperWinner.UserControl1",
                ProgId = "SuperWinner.UserControl1",
                ClsId = "{7EEB1DCE-3EB0-3848-AF51-37164E8484DD}"
            };
            _listVelneRa.Add(classInfo);
        }

        #region 安装、修复、卸载程序

        /// <summary>
        /// 对SuperWinner的加载项注册，以及安装目录下的文件进行安装，如果指定路径下不存在SuperWinner.dll,则不进行修复
        /// </summary>
        /// <returns>初始化成功则返回True，否则返回False</returns>
        public override bool Install()
        {
            // Guard: without the DLL nothing is cleaned or written. This keeps a broken install
            // from losing its existing registration.
            if (!File.Exists(Path.Combine(InstallPath, _dllName)))
            {
                return false;
            }
            // Old registrations are removed before new ones are written, so leftover keys from an
            // earlier build cannot shadow the fresh ones. The deletes cover only the two add-in
            // classes, in both the CurrentUser and LocalMachine Classes branches.
            UnregAsm4Old();
            DeleteProgIdReg4Old(Registry.CurrentUser);
            DeleteProgIdReg4Old(Registry.LocalMachine);
            DeleteClsidReg4Old(Registry.CurrentUser);
            DeleteClsidReg4Old(Registry.LocalMachine);

            WriteLoadReg(Registry.CurrentUser);
            WriteWpsReg(Registry.CurrentUser);
            WriteProgId2Root();
            // The 32-bit view is written explicitly and then the default view, which follows the
            // process bitness. This way both 32-bit and 64-bit hosts can find the CLSIDs; on a
            // 32-bit process both calls hit the same keys.
            var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            RegAsmClassesRoot(classes, Path.Combine(InstallPath, _dllName));
            RegAsmClassesRoot(Registry.ClassesRoot, Path.Combine(InstallPath, _dllName));

            DisableKingSoftAddin();
            DisableHeighDpi();
            DelStartInfo();
            DelFirstFlag();
            DelLdExternal();
            DelCache();
            DelCustomReport();
            ChangeEvn4Xp();
            AddFormula4Xml();
            AddReg4Dwg();
            EnableFips4GetMd5();
            CompatibilityOldStart();
            SetAppComponentMode("prome_independ", "prome_fushion");
            WriteInstallPath("SuperWinner", "SuperWinner成套报价软件WPS版");
            // Returns true once the DLL exists, even if individual steps failed, because every
            // helper catches and logs its own exceptions.
            return true;
        }

        /// <summary>
        ///修复WPS注册表启动，主要用在强制启动程序能进行。
        /// </summary>
        /// <returns></returns>
        public override bool Repair4Start()
        {
            // Minimal re-registration: only the add-in load entries and the CLSID keys are
            // rewritten. The cleanup and the ProgId keys of Install are skipped.
            if (!File.Exists(Path.Combine(InstallPath, _dllName)))
            {
                return false;
            }
            WriteLoadReg(Registry.CurrentUser);
            var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            RegAsmClassesRoot(classes, Path.Combine(InstallPath, _dllName));
            RegAsmClassesRoot(Registry.ClassesRoot, Path.Combine(InstallPath, _dllName));
            return true;
        }

        /// <summary>
        /// 对SuperWinner的加载项注册，以及安装目录下的文件进行卸载
        /// </summary>
        /// <returns>卸载成功则返回True，否则返回False</returns>
        public override bool UnInstall()
        {
            // Mirrors Install in reverse order: RegAsm unregistration, load entries, the
            // allow-list, ProgId keys, then CLSID keys in both views. It always returns true, and
            // unlike Install it does not first check for the DLL.
            UnregAsm4Old();
            DeleteLoadReg(Registry.CurrentUser);
            DeleteWpsReg(Registry.CurrentUser);
            DeleteProgId2Root();
            UnregAsmClassesRoot(Registry.ClassesRoot);
            var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            UnregAsmClassesRoot(classes);
            DelDisableHeighDpi();
            DelCustomReport();
            DeleteInstallPath("SuperWinner");
            return true;
        }
        #endregion

        #region 注册表修复

        /// <summary>
        /// Shared by all instances and by the static SetAppComponentMode. The DisableKingSoftAddin
        /// methods log through the base class logger instead.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(RepairSuperWinner));

        /// <summary>
        /// 在父键下创建（或打开）子键，并关闭父键
        /// </summary>
        private static RegistryKey CreateSubKeyAndClose(RegistryKey parent, string subKey)
        {
            // Disposing the parent keeps only one handle open while the callers walk down a path
            // one level at a time. If the parent is null, CreateSubKey throws
            // NullReferenceException, which the callers' catch blocks log.
            using (parent)
            {
                return parent.CreateSubKey(subKey);
            }
        }

        private void WriteLoadReg(RegistryKey root)
        {
            try
            {
                // Builds root\SOFTWARE\Microsoft\Office\Excel\Addins level by level. Missing
                // levels are created; a missing SOFTWARE\Microsoft ends up in the catch block.
                var hkeyComIntro = root.OpenSubKey("SOFTWARE\\Microsoft", true);
                hkeyComIntro = CreateSubKeyAndClose(hkeyComIntro, "Office");
                if (hkeyComIntro == null)
                {
                    return;
                }
                hkeyComIntro = CreateSubKeyAndClose(hkeyComIntro, "Excel");
                if (hkeyComIntro == null)
                {
                    return;
                }
                hkeyComIntro = CreateSubKeyAndClose(hkeyComIntro, "Addins");
                if (hkeyComIntro == null)
                {
                    return;
                }
                // One timestamp is shared by all entries written in this call, for example
                // "2024/01/31 09:05:00" for both ProgIds.
                var time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                foreach (var i in _listSuperWinner)
                {
                    var hkeyComName = hkeyComIntro.CreateSubKey(i.ProgId);
                    if (hkeyComName == null)
                    {
                        continue;
                    }
                    hkeyComName.SetValue("CreatedAt", time);
                    hkeyComName.SetValue("Description", "SuperWinner4WPS");
                    hkeyComName.SetValue("FriendlyName", "SuperWinner Addin");
                    // LoadBehavior 3 requests loading at host startup. The same value is what
                    // DisableKingSoftAddin looks for when switching other add-ins off.
                    hkeyComName.SetValue("LoadBehavior", 3);
                    hkeyComName.Close();
                }
                hkeyComIntro.Close();
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void DeleteLoadReg(RegistryKey root)
        {
            try
            {
                var hkeyComIntro =
                    root.OpenSubKey(
                        "SOFTWARE\\Microsoft\\Office\\Excel\\Addins", true);
                if (hkeyComIntro != null)
                {
                    foreach (var i in _listSuperWinner)
                    {
                        // The false argument makes a missing ProgId key a no-op instead of an
                        // ArgumentException, so uninstalling twice is harmless.
                        hkeyComIntro.DeleteSubKeyTree(i.ProgId,false);
                    }
                    hkeyComIntro.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void WriteWpsReg(RegistryKey root)
        {
            try
            {
                // Walks SOFTWARE\Kingsoft\Office\ET\AddinsWL with the same create-and-close chain
                // as WriteLoadReg.
                var hkeyComIntro = root.OpenSubKey("SOFTWARE", true);
                hkeyComIntro = CreateSubKeyAndClose(hkeyComIntro, "Kingsoft");
                if (hkeyComIntro == null)
                {
                    return;
                }
                hkeyComIntro = CreateSubKeyAndClose(hkeyComIntro, "Office");
                if (hkeyComIntro == null)
                {
                    return;
                }
                hkeyComIntro = CreateSubKeyAndClose(hkeyComIntro, "ET");
                if (hkeyComIntro == null)
                {
                    return;
                }
                hkeyComIntro = CreateSubKeyAndClose(hkeyComIntro, "AddinsWL");
                if (hkeyComIntro == null)
                {
                    return;
                }
                foreach (var i in _listSuperWinner)
                {
                    // Only the presence of each ProgId as a value name is recorded; the data is an
                    // empty string.
                    hkeyComIntro.SetValue(i.ProgId, "");
                }
                hkeyComIntro.Close();
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void DeleteWpsReg(RegistryKey root)
        {
            try
            {
                var hkeyComIntro =
                    root.OpenSubKey(
                        "SOFTWARE\\Kingsoft\\Office\\ET\\AddinsWL", true);
                if (hkeyComIntro != null)
                {
                    foreach (var i in _listSuperWinner)
                    {
                        // throwOnMissingValue false lets absent entries pass silently.
                        hkeyComIntro.DeleteValue(i.ProgId, false);
                    }
                    hkeyComIntro.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
               _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void DeleteProgIdReg4Old(RegistryKey root)
        {
            try
            {
                // Clears SOFTWARE\Classes\<ProgId> in the given hive for the two add-in classes
                // only. Called for both CurrentUser and LocalMachine.
                var hkeyComIntro = root.OpenSubKey("SOFTWARE\\Classes", true);
                if (hkeyComIntro != null)
                {
                    foreach (var i in _listSuperWinner)
                    {
                        hkeyComIntro.DeleteSubKeyTree(i.ProgId,false);
                    }
                    hkeyComIntro.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void DeleteClsidReg4Old(RegistryKey root)
        {
            try
            {
                // Same cleanup keyed by CLSID under SOFTWARE\Classes\CLSID.
                var hkeyComIntro =
                    root.OpenSubKey("SOFTWARE\\Classes\\CLSID", true);
                if (hkeyComIntro != null)
                {
                    foreach (var i in _listSuperWinner)
                    {
                        hkeyComIntro.DeleteSubKeyTree(i.ClsId,false);
                    }
                    hkeyComIntro.Close();
                }
                root.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void UnregAsm4Old()
        {
            // Looks only for the 32-bit v4.0.30319 Framework RegAsm under the Windows folder.
            // Silently does nothing when it or the DLL is missing.
            var winFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            winFolder = Path.Combine(winFolder, "Microsoft.NET", "Framework", "v4.0.30319", "RegAsm.exe");
            if (!File.Exists(winFolder))
            {
                return;
            }
            try
            {
                var dllPath = Path.Combine(InstallPath, _dllName);
                if (!File.Exists(dllPath))
                {
                    return;
                }
                // Runs "RegAsm /u" hidden and blocks until it exits. Its exit code is not checked,
                // and exceptions are logged but not printed.
                var startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = winFolder,
                    Arguments = " /u \"" + dllPath + "\""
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

        private void WriteProgId2Root()
        {
            try
            {
                // Union keeps all nine entries: RegClassInfo does not override equality, so
                // distinct objects are never merged. The order is the add-in list first, then the
                // others.
                foreach (var classInfo in _listSuperWinner.Union(_listVelneRa))
                {
                    var reg = Registry.ClassesRoot.CreateSubKey(classInfo.ProgId);
                    // The ProgId key's default value holds the class name, and its CLSID subkey's
                    // default value holds the ClsId. Together these map ProgId to CLSID.
                    reg.SetValue("", classInfo.ClassName);
                    reg = CreateSubKeyAndClose(reg, "CLSID");
                    if (reg == null)
                    {
                        continue;
                    }
                    reg.SetValue("", classInfo.ClsId);
                    reg.Close();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void DeleteProgId2Root()
        {
            try
            {
                foreach (var classInfo in _listSuperWinner.Union(_listVelneRa))
                {
                    // Deletes the whole ProgId tree, including the CLSID subkey written above;
                    // absent keys are ignored.
                    Registry.ClassesRoot.DeleteSubKeyTree(classInfo.ProgId, false);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        private void RegAsmClassesRoot(RegistryKey root, string file)
        {
            var path = Path.Combine(InstallPath, file);
            if (!File.Exists(path))
            {
                return;
            }
            // The assembly is loaded only to read its identity; the values below are written for
            // every class. Assembly.LoadFile throws on a file that is not a valid assembly, and
            // nothing in this method catches that, so the exception reaches Install.
            var asm = Assembly.LoadFile(path);
            var asmName = asm.GetName();
            var fullName = asmName.FullName;
            var version = asmName.Version.ToString();
            var codeBase = asmName.CodeBase;
            var runtimeVersion = asm.ImageRuntimeVersion;
            // Each class has its own try block, so one failing CLSID does not stop the rest from
            // being registered.
            foreach (var classInfo in _listSuperWinner.Union(_listVelneRa))
            {
                try
                {
                    // CLSID is reopened on every pass and closed at the end of the pass. An
                    // exception mid-pass leaves that iteration's handles to the garbage collector.
                    var hkeyCom = root.OpenSubKey("CLSID", true);
                    if (hkeyCom == null)
                    {
                        continue;
                    }
                    var classReg = hkeyCom.CreateSubKey(classInfo.ClsId);
                    classReg.SetValue("", classInfo.ProgId);
                    var hkeyInstallCat = classReg.CreateSubKey("Implemented Categories");
                    hkeyInstallCat.CreateSubKey("{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}");
                    hkeyInstallCat.Close();
                    var hkeyInProcServer = classReg.CreateSubKey("InprocServer32");
                    // The default server is mscoree.dll, with Assembly, Class, CodeBase and
                    // RuntimeVersion telling the runtime which managed type to create.
                    // ThreadingModel Both allows both apartment kinds.
                    hkeyInProcServer.SetValue("", "mscoree.dll");
                    hkeyInProcServer.SetValue("Assembly", fullName);
                    hkeyInProcServer.SetValue("Class", classInfo.ClassName);
                    hkeyInProcServer.SetValue("CodeBase", codeBase);
                    hkeyInProcServer.SetValue("RuntimeVersion", runtimeVersion);
                    hkeyInProcServer.SetValue("ThreadingModel", "Both");

                    //prune invalid version value in inprocserver32 registry key, otherwise vsto will try to load invalid dll version.
                    foreach (string versionName in hkeyInProcServer.GetSubKeyNames())
                    {
                        if (!version.Equals(versionName))
                        {
                            hkeyInProcServer.DeleteSubKeyTree(versionName,false);
                        }
                    }
                    var hkeyVersion = hkeyInProcServer.CreateSubKey(version);
                    hkeyVersion.SetValue("Assembly", fullName);
                    hkeyVersion.SetValue("Class", classInfo.ClassName);
                    hkeyVersion.SetValue("CodeBase", codeBase);
                    hkeyVersion.SetValue("RuntimeVersion", runtimeVersion);
                    hkeyVersion.Close();
                    hkeyInProcServer.Close();
                    // The ProgId subkey closes the loop back to the key written by
                    // WriteProgId2Root.
                    var hkeyProgId = classReg.CreateSubKey("ProgId");
                    hkeyProgId.SetValue("", classInfo.ProgId);
                    hkeyProgId.Close();
                    classReg.Close();

                    hkeyCom.Close();

                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
            }
        }


        private void UnregAsmClassesRoot(RegistryKey root)
        {
            try
            {
                // Removes the CLSID trees of all nine classes from the given view; a missing CLSID
                // key ends the method early.
                var classReg = root.OpenSubKey("CLSID", true);
                if (classReg == null)
                {
                    return;
                }
                foreach (var classInfo in _listSuperWinner.Union(_listVelneRa))
                {
                    classReg.DeleteSubKeyTree(classInfo.ClsId,false);
                }
                classReg.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        #endregion

        #region 提供API功能

        /// <summary>
        /// Only updates an existing kdocerpage key; it does not create one. docerTabShow 1 here, 0
        /// in HideDocerTab.
        /// </summary>
        public void ShowDocerTab()
        {
            try
            {
                var config =
                    Registry.CurrentUser.OpenSubKey("SOFTWARE\\Kingsoft\\Office\\6.0\\plugins\\kdocerpage", true);
                if (config != null)
                {
                    config.SetValue("docerTabShow", 1);
                    config.Close();
                }
                Registry.CurrentUser.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                Console.WriteLine(ex.Message);
            }
        }

        public void HideDocerTab()
        {
            try
            {
                var config =
                    Registry.CurrentUser.OpenSubKey("SOFTWARE\\Kingsoft\\Office\\6.0\\plugins\\kdocerpage", true);
                if (config != null)
                {
                    config.SetValue("docerTabShow", 0);
                    config.Close();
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
        /// Replaces AppComponentMode only when its current value equals oldValue; other values are
        /// left untouched.
        /// </summary>
        public static void SetAppComponentMode(string oldValue, string newValue)
        {
            // Returns the value found before any change. It is empty when the key or value is
            // absent or an exception occurred.
            string SetRegistryKey(RegistryView view)
            {
                string returnValue = string.Empty;
                try
                {
                    using (var currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    {
                        var key = currentUserKey.OpenSubKey(WPS_KEY, true);
                        if (key != null)
                        {
                            returnValue = key.GetValue("AppComponentMode")?.ToString();
                            if (returnValue == oldValue)
                            {
                                key.SetValue("AppComponentMode", newValue);
                            }
                            key.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }

                return returnValue;
            }
            // The 32-bit view is tried only when the 64-bit view yielded nothing. Example: a
            // 64-bit value of "prome_independ" is switched and returned, so the 32-bit view is
            // skipped.
            if (string.IsNullOrEmpty(SetRegistryKey(RegistryView.Registry64)))
            {
                SetRegistryKey(RegistryView.Registry32);
            }
        }

        private void DisableKingSoftAddin()
        {
            try
            {
                // Runs the same check in three places: CurrentUser, LocalMachine in the default
                // view, and LocalMachine in the 32-bit view.
                DisableKingSoftAddin(Registry.CurrentUser);
                DisableKingSoftAddin(Registry.LocalMachine);
                var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                DisableKingSoftAddin(localMachine32);
            }
            catch (Exception ex)
            {
                RepairInstall.log.Error(ex);
            }
        }

        private void DisableKingSoftAddin(RegistryKey root)
        {
            try
            {
                var hkeyComIntro =
                    root.OpenSubKey("SOFTWARE\\Microsoft\\Office\\Excel\\Addins", true);
                if (hkeyComIntro == null)
                {
                    return;
                }
                foreach (var i in hkeyComIntro.GetSubKeyNames())
                {
                    // Names are compared lower-cased, so any casing of the two component names
                    // matches.
                    if (i.ToLower() == "KisOfficeAddin.Component".ToLower() ||
                        i.ToLower() == "KMSO2PdfPlugins.Component".ToLower())
                    {
                        var listHkey = hkeyComIntro.OpenSubKey(i, true);
                        // Only an add-in currently set to load at startup ("3") is switched to 0.
                        // Other LoadBehavior values and missing values are left as they are.
                        if (listHkey.GetValue("LoadBehavior")?.ToString() == "3")
                        {
                            listHkey.SetValue("LoadBehavior", 0);
                        }
                        listHkey.Close();
                    }
                }
                hkeyComIntro.Close();
                root.Close();
            }
            catch (Exception ex)
            {
                RepairInstall.log.Error(ex);
            }
        }

        #endregion

        /// <summary>
        /// Describes one COM class. ClassName is the managed type name written as Class and as the
        /// ProgId default value. ProgId and ClsId become registry key names.
        /// </summary>
        public class RegClassInfo
        {
            public string ClassName
            {
                get;
                set;
            }

            public string ProgId
            {
                get;
                set;
            }

            public string ClsId
            {
                get;
                set;
            }
        }
    }
}
