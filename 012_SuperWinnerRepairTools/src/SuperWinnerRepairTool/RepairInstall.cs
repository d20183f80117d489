/*
 * Shared base for install and repair routines, with helper steps that edit the Windows registry
 * and remove or patch files under the program's own directory. Subclasses supply Install and
 * UnInstall and may override the start-up and manual repair hooks; the helpers are meant to be
 * called from those methods. Nearly every helper resolves its paths through the lazily cached
 * InstallPath, so all of them act on the same directory. Most helpers catch every exception
 * themselves, so one failed step does not stop a sequence of calls.
 */
using System;
using Microsoft.Win32;

namespace Velnera.Utils
{
    using System.IO;
    using System.Reflection;

    using log4net;

    /// <summary>
    /// Subclasses must implement Install and UnInstall; Repair4Start and ManualRepair return true
    /// unless overridden, and Dispose(bool) is an empty hook following the standard dispose
    /// pattern.
    /// </summary>
    public abstract class RepairInstall : IDisposable
    {
        public abstract bool Install();

        public abstract bool UnInstall();

        #region 工具方法

        protected static readonly ILog log = LogManager.GetLogger(typeof(RepairInstall));

        /// <summary>
        /// Cache for InstallPath; it stays empty until the getter fills it.
        /// </summary>
        static string _installPath = "";

        /// <summary>
        /// Computed on first read and reused afterwards. Normally it is the directory holding the
        /// executing assembly. If Location is empty, as for an assembly loaded from bytes, the
        /// AppDomain base directory is used as is, and that path may end in a separator.
        /// </summary>
        internal static string InstallPath
        {
            get
            {
                if (string.IsNullOrEmpty(_installPath))
                {
                    var path = Assembly.GetExecutingAssembly().Location;
                    if (string.IsNullOrEmpty(path))
                    {
                        path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    }
                    else
                    {
                        path = Path.GetDirectoryName(path);
                    }
                    _installPath = path;
                }

                return _installPath;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The type has no finalizer here, but suppressing one keeps subclasses that add a
            // finalizer from running cleanup twice after Dispose.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public virtual bool Repair4Start()
        {
            return true;
        }

        public virtual bool ManualRepair(string excelExePath, string excelVersion)
        {
            return true;
        }

        #endregion 工具方法

        /// <summary>
        /// True on any Windows NT release with major version 6 or higher (Vista onward), not only
        /// Windows 7.
        /// </summary>
        public bool IsWin7System
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        /// <summary>
        /// On systems below NT 6, replaces the main UI DLL beside the assembly with its XP build by
        /// deleting the current file and renaming the XP file over it. Once the XP file has been
        /// moved it no longer exists, so later calls do nothing. Paths come from the assembly
        /// location directly, not from InstallPath.
        /// </summary>
        public void ChangeEvn4Xp()
        {
            try
            {
                if (!IsWin7System)
                {
                    var srcXpDllFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"velnera.base.NetDimension.NanUI.XP.dll");
                    var wantDllFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"velnera.base.NetDimension.NanUI.dll");
                    if (File.Exists(srcXpDllFile))
                    {
                        if (File.Exists(wantDllFile))
                        {
                            File.Delete(wantDllFile);
                        }
                        // Delete comes first because File.Move fails when the destination already
                        // exists.
                        File.Move(srcXpDllFile, wantDllFile);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Writes compatibility-layer entries under HKCU AppCompatFlags\Layers for each browser
        /// subprocess executable that exists: the 32-bit and 64-bit ones in the install folder, and
        /// the copy in its DwgGrillTool subfolder. Each value name is the full executable path.
        /// DelDisableHeighDpi removes the same three names.
        /// </summary>
        public static void DisableHeighDpi()
        {
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
                if (key == null)
                {
                    // Creates the Layers key when it is absent, so the entries can also be written
                    // on a profile that has never had one.
                    key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                }
                if (key == null)
                {
                    Registry.CurrentUser.Close();
                    return;
                }
                var agentPath = System.IO.Path.Combine(InstallPath, "velnera.base.BrowserSubprocess.exe");
                var agentPath64 = System.IO.Path.Combine(InstallPath, "velnera.base.BrowserSubprocess64.exe");
                var dwgAgentPath = System.IO.Path.Combine(InstallPath, "DwgGrillTool", "velnera.base.BrowserSubprocess.exe");
                var highDpiFlag = "HIGHDPIAWARE";
                // On Windows 6.2 (Windows 8) and later the layer string is written with the "~ "
                // prefix, so the result is "~ HIGHDPIAWARE"; older systems get the bare flag.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2))
                {
                    highDpiFlag = "~ HIGHDPIAWARE";
                }
                // Only executables present on disk get an entry, so a missing 64-bit subprocess
                // leaves no value behind.
                if (System.IO.File.Exists(agentPath))
                {
                    key.SetValue(agentPath, highDpiFlag);
                }
                if (System.IO.File.Exists(agentPath64))
                {
                    key.SetValue(agentPath64, highDpiFlag);
                }
                if (System.IO.File.Exists(dwgAgentPath))
                {
                    key.SetValue(dwgAgentPath, highDpiFlag);
                }
                key.Close();
                key.Dispose();
                Registry.LocalMachine.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Undoes DisableHeighDpi. The paths are built the same way, so the value names match.
        /// DeleteValue with false does not throw when a name is absent, so it is fine to run this
        /// repeatedly or for files that were never registered.
        /// </summary>
        public static void DelDisableHeighDpi()
        {
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
                if (key == null)
                {
                    Registry.CurrentUser.Close();
                    return;
                }
                var agentPath = System.IO.Path.Combine(InstallPath, "velnera.base.BrowserSubprocess.exe");
                var agentPath64 = System.IO.Path.Combine(InstallPath, "velnera.base.BrowserSubprocess64.exe");
                var dwgAgentPath = System.IO.Path.Combine(InstallPath, "DwgGrillTool", "velnera.base.BrowserSubprocess.exe");
                key.DeleteValue(agentPath, false);
                key.DeleteValue(agentPath64, false);
                key.DeleteValue(dwgAgentPath, false);
                key.Close();
                key.Dispose();
                Registry.LocalMachine.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Makes sure HKCR MIME\Database\Content Type\application/x-autocad exists with Extension
        /// set to ".dwg". Each parent key is created in turn if it is missing.
        /// </summary>
        public static void AddReg4Dwg()
        {
            try
            {
                var subPath = @"MIME";
                // ExecuteKey gives read access only, which is enough to test for the key's
                // existence and read its values.
                var key = Registry.ClassesRoot.OpenSubKey(subPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey(subPath);
                }
                key.Close();

                subPath = @"MIME\Database";
                key = Registry.ClassesRoot.OpenSubKey(subPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey(subPath);
                }
                key.Close();

                subPath = @"MIME\Database\Content Type";
                key = Registry.ClassesRoot.OpenSubKey(subPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey(subPath);
                }
                key.Close();

                subPath = @"MIME\Database\Content Type\application/x-autocad";
                key = Registry.ClassesRoot.OpenSubKey(subPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (key == null)
                {
                    // A key from CreateSubKey is writable, so the value can be set straight away.
                    key = Registry.ClassesRoot.CreateSubKey(subPath);
                    key.SetValue("Extension", ".dwg");
                }
                else if (key.GetValue("Extension") == null || key.GetValue("Extension").ToString().ToLower() != ".dwg")
                {
                    key.Close();
                    // The read-only handle is closed and the key reopened with WriteKey, because
                    // SetValue needs write access.
                    key = Registry.ClassesRoot.OpenSubKey(subPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
                    key.SetValue("Extension", ".dwg");
                }

                key.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Records the install directory under SOFTWARE\VelneRa\&lt;keyName&gt; in three places:
        /// HKCU, HKLM in the process's own registry view, and the 32-bit HKLM view. In a 64-bit
        /// process the last two are different locations; in a 32-bit process they are the same key
        /// written twice. If one hive throws, the hives after it are skipped.
        /// </summary>
        public void WriteInstallPath(string keyName, string description)
        {
            try
            {
                this.WriteInstallPath(Registry.CurrentUser, keyName, description);
                this.WriteInstallPath(Registry.LocalMachine, keyName, description);
                var root32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                this.WriteInstallPath(root32, keyName, description);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Opens or creates the vendor key and the keyName subkey, then writes INSTALLPATH and
        /// Description. Both are written only when the stored path is missing or differs after
        /// normalization. Without write access to SOFTWARE, OpenSubKey throws and the public
        /// overload catches it.
        /// </summary>
        private void WriteInstallPath(RegistryKey root, string keyName, string description)
        {
            if (root == null)
            {
                return;
            }
            // Forward slashes become backslashes and any trailing backslash is dropped, so the
            // value stored is, for example, "C:\App".
            var installPath = InstallPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            var software = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
            if (software != null)
            {
                var velneRa = software.OpenSubKey("VelneRa", true);
                if (velneRa == null)
                {
                    velneRa = software.CreateSubKey("VelneRa", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                var key = velneRa.OpenSubKey(keyName, true);
                if (key == null)
                {
                    key = velneRa.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                var value = key.GetValue("INSTALLPATH");
                if (value != null)
                {
                    // Both sides are lower-cased, given backslashes and stripped of trailing
                    // separators before comparing. A stored "c:/app/" therefore equals the current
                    // "C:\App", and nothing is rewritten. Description is only refreshed together
                    // with the path.
                    if (installPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar) != value.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                    {
                        key.SetValue("Description", description);
                        key.SetValue("INSTALLPATH", installPath);
                    }
                }
                else
                {
                    key.SetValue("Description", description);
                    key.SetValue("INSTALLPATH", installPath);
                }
                key.Close();
                velneRa.Close();
                software.Close();
                software.Dispose();
            }
            root.Close();
        }
        /// <summary>
        /// Removes the keyName subtree from the same three locations WriteInstallPath writes to.
        /// </summary>
        public void DeleteInstallPath(string keyName)
        {
            try
            {
                this.DeleteInstallPath(Registry.CurrentUser, keyName);
                this.DeleteInstallPath(Registry.LocalMachine, keyName);
                var root32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                this.DeleteInstallPath(root32, keyName);
            }
            catch (Exception ex)
            {
            }
        }

        private void DeleteInstallPath(RegistryKey root, string keyName)
        {
            if (root == null)
            {
                return;
            }
            var software = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.WriteKey);
            if (software != null)
            {
                var velneRa = software.OpenSubKey("VelneRa", true);
                if (velneRa != null)
                {
                    // Passing false makes the delete quietly skip a keyName that is not present.
                    velneRa.DeleteSubKeyTree(keyName, false);
                    velneRa.Close();
                }
                software.Close();
                software.Dispose();
            }
            root.Close();
        }

        /// <summary>
        /// Sets HKLM FipsAlgorithmPolicy Enabled to 0 when it is missing or nonzero. While the FIPS
        /// policy is on, .NET Framework's non-validated algorithms such as MD5 throw on creation.
        /// If the key does not exist, nothing is created. This requires write access to HKLM;
        /// without it, the exception is caught and nothing changes.
        /// </summary>
        public static void EnableFips4GetMd5()
        {
            try
            {
                var localMachine = Registry.LocalMachine;
                var key = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key != null)
                {
                    var value = key.GetValue("Enabled");
                    // Enabled is normally a DWORD, and a stored 0 turns into the string "0", so an
                    // already disabled policy is not rewritten.
                    if (value == null || value.ToString() != "0")
                    {
                        key.SetValue("Enabled", 0);
                    }
                    key.Close();
                    key.Dispose();
                }
                localMachine.Close();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Deletes the IsFirst marker file in the install directory if it is present.
        /// </summary>
        protected void DelFirstFlag()
        {
            try
            {
                var filePath = System.IO.Path.Combine(InstallPath, "IsFirst");
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Deletes three bundled Excel report and template files. Each delete has its own try, so a
        /// locked file does not stop the remaining ones.
        /// </summary>
        protected void DelCustomReport()
        {
            Action<string> DelFile = (file) => {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                }
            };
            DelFile(System.IO.Path.Combine(InstallPath, "甲方报表(valrivik).xlsx"));
            DelFile(System.IO.Path.Combine(InstallPath, "ExcelTemplate", "QUALATIA_Model.xlsx"));
            DelFile(System.IO.Path.Combine(InstallPath, "ExcelTemplate", "QUALATIA_NoModel.xlsx"));
        }
        /// <summary>
        /// Removes the Cache folder under the install directory recursively, including all files
        /// and subfolders.
        /// </summary>
        protected void DelCache()
        {
            try
            {
                var cachePath = System.IO.Path.Combine(InstallPath, "Cache");
                if (Directory.Exists(cachePath))
                {
                    Directory.Delete(cachePath, true);
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Deletes start.txt in the install directory. The file name is resolved relative to
        /// InstallPath inside the lambda.
        /// </summary>
        protected void DelStartInfo()
        {
            Action<string> DelFile = (file) => {
                try
                {
                    var filePath = System.IO.Path.Combine(InstallPath, file);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                }
            };
            DelFile("start.txt");
        }

        /// <summary>
        /// 添加人工辅料公式
        /// </summary>
        protected void AddFormula4Xml()
        {
            // For the install directory's own ProjectFeeXml, the source argument is left empty.
            // Directory.Exists("") is false, so no copy happens and only the group entry is
            // checked.
            AddFormula4Xml(System.IO.Path.Combine(InstallPath, "ProjectFeeXml"));
            var rootPath = System.IO.Path.Combine(InstallPath, "userInfo");
            if (!System.IO.Directory.Exists(rootPath))
            {
                return;
            }
            System.IO.DirectoryInfo root = new System.IO.DirectoryInfo(rootPath);
            // Walks exactly two levels under userInfo, reaching userInfo\<a>\<b>\ProjectFeeXml.
            // Each such folder is seeded from the install directory's ProjectFeeXml.
            foreach (System.IO.DirectoryInfo items in root.GetDirectories())
            {
                foreach (System.IO.DirectoryInfo item in items.GetDirectories())
                {
                    AddFormula4Xml(System.IO.Path.Combine(item.FullName, "ProjectFeeXml"), System.IO.Path.Combine(InstallPath, "ProjectFeeXml"));
                }
            }
        }

        /// <summary>
        /// First copies the fixed-Guid formula file into myFeeXmlPath. This happens only when both
        /// directories exist, the target file is missing and the source file exists, so an existing
        /// copy is never overwritten. It then adds a matching entry to FormulaGroup.xml.
        /// </summary>
        private void AddFormula4Xml(string myFeeXmlPath, string srcFeeXmlPath = "")
        {
            if (System.IO.Directory.Exists(myFeeXmlPath) && System.IO.Directory.Exists(srcFeeXmlPath) && !System.IO.File.Exists(System.IO.Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml")))
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(srcFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml")))
                {
                    System.IO.File.Copy(System.IO.Path.Combine(srcFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml"), System.IO.Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml"));
                }
            }
            var formulaGroupPath = System.IO.Path.Combine(myFeeXmlPath, "FormulaGroup.xml");
            // The group entry is only added when both FormulaGroup.xml and the formula file are
            // present, so the group never points at a formula file that does not exist.
            if (!System.IO.File.Exists(formulaGroupPath) || !System.IO.File.Exists(System.IO.Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml")))
            {
                return;
            }
            try
            {
                var xmlDoc = new System.Xml.XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the file.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(formulaGroupPath);
                // If the document has no FormulaGroups root, this returns null and the loop below
                // throws. The catch then logs the error.
                var xmlNode = xmlDoc.SelectSingleNode("FormulaGroups");
                //检查是否存在
                foreach (System.Xml.XmlElement item in xmlNode.SelectNodes("*"))
                {
                    // Matching on the Guid attribute makes the method idempotent: a second run
                    // finds the entry and stops before writing.
                    if (item.HasAttribute("Guid") && item.GetAttribute("Guid") == "232cc66d-f0b4-4cb6-94e8-ab89f93dfc46")
                    {
                        return;
                    }
                }
                // The new group is appended last, with DisplayOrder 11 and IsDefault and IsFormula
                // both "0". The file is saved back in place.
                var xmlElement = xmlDoc.CreateElement("FormulaGroup");
                xmlElement.SetAttribute("Name", "人工辅料定额公式");
                xmlElement.SetAttribute("DisplayOrder", "11");
                xmlElement.SetAttribute("Guid", "232cc66d-f0b4-4cb6-94e8-ab89f93dfc46");
                xmlElement.SetAttribute("IsDefault", "0");
                xmlElement.SetAttribute("IsFormula", "0");
                xmlNode.AppendChild(xmlElement);
                xmlDoc.Save(formulaGroupPath);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                Console.WriteLine("修改人工辅料公式失败!");
            }
        }
    }

    /// <summary>
    /// Plain holder of three strings describing an Excel executable: its full path, a mapped value
    /// and its bitness.
    /// </summary>
    public class ExcelInfo
    {
        public string FullPath { get; set; }

        public string Mapped { get; set; }

        public string Bitness { get; set; }
    }
}
