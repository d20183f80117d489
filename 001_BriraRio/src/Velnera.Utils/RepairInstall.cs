/*
 * Base class for install, uninstall and repair helpers. Derived classes must implement Install and
 * UnInstall, and may override the Repair4Start and ManualRepair hooks, which succeed by default.
 * The protected and static helpers all work against the cached InstallPath. They rename or copy
 * files next to the executing assembly, write or delete registry values (per-executable
 * compatibility layers, a MIME content type, install-path keys under SOFTWARE\VelneRa, the FIPS
 * policy flag), delete cache and marker files, and add a formula group entry to FormulaGroup.xml
 * files. Nearly every helper swallows all exceptions and returns nothing, so a caller cannot tell
 * whether a step took effect.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;

namespace Velnera.Utils
{
    /// <summary>
    /// Holds no instance state; the empty virtual Dispose(bool) is only a hook for derived classes
    /// to release their own resources.
    /// </summary>
    public abstract class RepairInstall : IDisposable
    {
        /// <summary>
        /// 修复日志
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(RepairInstall));

        #region  INSTALLPATH

        /// <summary>
        /// 返回启动程序路径，最后不带“\”
        /// </summary>
        internal static string InstallPath
        {
            get
            {
                // The empty-string initial value marks the path as not yet resolved, so the lookup
                // runs once and the result is cached in the static field for every later read.
                if (string.IsNullOrEmpty(_installPath))
                {
                    // Location is empty for an assembly loaded from a byte array, which is why the
                    // AppDomain base directory is the fallback.
                    string installpath = Assembly.GetExecutingAssembly().Location;
                    if (string.IsNullOrEmpty(installpath))
                    {
                        installpath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    }
                    else
                    {
                        // GetDirectoryName strips the file name without leaving a trailing
                        // separator, e.g. C:\App\Velnera.Utils.dll becomes C:\App; the
                        // ApplicationBase fallback is stored as it is.
                        installpath = Path.GetDirectoryName(installpath);
                    }

                    _installPath = installpath;
                }

                return _installPath;
            }
        }

        private static string _installPath = "";

        #endregion

        #region IDisposable 成员

        public void Dispose()
        {
            // Routes to the virtual overload so a derived class can clean up; SuppressFinalize
            // then skips finalization for any derived class that declares a finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放内存
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion


        #region 补全环境

        /// <summary>
        /// 补全环境
        /// </summary>
        /// <returns>异常，返回为false</returns>
        public abstract bool Install();


        /// <summary>
        /// 卸载补全环境
        /// </summary>
        /// <returns></returns>
        public abstract bool UnInstall();

        #endregion

        #region 每次启动前的修复

        /// <summary>
        /// 启动前修复
        /// </summary>
        /// <returns></returns>
        public virtual bool Repair4Start()
        {
            // Default: no start-up repair is needed, and success is reported.
            return true;
        }

        /// <summary>
        /// 手动调用修复功能
        /// </summary>
        /// <returns></returns>
        public virtual bool ManualRepair(string excelExePath, string excelVersion)
        {
            // The default implementation ignores both arguments and reports success.
            return true;
        }

        /// <summary>
        /// 判断是否win7或以上系统
        /// </summary>
        public bool IsWin7System
        {
            // Major version 6 starts at Windows Vista (6.0), so Vista also yields true here, as do
            // 6.1 and any later NT version.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }


        /// <summary>
        /// 针对XP系统修改环境变量
        /// </summary>
        public void ChangeEvn4Xp()
        {
            try
            {
                // Runs only on NT versions below 6 or on non-NT platforms.
                if (!IsWin7System)
                {

                    //修改系统程序列表，采用xp版本niu程序启动
                    string xpFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "velnera.base.NetDimension.NanUI.XP.dll");

                    string nanFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "velnera.base.NetDimension.NanUI.dll");

                    // The XP build replaces the regular DLL by a rename, so after one successful
                    // run the XP file is gone and later calls change nothing.
                    if (File.Exists(xpFileName))
                    {
                        if (File.Exists(nanFileName))
                        {
                            // File.Move throws if the destination exists, so the regular DLL is
                            // deleted first.
                            File.Delete(nanFileName);
                        }

                        File.Move(xpFileName, nanFileName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 实现向前兼容功能
        /// </summary>
        public void CompatibilityOldStart()
        {
            try
            {
                //检查ExWinner.exe并复制文件ExWinner.exe到ExaWinner.exe
                string newPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ExWinner.exe");

                // velnera.ExWinner.exe is the source; ExWinner.exe in the same folder is the copy
                // kept in sync with it.
                string strPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "velnera.ExWinner.exe");

                // With no source file there is nothing to mirror, and an existing copy is left as
                // it is.
                if (!File.Exists(strPath))
                {
                    return;
                }

                if (!File.Exists(newPath))
                {
                    // A first copy needs no version comparison.
                    File.Copy(strPath, newPath);
                    return;
                }

                FileVersionInfo copyInfo = FileVersionInfo.GetVersionInfo(newPath);
                FileVersionInfo sourceInfo = FileVersionInfo.GetVersionInfo(strPath);

                // Any ProductVersion string difference triggers an overwrite, including an older
                // source: a copy at 1.2.0 and a source at 1.1.0 still make the copy 1.1.0.
                if (copyInfo.ProductVersion != sourceInfo.ProductVersion)
                {
                    File.Copy(strPath, newPath, true);
                }
            }
            catch (Exception)
            {

            }
        }
        #endregion

        /// <summary>
        /// 禁用高分辨率
        /// </summary>
        public static void DisableHeighDpi()
        {
            try
            {
                RegistryKey currentUser = Registry.CurrentUser;
                // The per-user AppCompatFlags\Layers key stores compatibility settings as values
                // named by an executable's full path.
                RegistryKey layersKey = currentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);

                if (layersKey == null)
                {
                    layersKey = currentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                }

                // Still null means the key could neither be opened nor created, so nothing is
                // written.
                if (layersKey == null)
                {
                    Registry.CurrentUser.Close();
                    return;
                }


                // The three subprocess executables whose compatibility values are set; the third
                // sits in the DwgGrillTool subfolder.
                string basePath = Path.Combine(InstallPath, "velnera.base.BrowserSubprocess.exe");

                string basePath64 = Path.Combine(InstallPath, "velnera.base.BrowserSubprocess64.exe");

                string dwgGrillToolPath = Path.Combine(InstallPath, "DwgGrillTool", "velnera.base.BrowserSubprocess.exe");

                string highDpiFlag = "HIGHDPIAWARE";
                // From version 6.2 the flag gets a "~ " prefix, e.g. 6.1 writes "HIGHDPIAWARE" and
                // 6.3 writes "~ HIGHDPIAWARE".
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2))
                {
                    highDpiFlag = "~ HIGHDPIAWARE";
                }

                // A value is written only for an executable that exists, so a missing subfolder
                // produces no entry for it.
                if (File.Exists(basePath))
                {
                    layersKey.SetValue(basePath, highDpiFlag);
                }

                if (File.Exists(basePath64))
                {
                    layersKey.SetValue(basePath64, highDpiFlag);
                }

                if (File.Exists(dwgGrillToolPath))
                {
                    layersKey.SetValue(dwgGrillToolPath, highDpiFlag);
                }
                layersKey.Close();
                layersKey.Dispose();
                Registry.LocalMachine.Close();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 删除禁用高分辨率
        /// </summary>
        public static void DelDisableHeighDpi()
        {
            try
            {
                RegistryKey currentUser = Registry.CurrentUser;
                RegistryKey layersKey = currentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);

                // The key is not created here, because with no key there are no values to remove.
                if (layersKey == null)
                {
                    Registry.CurrentUser.Close();
                    return;
                }


                string basePath = Path.Combine(InstallPath, "velnera.base.BrowserSubprocess.exe");

                string basePath64 = Path.Combine(InstallPath, "velnera.base.BrowserSubprocess64.exe");

                string dwgGrillToolPath = Path.Combine(InstallPath, "DwgGrillTool", "velnera.base.BrowserSubprocess.exe");


                // throwOnMissingValue false ignores absent values, so this runs without error even
                // if DisableHeighDpi never ran or only some executables existed.
                layersKey.DeleteValue(basePath, false);
                layersKey.DeleteValue(basePath64, false);
                layersKey.DeleteValue(dwgGrillToolPath, false);

                layersKey.Close();
                layersKey.Dispose();
                Registry.LocalMachine.Close();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Ensures HKCR\MIME\Database\Content Type\application/x-autocad exists with Extension
        /// ".dwg", creating each missing parent level in order from MIME downward.
        /// </summary>
        public static void AddReg4Dwg()
        {
            try
            {
                string objectName = @"MIME";

                // ExecuteKey rights only allow reading, which is enough to test whether the key
                // exists; a missing key is created with a writable handle.
                RegistryKey rKey = Registry.ClassesRoot.OpenSubKey(objectName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (rKey == null)
                {
                    rKey = Registry.ClassesRoot.CreateSubKey(objectName);
                }
                rKey.Close();

                objectName = @"MIME\Database";
                rKey = Registry.ClassesRoot.OpenSubKey(objectName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (rKey == null)
                {
                    rKey = Registry.ClassesRoot.CreateSubKey(objectName);
                }
                rKey.Close();


                objectName = @"MIME\Database\Content Type";
                rKey = Registry.ClassesRoot.OpenSubKey(objectName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (rKey == null)
                {
                    rKey = Registry.ClassesRoot.CreateSubKey(objectName);
                }
                rKey.Close();


                objectName = @"MIME\Database\Content Type\application/x-autocad";
                rKey = Registry.ClassesRoot.OpenSubKey(objectName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (rKey == null)
                {
                    rKey = Registry.ClassesRoot.CreateSubKey(objectName);
                    // The handle from CreateSubKey is writable, so a new key gets its Extension at
                    // once.
                    rKey.SetValue("Extension", ".dwg");
                }
                else if (rKey.GetValue("Extension") == null || rKey.GetValue("Extension").ToString().ToLower() != ".dwg")
                {
                    // The existing key was opened read-only, so it is closed and reopened with
                    // WriteKey before SetValue. The check ignores case, so an existing ".DWG" is
                    // left untouched.
                    rKey.Close();
                    rKey = Registry.ClassesRoot.OpenSubKey(objectName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);

                    rKey.SetValue("Extension", ".dwg");
                }
                rKey.Close();
            }
            catch (Exception)
            {

            }
        }

        #region 写入INSTALLPATH

        /// <summary>
        /// 写入安装路径
        /// </summary>
        public void WriteInstallPath(string keyName, string description)
        {
            try
            {
                // Writes to HKCU, to HKLM in the process's default view, and to HKLM's 32-bit
                // view. In a 32-bit process the last two are the same key, and the equality check
                // makes the second write a no-op.
                WriteInstallPath(Registry.CurrentUser, keyName, description);
                WriteInstallPath(Registry.LocalMachine, keyName, description);

                RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                WriteInstallPath(root, keyName, description);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 写入安装路径
        /// </summary>
        /// <param name="root">写入到哪个地方</param>
        private void WriteInstallPath(RegistryKey root, string keyName, string description)
        {
            if (root == null)
                return;

            // Separators are normalised and trailing ones trimmed, e.g. "C:/App/" is stored as
            // "C:\App".
            string writeInstallPath = InstallPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

            // Without write access to SOFTWARE this throws, and the public overload's catch then
            // skips any hives not yet written.
            RegistryKey software = root.OpenSubKey(@"SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
            if (software != null)
            {
                RegistryKey velneRa = software.OpenSubKey("VelneRa", true);
                if (velneRa == null)
                {
                    velneRa = software.CreateSubKey("VelneRa", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                // Creates SOFTWARE\VelneRa\<keyName> level by level when it is absent.
                RegistryKey key = velneRa.OpenSubKey(keyName, true);
                if (key == null)
                {
                    key = velneRa.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                object value = key.GetValue("INSTALLPATH");
                if (value != null)
                {
                    // The comparison ignores case, slash direction, surrounding spaces and
                    // trailing separators: a stored "c:/app\" matches "C:\App", so neither value
                    // is rewritten and the Description stays as it was.
                    if (writeInstallPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar) != value.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                    {
                        key.SetValue("Description", description);
                        key.SetValue("INSTALLPATH", writeInstallPath);
                    }
                }
                else
                {
                    // With no INSTALLPATH yet, both Description and INSTALLPATH are written.
                    key.SetValue("Description", description);
                    key.SetValue("INSTALLPATH", writeInstallPath);
                }

                key.Close();
                velneRa.Close();
                software.Close();
                software.Dispose();
            }

            root.Close();
        }

        /// <summary>
        /// 删除注册表 keyName
        /// </summary>
        /// <param name="keyName">keyName</param>
        public void DeleteInstallPath(string keyName)
        {
            try
            {
                // Removes the key from the same three hive views that WriteInstallPath writes to.
                DeleteInstallPath(Registry.CurrentUser, keyName);
                DeleteInstallPath(Registry.LocalMachine, keyName);

                RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                DeleteInstallPath(root, keyName);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 删除注册表 keyName
        /// </summary>
        /// <param name="root">位置</param>
        /// <param name="keyName">KeyName</param>
        private void DeleteInstallPath(RegistryKey root, string keyName)
        {
            if (root == null)
                return;

            RegistryKey software = root.OpenSubKey(@"SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
            if (software != null)
            {
                RegistryKey velneRa = software.OpenSubKey("VelneRa", true);
                if (velneRa != null)
                {
                    // DeleteSubKeyTree with false does not throw for an absent key and removes the
                    // whole subtree with its values; the VelneRa key itself remains.
                    velneRa.DeleteSubKeyTree(keyName, false);
                    velneRa.Close();
                }

                software.Close();
                software.Dispose();
            }
            root.Close();
        }

        #endregion

        /// <summary>
        /// 支持FIPS加密方式（用于在winAFIPS模式下程序获取md5得到原值）
        /// </summary>
        public static void EnableFips4GetMd5()
        {
            try
            {
                RegistryKey pregKey = Registry.LocalMachine;
                // Writing under HKLM\SYSTEM usually needs administrator rights; a denial throws
                // and is silently swallowed.
                RegistryKey regKey = pregKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (regKey != null)
                {
                    object value = regKey.GetValue("Enabled");
                    // Any value other than "0", or no value at all, is replaced by the DWORD 0,
                    // turning off FIPS-only enforcement so that non-validated hash implementations
                    // such as MD5 are not rejected.
                    if (value == null || value.ToString() != "0")
                    {
                        regKey.SetValue("Enabled", 0);
                    }
                    regKey.Close();
                    regKey.Dispose();
                }
                pregKey.Close();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 删除启动信息
        /// </summary>
        protected void DelStartInfo()
        {
            // Each file deletion has its own try, so a locked or protected file is skipped without
            // throwing.
            void DelFile(string file)
            {
                try
                {
                    string startTxtPath = Path.Combine(InstallPath, file);
                    if (File.Exists(startTxtPath))
                    {
                        File.Delete(startTxtPath);
                    }
                }
                catch (Exception)
                {
                    //ignore
                }
            }
            DelFile("start.txt");
        }

        /// <summary>
        /// 删除缓存
        /// </summary>
        protected void DelCache()
        {
            try
            {
                string cachePath = Path.Combine(InstallPath, "Cache");
                if (Directory.Exists(cachePath))
                {
                    // The recursive delete removes the whole Cache tree; a failure partway through
                    // leaves the remaining entries in place.
                    Directory.Delete(cachePath, true);
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// 删除首次打开标记文件
        /// </summary>
        protected void DelFirstFlag()
        {
            try
            {
                // The marker is a file named IsFirst with no extension, directly in the install
                // folder.
                string firstFilePath = Path.Combine(InstallPath, "IsFirst");
                if (File.Exists(firstFilePath))
                {
                    File.Delete(firstFilePath);
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// Deletes three fixed report and template files; the local function catches errors per
        /// file, so one failure does not stop the others.
        /// </summary>
        protected void DelCustomReport()
        {
            void DelFile(string file)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception)
                {
                    //ignore
                }
            }

            DelFile(Path.Combine(InstallPath, "甲方报表(valrivik).xlsx"));
            DelFile(Path.Combine(InstallPath, "ExcelTemplate", "QUALATIA_Model.xlsx"));
            DelFile(Path.Combine(InstallPath, "ExcelTemplate", "QUALATIA_NoModel.xlsx"));
        }

        /// <summary>
        /// 删除LdExternal目录（启动时由LdExternal重新释放）
        /// </summary>
        protected void DelLdExternal()
        {
            try
            {
                string ldExternalPath = Path.Combine(InstallPath, "LdExternal");
                if (Directory.Exists(ldExternalPath))
                {
                    // Deletes the whole directory tree; the summary notes it is recreated on
                    // start-up.
                    Directory.Delete(ldExternalPath, true);
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// Patches the shared ProjectFeeXml folder first, then every ProjectFeeXml folder two
        /// levels below userInfo (userInfo\&lt;a&gt;\&lt;b&gt;\ProjectFeeXml), using the shared
        /// folder as the source of the formula file.
        /// </summary>
        protected void AddFormula4Xml()
        {
            //修改系统默认的Formula配置
            AddFormula4Xml(Path.Combine(RepairInstall.InstallPath, "ProjectFeeXml"));
            //修改个人目录下的Formula配置
            string path = Path.Combine(RepairInstall.InstallPath, "userInfo");
            // Without a userInfo folder, only the shared configuration is patched.
            if (!Directory.Exists(path))
            {
                return;
            }
            DirectoryInfo userInfo = new DirectoryInfo(path);
            // Enumeration errors here are not caught and propagate to the caller, unlike errors
            // inside the private overload.
            foreach (DirectoryInfo user in userInfo.GetDirectories())
            {
                foreach (DirectoryInfo userinfo in user.GetDirectories())
                {
                    AddFormula4Xml(Path.Combine(userinfo.FullName, "ProjectFeeXml"), Path.Combine(RepairInstall.InstallPath, "ProjectFeeXml"));
                }
            }
        }

        private void AddFormula4Xml(string myFeeXmlPath, string srcFeeXmlPath = "")
        {
            // With the default empty source, Directory.Exists("") is false, so the shared folder
            // is never copied onto itself and only its FormulaGroup.xml is checked.
            if (Directory.Exists(myFeeXmlPath) && Directory.Exists(srcFeeXmlPath) && !File.Exists(Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml")) &&
                File.Exists(Path.Combine(srcFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml")))
            {
                File.Copy(Path.Combine(srcFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml"), Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml"));
            }

            //修改个人目录前需要先判断，是否已经存在配置。
            /*<FormulaGroup Name="人工辅料定额公式" DisplayOrder="11" Guid="232cc66d-f0b4-4cb6-94e8-ab89f93dfc46" IsDefault="0" IsFormula="0" />*/
            string path = Path.Combine(myFeeXmlPath, "FormulaGroup.xml");
            // The group entry is added only when both FormulaGroup.xml and the formula file exist
            // in the target, so a failed copy also skips the XML edit.
            if (!File.Exists(path) || !File.Exists(Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml")))
            {
                return;
            }
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                // If the root element is not named FormulaGroups, root is null, and the
                // NullReferenceException from the next line is caught and logged.
                XmlNode root = xmlDoc.SelectSingleNode("FormulaGroups");

                foreach (XmlElement node in root.SelectNodes("*"))
                {
                    // Stops as soon as any child already carries this Guid, so repeated runs add
                    // the entry at most once.
                    if (node.HasAttribute("Guid") && node.GetAttribute("Guid") == "232cc66d-f0b4-4cb6-94e8-ab89f93dfc46")
                    {
                        return;
                    }
                }

                XmlElement newNode;
                // The new element is appended after the existing groups, with the same attributes
                // as the template in the comment above.
                newNode = xmlDoc.CreateElement("FormulaGroup");
                newNode.SetAttribute("Name", "人工辅料定额公式");
                newNode.SetAttribute("DisplayOrder", "11");
                newNode.SetAttribute("Guid", "232cc66d-f0b4-4cb6-94e8-ab89f93dfc46");
                newNode.SetAttribute("IsDefault", "0");
                newNode.SetAttribute("IsFormula", "0");
                root.AppendChild(newNode);
                // Save rewrites FormulaGroup.xml in place at the same path it was loaded from.
                xmlDoc.Save(path);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the public overload goes on with
                // the next user folder.
                log.Error(ex);
                Console.WriteLine("修改人工辅料公式失败!");
            }
        }
    }
}
