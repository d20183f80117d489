/*
 * Base class for repairs, holding the steps that concrete repairs call. One step moves an
 * alternate NanUI library into place on systems older than NT 6. Another registers a DWG content
 * type under HKEY_CLASSES_ROOT\MIME\Database. Others write or remove the install folder under
 * SOFTWARE\VelneRa\<keyName> in several registry hives. Subclasses must supply Install and
 * UnInstall. Each file and registry step catches and drops its own exceptions, so a failure can
 * leave a change half done without the caller knowing.
 */
using System;
using Velnera.Utils;
using log4net;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Velnera.Utils
{
    public abstract class RepairInstall : IDisposable
    {   
        /// <summary>
        /// 安装修复文件
        /// </summary>
        /// <returns>修复文件是否安装成功</returns>
        public abstract bool Install();

        /// <summary>
        /// 卸载修复文件
        /// </summary>
        /// <returns>修复文件是否卸载成功</returns>
        public abstract bool UnInstall();

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Dispose(bool) does nothing here; subclasses that hold resources override it.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 虚拟释放方法
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// 判断当前系统是否是WIN7以后的系统
        /// </summary>
        public bool IsWin7System
        {
            // Major version 6 also covers Vista, so this is true for Vista and every later NT
            // system. XP (version 5.x) gives false.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        /// <summary>
        /// Excel修复接口
        /// </summary>
        /// <returns></returns>
        public virtual bool Repair4Start()
        {
            // These defaults report success without doing anything; subclasses override them when
            // they need a real repair.
            return true;
        }

        /// <summary>
        /// 手工修复
        /// </summary>
        /// <param name="excelExePath"></param>
        /// <param name="excelVersion"></param>
        /// <returns></returns>
        public virtual bool ManualRepair(string excelExePath, string excelVersion)
        {
            return true;
        }

        /// <summary>
        /// 如果是Win7以前的系统，则需要替换NanUI引用的DLL
        /// </summary>
        public void ChangeEvn4Xp()
        {
            try
            {
                // On older systems the XP build replaces the regular NanUI DLL in this assembly's
                // folder. After the move the XP file is gone, so later runs find nothing to do.
                if (!IsWin7System)
                {
                    string xpFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "velnera.base.NetDimension.NanUI.XP.dll");
                    string nanFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "velnera.base.NetDimension.NanUI.dll");
                    if (File.Exists(xpFileName))
                    {
                        if (File.Exists(nanFileName))
                            File.Delete(nanFileName);
                        File.Move(xpFileName, nanFileName);
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 往注册表中添加支持DWG文件为IE MIME支持类型，使得CAD中可以打开DWG文件
        /// </summary>
        public void AddReg4Dwg()
        {
            try
            {
                string regPath = @"MIME";
                // Each level from MIME down to the content-type key is opened, or created if
                // missing, in turn. Opening with ExecuteKey gives a read-only handle.
                RegistryKey mimeKey = Registry.ClassesRoot.OpenSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (mimeKey == null)
                    mimeKey = Registry.ClassesRoot.CreateSubKey(regPath);
                mimeKey.Close();

                regPath = @"MIME\Database";
                mimeKey = Registry.ClassesRoot.OpenSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (mimeKey == null)
                    mimeKey = Registry.ClassesRoot.CreateSubKey(regPath);
                mimeKey.Close();

                regPath = @"MIME\Database\Content Type";
                mimeKey = Registry.ClassesRoot.OpenSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (mimeKey == null)
                    mimeKey = Registry.ClassesRoot.CreateSubKey(regPath);
                mimeKey.Close();

                regPath = @"MIME\Database\Content Type\application/x-autocad";
                mimeKey = Registry.ClassesRoot.OpenSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (mimeKey == null)
                {
                    mimeKey = Registry.ClassesRoot.CreateSubKey(regPath);
                    // A key returned by CreateSubKey is writable, so Extension can be set without
                    // reopening it.
                    mimeKey.SetValue("Extension", ".dwg");
                }
                else if (mimeKey.GetValue("Extension") == null || mimeKey.GetValue("Extension").ToString().ToLower() != ".dwg")
                {
                    // The value is missing or differs, compared case-insensitively (".DWG" counts
                    // as correct). The handle was opened for reading, so it is reopened with
                    // WriteKey before the value is set.
                    mimeKey.Close();
                    mimeKey = Registry.ClassesRoot.OpenSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
                    mimeKey.SetValue("Extension", ".dwg");
                }
                mimeKey.Close();

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 将安装目录写入到注册表中
        /// </summary>
        public void WriteInstallPath(string keyName, string description)
        {
            try
            {
                // The path goes to three places: the current-user hive, local machine in the
                // process's default view, and the 32-bit view of local machine. For a 64-bit
                // process on a 64-bit OS the last two are different keys. An exception in one hive
                // skips the hives after it.
                WriteInstallPath(Registry.CurrentUser, keyName, description);
                WriteInstallPath(Registry.LocalMachine, keyName, description);

                RegistryKey localMachine32 = RegistryKey.OpenBaseKey(
                                   RegistryHive.LocalMachine,
                                   RegistryView.Registry32
                               );
                WriteInstallPath(localMachine32, keyName, description);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens or creates root\SOFTWARE\VelneRa\keyName and stores Description and INSTALLPATH
        /// there. root is closed afterwards, even when SOFTWARE could not be opened.
        /// </summary>
        private void WriteInstallPath(RegistryKey root, string keyName, string description)
        {
            if (root == null)
                return;

            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            var installPath = Path.GetDirectoryName(assemblyPath);
            // Forward slashes become backslashes and trailing separators are dropped. For example,
            // C:/Apps/Gallery/ becomes C:\Apps\Gallery.
            installPath = installPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

            // If SOFTWARE cannot be opened under this root, nothing is written for it.
            RegistryKey softwareKey = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
            if (softwareKey != null)
            {
                RegistryKey velneRaKey = softwareKey.OpenSubKey("VelneRa", true);
                if (velneRaKey == null)
                {
                    velneRaKey = softwareKey.CreateSubKey("VelneRa", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                RegistryKey key = velneRaKey.OpenSubKey(keyName, true);

                if (key == null)
                {
                    key = velneRaKey.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                object regInstallPath = key.GetValue("INSTALLPATH");

                // Both values are rewritten only when the paths differ after lower-casing and
                // normalising separators. The stored path is also whitespace-trimmed. For example,
                // a stored "C:\Apps\Gallery\ " matches a current C:\apps\gallery, so nothing is
                // written.
                if (regInstallPath != null)
                {
                    if (installPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar)
                        != regInstallPath.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                    {
                        key.SetValue("Description", description);
                        key.SetValue("INSTALLPATH", installPath);
                    }
                }
                else
                {
                    // With no stored path, the description and path are always written.
                    key.SetValue("Description", description);
                    key.SetValue("INSTALLPATH", installPath);
                }

                key.Close();
                velneRaKey.Close();
                softwareKey.Close();

                softwareKey.Dispose();
            }

            root.Close();
        }

        public void DeleteInstallPath(string keyName)
        {
            try
            {
                // Deletes from the same three hives that WriteInstallPath writes to, in the same
                // order.
                DeleteInstallPath(Registry.CurrentUser, keyName);
                DeleteInstallPath(Registry.LocalMachine, keyName);

                RegistryKey localMachine32 = RegistryKey.OpenBaseKey(
                                   RegistryHive.LocalMachine,
                                   RegistryView.Registry32
                               );
                DeleteInstallPath(localMachine32, keyName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes keyName and all its subkeys under root\SOFTWARE\VelneRa. The false argument
        /// means a missing keyName raises no error. The VelneRa key itself stays, and root is
        /// closed afterwards.
        /// </summary>
        private void DeleteInstallPath(RegistryKey root, string keyName)
        {
            if (root == null)
                return;

            RegistryKey softwareKey = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
            if (softwareKey != null)
            {
                RegistryKey velneRaKey = softwareKey.OpenSubKey("VelneRa", true);
                if (velneRaKey != null)
                {
                    velneRaKey.DeleteSubKeyTree(keyName, false);
                    velneRaKey.Close();
                }

                softwareKey.Close();

                softwareKey.Dispose();
            }

            root.Close();
        }
    }
}
