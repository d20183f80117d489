/*
 * Finds every Excel of version 12 or later and registers this add-in's 32- or 64-bit .xll with
 * each one, repairs that setup, or removes it again. Every public entry point first rebuilds
 * _listExcelInfo from both HKLM registry views, sorted by version. The per-version steps then walk
 * that shared list under the current user's SOFTWARE\Microsoft\Office\<version>\Excel. Install and
 * Repair4Start first clear disabled items and stale trusted-location and OPEN entries, and then
 * WriteXllReg adds the current ones. UnInstall strips them, and ManualRepair seeds an InstallRoot
 * key so that discovery can find an Excel the registry does not list. Most steps catch and log
 * their own failures, so one bad key does not stop the rest.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Xml;

namespace Velnera.Utils
{
    /// <summary>
    /// ExWinner成套报价软件【修复程序】类
    /// </summary>
    public sealed class RepairExWinner : RepairInstall
    {
        /// <summary>
        /// Shared by the static and instance helpers for error logging; the two write helpers print
        /// to the console instead.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RepairExWinner));

        /// <summary>
        /// 存放已找到的Excel相关信息的队列
        /// </summary>
        private List<ExcelInfo> _listExcelInfo = new List<ExcelInfo>();

        public RepairExWinner()
        {
        }

        /// <summary>
        /// Clears the list and sets it to null, so the entry points, which all begin by clearing
        /// that list, cannot be run on this instance afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _listExcelInfo.Clear();
            _listExcelInfo = null;
        }

        /// <summary>
        /// 安装软件
        /// </summary>
        /// <returns></returns>
        public override bool Install()
        {
            // Must come first, because every per-version step below only iterates _listExcelInfo;
            // when no Excel is found they all do nothing, and WriteXllReg returns false, so
            // Install reports failure.
            GetExcelInfo();

            DisInternetFilesInPV();
            EnableAllAddins();
            EnabledDisabledItems();
            DisableWpsReg();
            DisableOfficeStart();
            DisableHeighDpi();
            // Runs before WriteXllReg so that entries pointing at other copies of the .xll are
            // gone when its existence checks run; GetLocationName and GetOpenName then take the
            // lowest free number, which may be one freed here.
            DelOtherXllReg();
            DelOldExWinnerReg();
            DelDumpedLnk();
            DelStartInfo();
            DelFirstFlag();
            DelCache();
            DelCustomReport();
            ChangeEvn4Xp();
            AddFormula4Xml();
            AddReg4Dwg();
            //开启FIPS 用于MD5计算
            EnableFips4GetMd5();

            //增加安装目录
            WriteInstallPath("ExWinner", "ExWinner成套报价软件");

            // Only the registration result decides the return value; the outcome of every earlier
            // step is ignored.
            return WriteXllReg();
        }

        /// <summary>
        /// 卸载
        /// </summary>
        /// <returns></returns>
        public override bool UnInstall()
        {
            // The list is rebuilt for each call, so uninstalling does not depend on an earlier
            // Install on the same instance.
            GetExcelInfo();

            EnabledDisabledItems();
            DelDisableHeighDpi();
            DelCustomReport();
            //卸载、移除安装目录
            DeleteInstallPath("ExWinner");

            // True only when, for at least one Excel version, both a trusted location and an OPEN
            // value were actually removed.
            return DeletAllXllReg();
        }

        public override bool Repair4Start()
        {
            // Runs the registry-repair part of Install, in the same order, without the
            // protected-view, cache, report, formula, drawing and FIPS steps.
            GetExcelInfo();

            EnableAllAddins();
            EnabledDisabledItems();
            DisableWpsReg();
            DisableOfficeStart();
            DisableHeighDpi();
            DelOtherXllReg();
            DelOldExWinnerReg();
            DelDumpedLnk();
            ChangeEvn4Xp();

            //增加安装目录
            WriteInstallPath("ExWinner", "ExWinner成套报价软件");

            return WriteXllReg();
        }

        #region Excel注册信息处理

        /// <summary>
        /// 获取Excel相关注册信息
        /// </summary>
        private void GetExcelInfo()
        {
            // Cleared so that repeated entry-point calls do not pile up entries. Versions found in
            // both registry views are skipped by their FullPath inside the per-view scan.
            _listExcelInfo.Clear();
            //x86
            GetExcelInfo(RegistryView.Registry32);
            //x64
            GetExcelInfo(RegistryView.Registry64);

            //按版本号由低到高排序
            _listExcelInfo.Sort(Compare);
        }

        /// <summary>
        /// 获取不同平台注册表信息
        /// </summary>
        /// <param name="registryView"></param>
        private void GetExcelInfo(RegistryView registryView)
        {
            // Each view is opened explicitly so that a process of either bitness sees both the
            // 32-bit and 64-bit HKLM Office trees.
            RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            // ExecuteKey grants read access only; this scan writes nothing. A missing Office key
            // in this view simply adds nothing.
            RegistryKey officeKey = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                localMachine.Dispose();
                return;
            }

            foreach (string sSubItem in officeKey.GetSubKeyNames())
            {
                double iSubItem;
                // Only numeric version keys of 12 or above count: "16.0" passes, "11.0" is too low
                // and "Common" fails to parse.
                if (double.TryParse(sSubItem, out iSubItem) && iSubItem >= 12)
                {
                    RegistryKey excelInstallRootKey = officeKey.OpenSubKey(sSubItem + @"\Excel\InstallRoot", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                    if (excelInstallRootKey != null && excelInstallRootKey.ValueCount > 0)
                    {
                        // Takes the first value under InstallRoot, whatever its name. It may hold
                        // a folder rather than the exe, and then "Excel.exe" is appended and
                        // checked again.
                        string excelPath = excelInstallRootKey.GetValue(excelInstallRootKey.GetValueNames()[0]).ToString();
                        //2010 VSTO OR 2007 VSTO
                        if (!File.Exists(excelPath))
                        {
                            excelPath = Path.Combine(excelInstallRootKey.GetValue(excelInstallRootKey.GetValueNames()[0]).ToString(), "Excel.exe");
                        }

                        // Skips an exe already listed from the other registry view, so each path
                        // appears once.
                        if (File.Exists(excelPath) && _listExcelInfo.Find(s => s.FullPath.Equals(excelPath)) == null)
                        {
                            _listExcelInfo.Add(GetExcelInfo(officeKey, sSubItem, excelPath));
                        }
                    }
                    excelInstallRootKey?.Close();
                    excelInstallRootKey?.Dispose();
                }
            }

            officeKey.Close();
            officeKey.Dispose();
            localMachine.Dispose();
        }
        /// <summary>
        /// 获取单个Excel相关信息
        /// </summary>
        /// <param name="officeKey"></param>
        /// <param name="valuename"></param>
        /// <param name="excelPath"></param>
        /// <returns></returns>
        private ExcelInfo GetExcelInfo(RegistryKey officeKey, string valuename, string excelPath)
        {
            // Mapped keeps the version key name exactly as found, e.g. "16.0", and every HKCU path
            // built later starts from it.
            var info = new ExcelInfo
            {
                FullPath = excelPath,
                Mapped = valuename,
                Bitness = GetExcelBitByExe(excelPath)
            };

            // The exe header check failed, so the version's "Outlook" subkey Bitness value is
            // tried next: "x86" maps to "32" and "x64" to "64"; other values leave it empty.
            if (string.IsNullOrEmpty(info.Bitness))
            {
                RegistryKey outlookKey = officeKey.OpenSubKey(valuename + @"\Outlook", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (outlookKey != null && outlookKey.GetValue("Bitness") != null)
                {
                    if (outlookKey.GetValue("Bitness").ToString().ToLower() == "x86")
                    {
                        info.Bitness = "32";
                    }
                    else if (outlookKey.GetValue("Bitness").ToString().ToLower() == "x64")
                    {
                        info.Bitness = "64";
                    }
                }
                outlookKey?.Close();
                outlookKey?.Dispose();
            }

            if (string.IsNullOrEmpty(info.Bitness))
            {
                // As a last resort, assumes Excel matches the operating system's bitness.
                info.Bitness = Environment.Is64BitOperatingSystem ? "64" : "32";
            }
            return info;
        }

        /// <summary>
        /// 判断Excel位数
        /// </summary>
        /// <returns>32/64/空</returns>
        private string GetExcelBitByExe(string excelExePath)
        {
            // Stays empty when the file cannot be read or no PE machine marker is found, and
            // callers treat empty as unknown.
            string bit = "";
            try
            {
                using (var fs = new FileStream(excelExePath, FileMode.Open, FileAccess.Read))
                {
                    string str = "";
                    using (var sr = new BinaryReader(fs, Encoding.UTF8))
                    {
                        // Only the first 1024 bytes are read, so a PE header that starts later is
                        // not detected.
                        int length = (int)fs.Length;
                        if (length > 1024)
                        {
                            length = 1024;
                        }
                        byte[] buffers = sr.ReadBytes(length);
                        // ASCII bytes such as 'P', 'E', 'L', 'd' and NUL decode to the same
                        // characters in UTF-8. Invalid binary sequences become replacement
                        // characters, but the ASCII characters still match.
                        str = Encoding.UTF8.GetString(buffers);
                        sr.Close();
                    }

                    //一旦获取不到32/64信息就直接退出
                    if (str.IndexOf("PE") >= 0)
                    {
                        var nulPadding = new StringBuilder("\0");
                        string line0 = "";
                        string line0_x64 = "";

                        // Tries a NUL, then "PE", then 1 to 10 NULs, then the marker. The standard
                        // "PE\0\0" signature followed by the machine field matches on the second
                        // pass, with two NULs.
                        for (int i = 0; i < 10; i++)
                        {
                            // The PE machine field is little-endian: 0x014C for x86 begins with
                            // byte 0x4C ('L'), and 0x8664 for x64 begins with 0x64 ('d').
                            line0 = "\0" + "PE" + nulPadding + "L";
                            line0_x64 = "\0" + "PE" + nulPadding + "d";
                            if (str.IndexOf(line0) >= 0)
                            {
                                bit = "32";
                                break;
                            }
                            else if (str.IndexOf(line0_x64) >= 0)
                            {
                                bit = "64";
                                break;
                            }
                            nulPadding.Append("\0");
                        }
                    }

                    fs.Close();
                }
            }
            catch (Exception)
            {
            }
            return bit;
        }

        /// <summary>
        /// 获取未使用的位置名称
        /// </summary>
        /// <param name="lsNames"></param>
        /// <returns></returns>
        private string GetLocationName(List<string> lsNames)
        {
            // A null list means the Trusted Locations key was just created, so numbering starts at
            // zero.
            if (lsNames == null)
            {
                return "Location0";
            }

            string name;
            string value = "Location";
            int i = 0;
            // Returns the first LocationN that is not taken; the match is case-sensitive. With
            // Location0 and Location1 present, it returns "Location2".
            while (true)
            {
                name = value + i;
                if (!lsNames.Contains(name))
                {
                    break;
                }
                i++;
            }
            return name;
        }

        /// <summary>
        /// 获取未使用的XLL启动项名称
        /// </summary>
        /// <param name="lsNames"></param>
        /// <returns></returns>
        private string GetOpenName(List<string> lsNames)
        {
            // A null list means the Options key was just created, so the unnumbered name is free.
            if (lsNames == null)
            {
                return "OPEN";
            }

            string name = "OPEN";
            string value = "OPEN";
            int i = 0;
            while (true)
            {
                // The first candidate is plain "OPEN", then OPEN1, OPEN2 and so on. With "OPEN"
                // and "OPEN1" present, it returns "OPEN2".
                if (i > 0)
                {
                    name = value + i;
                }
                if (!lsNames.Contains(name))
                {
                    break;
                }
                i++;
            }
            return name;
        }

        /// <summary>
        /// Orders by the numeric value of Mapped; a name that fails to parse counts as 0 and sorts
        /// first.
        /// </summary>
        private int Compare(ExcelInfo x, ExcelInfo y)
        {
            double xMapped;
            double.TryParse(x.Mapped, out xMapped);
            double yMapped;
            double.TryParse(y.Mapped, out yMapped);
            if (xMapped == yMapped)
            {
                return 0;
            }
            else if (xMapped > yMapped)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
        #endregion

        #region 注册表相关处理

        /// <summary>
        /// 在注册表中写入xll路径
        /// </summary>
        /// <returns></returns>
        private bool WriteXllReg()
        {
            bool iRet = false;
            // Registration lives under the current user; without that Office key nothing is
            // written and false is returned.
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return iRet;
            }

            foreach (ExcelInfo excelInfo in _listExcelInfo)
            {
                // The && means the OPEN value is only written when the trusted location succeeded.
                // One version succeeding is enough for true.
                if (WriteTrustedLocationReg(officeKey, excelInfo) && WriteOpenOptionReg(officeKey, excelInfo))
                {
                    iRet = true;
                }
            }

            officeKey.Close();
            officeKey.Dispose();
            Registry.CurrentUser.Close();
            return iRet;
        }

        /// <summary>
        /// 在注册表中写入Excel信任安装路径
        /// </summary>
        /// <param name="officeKey"></param>
        /// <param name="excelInfo"></param>
        /// <returns></returns>
        private bool WriteTrustedLocationReg(RegistryKey officeKey, ExcelInfo excelInfo)
        {
            try
            {
                bool exists = false;
                List<string> subKeyNames = null;
                // The folder itself is trusted, not the single .xll file.
                string xllDir = InstallPath;

                // Opened writable because a new LocationN subkey may be added under it.
                RegistryKey rootKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Security\Trusted Locations", true);  //2007 or 2010
                if (rootKey != null)
                {
                    subKeyNames = new List<string>(rootKey.GetSubKeyNames());
                    // Keeps only numbered location keys: "Location12" passes, while "LocationX"
                    // and "Other" do not.
                    var locations = subKeyNames.FindAll(loc =>
                    {
                        int iRet;
                        return loc.ToLower().StartsWith("location") &&
                        int.TryParse(loc.ToLower().Replace("location", ""), out iRet);
                    });

                    foreach (string loc in locations)
                    {
                        RegistryKey locKey = rootKey.OpenSubKey(loc, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                        object pathValue = locKey?.GetValue("Path");
                        locKey?.Close();
                        if (pathValue != null)
                        {
                            // Both sides are lowercased, use one separator style and lose trailing
                            // separators, so "C:/Tools/App/" and "c:\tools\app" compare equal.
                            if (xllDir.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar) ==
                                pathValue.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                            {
                                exists = true;
                            }
                        }
                    }
                }
                else
                {
                    //office未安装，便不写
                    if (officeKey.OpenSubKey(excelInfo.Mapped, true) == null)
                    {
                        // A version with no key under the current user counts as success without
                        // writing anything.
                        return true;
                    }

                    //创建注册表
                    rootKey = officeKey.CreateSubKey(excelInfo.Mapped + @"\Excel").CreateSubKey("Security").CreateSubKey("Trusted Locations");
                }

                // subKeyNames is still null when the key was just created, which yields Location0;
                // otherwise the new name avoids every existing subkey name.
                if (rootKey != null && !exists)
                {
                    string location = GetLocationName(subKeyNames);
                    RegistryKey locationKey = rootKey.CreateSubKey(location);
                    // AllowSubfolders=1 extends trust to folders under InstallPath.
                    locationKey.SetValue("AllowSubfolders", 1, RegistryValueKind.DWord);
                    locationKey.SetValue("Path", xllDir);

                    locationKey.Close();
                    locationKey.Dispose();
                }
                rootKey?.Close();
                rootKey?.Dispose();
            }
            catch (Exception ex)
            {
                // Returning false also stops WriteXllReg from writing the OPEN value for this
                // version.
                Console.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 在注册表中写入Excel加载xll路径
        /// </summary>
        /// <param name="officeKey"></param>
        /// <param name="excelInfo"></param>
        /// <returns></returns>
        private bool WriteOpenOptionReg(RegistryKey officeKey, ExcelInfo excelInfo)
        {
            try
            {
                bool exists = false;
                List<string> valueOptionNames = null;
                // Any bitness other than "32" selects the 64-bit file.
                string xllPath = excelInfo.Bitness == "32" ?
                    Path.Combine(InstallPath, "ExWinner.xll") : Path.Combine(InstallPath, "ExWinner64.xll");

                // Opened writable, since a new OPENn value may be set on it.
                RegistryKey rootKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Options", true);  //2007 or 2010
                if (rootKey != null)
                {
                    valueOptionNames = new List<string>(rootKey.GetValueNames());
                    // Matches "OPEN" and numbered forms such as "OPEN3", case-insensitively;
                    // "OPENX" fails the number parse.
                    var valueOpenNames = valueOptionNames.FindAll(n =>
                    {
                        int iRet;
                        return n.ToLower().StartsWith("open") &&
                       (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out iRet));
                    });

                    foreach (string valueName in valueOpenNames)
                    {
                        string value = (rootKey.GetValue(valueName)?.ToString() ?? string.Empty);
                        // Only the "/R " form is recognised. For example, '/R "C:\A\App64.xll"' is
                        // trimmed and unquoted to C:\A\App64.xll before it is compared.
                        if (value.Trim().ToLower().StartsWith("/r "))
                        {
                            string valuePath = value.Trim().Substring(3).Replace("\"", "").Trim();

                            if (xllPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) == valuePath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar))
                            {
                                exists = true;
                            }
                        }
                    }
                }
                else
                {
                    //Excel主键若存在，而Option子键不存在，则自动创建
                    var optionsKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                    // When the Excel key itself is missing, rootKey stays null and the method
                    // returns true without writing.
                    rootKey = optionsKey?.CreateSubKey("Options");
                }

                if (rootKey != null && !exists)
                {
                    // valueOptionNames is null only when Options was just created, which gives
                    // "OPEN".
                    string valueOpen = GetOpenName(valueOptionNames);
                    // Stored as /R followed by the quoted full path, the same form the existence
                    // check above strips.
                    rootKey.SetValue(valueOpen, "/R \"" + xllPath + "\"");
                }
                rootKey?.Close();
                rootKey?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 去掉在注册表中的xll路径
        /// </summary>
        /// <returns></returns>
        private bool DeletAllXllReg()
        {
            // Uses the same HKCU Office root as WriteXllReg; without it, false is returned.
            bool iRet = false;
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return iRet;
            }

            foreach (ExcelInfo excelInfo in _listExcelInfo)
            {
                // The && skips OPEN removal for a version where no trusted location was deleted.
                if (DeleteTrustedLocationReg(officeKey, excelInfo) && DeleteOpenOptionReg(officeKey, excelInfo))
                {
                    iRet = true;
                }
            }

            officeKey.Close();
            officeKey.Dispose();
            Registry.CurrentUser.Close();
            return iRet;
        }

        /// <summary>
        /// 去掉在注册表中的Excel信任安装路径
        /// </summary>
        /// <param name="excelKey"></param>
        /// <param name="excelInfo"></param>
        /// <returns></returns>
        private static bool DeleteTrustedLocationReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            var result = false;
            try
            {
                // Without the Trusted Locations key there is nothing to remove, and the method
                // returns false.
                RegistryKey rootKey = excelKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Security\Trusted Locations", true);  //2007 or 2010
                if (rootKey == null)
                {
                    return result;
                }

                // The names are copied first because subkeys are deleted inside the loop.
                foreach (string subKeyName in new List<string>(rootKey.GetSubKeyNames()))
                {
                    int iRet;
                    if (subKeyName.ToLower().StartsWith("location") && int.TryParse(subKeyName.ToLower().Replace("location", ""), out iRet))
                    {
                        RegistryKey tmpKey = rootKey.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                        if (tmpKey != null)
                        {
                            var path = tmpKey.GetValue("Path")?.ToString() ?? string.Empty; //  Location1路径
                            // Normalised the same way as in WriteTrustedLocationReg; a missing
                            // Path becomes "", which is then removed as a missing folder.
                            path = path.Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                            // Removes a location when its folder is gone or when it holds either
                            // .xll file. The file-name match is case-insensitive on Windows file
                            // systems.
                            if (!Directory.Exists(path) || File.Exists(Path.Combine(path, "exwinner.xll")) || File.Exists(Path.Combine(path, "exwinner64.xll")))
                            {
                                rootKey.DeleteSubKey(subKeyName, false);
                                result = true;
                            }

                            tmpKey.Close();
                            tmpKey.Dispose();
                        }
                    }
                }

                rootKey.Close();
                rootKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            // True when at least one location was deleted, even if a later exception was logged.
            return result;
        }

        /// <summary>
        /// 去掉在注册表中的xll路径
        /// </summary>
        /// <param name="excelKey"></param>
        /// <param name="excelInfo"></param>
        /// <returns></returns>
        private static bool DeleteOpenOptionReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            bool result = false;
            try
            {
                RegistryKey rootKey = excelKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Options", true);  //2007 or 2010
                if (rootKey == null)
                {
                    return result;
                }

                var valueNames = new List<string>(rootKey.GetValueNames());
                // Uses the same OPEN/OPENn name filter as the write path.
                var valueOpenNames = valueNames.FindAll(n =>
                {
                    int iRet;
                    return n.ToLower().StartsWith("open") &&
                    (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out iRet));
                });

                // The literals are lowercase; the values are lowercased before this check.
                bool EndsWithXll(string str)
                    => str.EndsWith("exwinner.xll") || str.EndsWith("exwinner64.xll");

                foreach (string valueName in valueOpenNames)
                {
                    string val = (rootKey.GetValue(valueName)?.ToString() ?? string.Empty);
                    //去掉/R xxx
                    if (val.Trim().ToLower().StartsWith("/r "))
                    {
                        // Removes the "/R " prefix and the quotes; values without the prefix are
                        // only unquoted.
                        val = val.Trim().Substring(3).Replace("\"", "").Trim();
                    }
                    else
                    {
                        val = val.Trim().Replace("\"", "").Trim();
                    }
                    val = val.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    // Matches by file name alone, so entries for this add-in in any folder are
                    // removed.
                    if (EndsWithXll(val))
                    {
                        rootKey.DeleteValue(valueName);
                        result = true;
                    }
                }

                rootKey.Close();
                rootKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// 关闭Excel启动时的开始屏幕
        /// </summary>
        private void DisableOfficeStart()
        {
            try
            {
                // Registry names are case-insensitive, so this casing of "Microsoft" opens the
                // same key.
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MicroSoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                foreach (ExcelInfo excelInfo in _listExcelInfo)
                {
                    string version = excelInfo.Mapped;
                    RegistryKey optionsKey = officeKey.OpenSubKey(version + @"\Excel\Options", true);
                    if (optionsKey != null)
                    {
                        object flagObj = optionsKey.GetValue("DisableBootToOfficeStart");
                        // Only versions that already have an Options key are changed. An int
                        // passed to SetValue is stored as a DWORD 1.
                        if (flagObj == null || flagObj.ToString() != "1")
                        {
                            optionsKey.SetValue("DisableBootToOfficeStart", 1);
                        }
                        optionsKey.Close();
                        optionsKey.Dispose();
                    }
                }
                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 启用被Excel禁用的ExWinner项，并清除启动项记录
        /// </summary>
        private void EnabledDisabledItems()
        {
            try
            {
                // First pass: removes disabled-item entries that refer to this add-in.
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MicroSoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                foreach (ExcelInfo excelInfo in _listExcelInfo)
                {
                    string version = excelInfo.Mapped;
                    RegistryKey disabledKey = officeKey.OpenSubKey(version + @"\Excel\Resiliency\DisabledItems", true);
                    if (disabledKey != null)
                    {
                        foreach (string valueName in disabledKey.GetValueNames())
                        {
                            // Entries are binary; removing NULs turns UTF-16 text such as "e\0x\0"
                            // into "ex" before the substring search. A non-binary value throws,
                            // and the catch ends this pass for every remaining version.
                            if (valueName != "(默认)" && Encoding.ASCII.GetString((byte[])disabledKey.GetValue(valueName)).Replace("\0", "").ToLower().Contains("exwinner"))
                            {
                                disabledKey.DeleteValue(valueName, false);
                            }
                        }
                        disabledKey.Close();
                        disabledKey.Dispose();
                    }
                }
                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
            }
            catch (Exception)
            {
            }

            try
            {
                // Second pass, in its own try, so a failure in the first pass does not skip it.
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MicroSoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                foreach (ExcelInfo excelInfo in _listExcelInfo)
                {
                    string version = excelInfo.Mapped;
                    using (RegistryKey resiliencyKey = officeKey.OpenSubKey(version + @"\Excel\Resiliency", true))
                    {
                        // The false argument means a missing StartupItems tree raises no
                        // exception.
                        resiliencyKey?.DeleteSubKeyTree("StartupItems", false);
                        resiliencyKey?.Close();
                    }
                }
                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// 启用所有加载项，取消加载项签名要求
        /// </summary>
        private void EnableAllAddins()
        {
            // Without the HKCU Office key there is nothing to change.
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return;
            }

            foreach (ExcelInfo excelInfo in _listExcelInfo)
            {
                string version = excelInfo.Mapped;
                // Each version has its own try, so one unreadable Security key does not stop the
                // others.
                try
                {
                    RegistryKey securityKey = officeKey.OpenSubKey(version + @"\Excel\Security", true);
                    if (securityKey != null)
                    {
                        // Only values currently set to 1 are reset to 0; absent values are left
                        // absent.
                        object flagObj = securityKey.GetValue("RequireAddinSig");
                        if (flagObj != null && flagObj.ToString() == "1")
                        {
                            securityKey.SetValue("RequireAddinSig", 0);
                        }
                        flagObj = securityKey.GetValue("DisableAllAddins");
                        if (flagObj != null && flagObj.ToString() == "1")
                        {
                            securityKey.SetValue("DisableAllAddins", 0);
                        }
                        securityKey.Close();
                        securityKey.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }

            officeKey.Close();
            officeKey.Dispose();
            Registry.CurrentUser.Close();
        }

        /// <summary>
        /// 受保护视图中不打开来自Internet的文件
        /// </summary>
        private void DisInternetFilesInPV()
        {
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
            if (officeKey != null)
            {
                foreach (ExcelInfo excelInfo in _listExcelInfo)
                {
                    string version = excelInfo.Mapped;
                    try
                    {
                        RegistryKey protectedViewKey = officeKey.OpenSubKey(version + @"\Excel\Security\ProtectedView", true);
                        if (protectedViewKey != null)
                        {
                            object flagObj = protectedViewKey.GetValue("DisableInternetFilesInPV");
                            // Only an explicit 0 is changed to 1; an absent value is not created.
                            if (flagObj != null && flagObj.ToString() == "0")
                            {
                                protectedViewKey.SetValue("DisableInternetFilesInPV", 1);
                            }
                            protectedViewKey.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }
                officeKey.Close();
                officeKey.Dispose();
            }
            Registry.CurrentUser.Close();
        }

        /// <summary>
        /// WPS注册表xll入口下写0
        /// </summary>
        private void DisableWpsReg()
        {
            try
            {
                // Both file names are registered, whichever Excel bitness is installed.
                string xllPath = System.IO.Path.Combine(InstallPath, "ExWinner.xll");
                string xllPath64 = System.IO.Path.Combine(InstallPath, "ExWinner64.xll");
                // A second office suite's tree under the current user; when it is absent, the
                // method returns.
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Kingsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (officeKey == null)
                {
                    return;
                }

                foreach (string subKeyName in officeKey.GetSubKeyNames())
                {
                    double iRet;
                    // Only numeric version subkeys are handled; CreateSubKey below opens
                    // LoadMacros or creates it.
                    if (double.TryParse(subKeyName, out iRet))
                    {
                        //注册表不存在则创建
                        RegistryKey itemsKey = officeKey.CreateSubKey(subKeyName + @"\et\LoadMacros");
                        DisableWpsRegSetValue(itemsKey, xllPath);
                        DisableWpsRegSetValue(itemsKey, xllPath64);

                        itemsKey.Close();
                        itemsKey.Dispose();
                    }
                }
                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Makes sure the given path has a string value "0" in LoadMacros, whether an entry already
        /// exists or not.
        /// </summary>
        private void DisableWpsRegSetValue(RegistryKey itemsReg, string xllPath)
        {
            bool exists = false;
            foreach (string name in itemsReg.GetValueNames())
            {
                // Value names are compared case-insensitively, so every case variant of the path
                // is set.
                if (name.ToLower() == xllPath.ToLower())
                {
                    //设置为0,不加载xll
                    object flagObj = itemsReg.GetValue(name);
                    if (flagObj == null || flagObj.ToString() != "0")
                    {
                        itemsReg.SetValue(name, "0");
                    }
                    exists = true;
                }
            }

            if (!exists)
            {
                // The value name is the full .xll path, and its data is the string "0".
                itemsReg.SetValue(xllPath, "0");
            }
        }

        /// <summary>
        /// 删除旧ExWinner注册信息
        /// </summary>
        private void DelOldExWinnerReg()
        {
            // Deletes two AddIns subkeys under the given root. A missing AddIns key throws a
            // null-reference exception, which is logged. It also closes the root key passed in.
            void DelReg(RegistryKey key)
            {
                try
                {
                    RegistryKey addinsKey = key.OpenSubKey(@"Software\Microsoft\Office\Excel\AddIns", true);
                    addinsKey.DeleteSubKey("ExWinnerLoader", false);
                    addinsKey.DeleteSubKey("ExWinner", false);

                    addinsKey.Close();
                    addinsKey.Dispose();

                    key.Close();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }

            // Runs for the current user and for both HKLM views.
            DelReg(Registry.CurrentUser);
            using (RegistryKey localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                DelReg(localMachine32);
            }
            using (RegistryKey localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                DelReg(localMachine64);
            }
        }
        #endregion





        #region 特殊情况的处理

        private void DelDumpedLnk()
        {
            try
            {
                // Four shortcut names are removed from the desktops and the start menu folders.
                string lnk = string.Format("{0}.lnk", "ExWinner成套报价软件");
                string lnk1 = string.Format("{0}.lnk", "卸载 ExWinner成套报价软件");
                string lnk2 = string.Format("{0}.lnk", "修复工具");
                string lnk3 = string.Format("{0}.lnk", "帮助");
                DelExWinner35Lnk(lnk);
                DelExWinner35Lnk(lnk1);
                DelExWinner35Lnk(lnk2);
                DelExWinner35Lnk(lnk3);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each location is checked before deleting. An exception ends the search for this name
        /// only, because each name gets its own call.
        /// </summary>
        private void DelExWinner35Lnk(string lnkName)
        {
            try
            {
                //桌面
                string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }
                // Desktop and DesktopDirectory usually resolve to the same folder; the existence
                // check keeps the second lookup from failing.
                desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }
                desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }

                //开始菜单
                string startupLnk = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                // Looks under the user's Programs folder in two product folder variants.
                desktopLnk = Path.Combine(startupLnk, "示例软件", "ExWinner成套报价软件", lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }
                desktopLnk = Path.Combine(startupLnk, "示例软件", "ExWinner成套报价软件(DHub)", lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }

                // Repeats the same two folders under the all-users Programs folder.
                startupLnk = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                desktopLnk = Path.Combine(startupLnk, "示例软件", "ExWinner成套报价软件", lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }
                desktopLnk = Path.Combine(startupLnk, "示例软件", "ExWinner成套报价软件(DHub)", lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates two desktop help shortcuts, each with its own icon file.
        /// </summary>
        private void CreateHelpLnk()
        {
            string helpUrl = "http://www.vendor-site.example/download/exwinner_con.php";
            string courseUrl = "http://training.vendor-site.example/index.php?catid=58";

            CreateHelpLnk("ExWinner安装指南", helpUrl, "ExInstall.ico");
            CreateHelpLnk("ExWinner视频教程", courseUrl, "ExCourse.ico");
        }

        private void CreateHelpLnk(string title, string url, string icoName)
        {
            try
            {
                // No shortcut is written when its icon is missing from InstallPath\Resources.
                string icoPath = Path.Combine(InstallPath, "Resources", icoName);
                if (!File.Exists(icoPath))
                {
                    return;
                }

                // Writes an INI-style .url internet shortcut, replacing any existing file of the
                // same title.
                string lnkPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), title + ".url");
                if (System.IO.File.Exists(lnkPath))
                {
                    System.IO.File.Delete(lnkPath);
                }
                System.IO.StreamWriter sw = System.IO.File.CreateText(lnkPath);
                sw.WriteLine("[InternetShortcut]");
                sw.WriteLine("URL=" + url);
                sw.WriteLine("IDList=");
                sw.WriteLine("HotKey=0");
                sw.WriteLine("IconFile=" + icoPath);
                sw.WriteLine("IconIndex=0");
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the two shortcuts that CreateHelpLnk makes, by title.
        /// </summary>
        public void DeleteHelpLnk()
        {
            DeleteHelpLnk("ExWinner安装指南");
            DeleteHelpLnk("ExWinner视频教程");
        }

        /// <summary>
        /// No catch here, so I/O errors reach the caller.
        /// </summary>
        public void DeleteHelpLnk(string title)
        {
            string lnkPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), title + ".url");
            if (System.IO.File.Exists(lnkPath))
            {
                System.IO.File.Delete(lnkPath);
            }
        }

        /// <summary>
        /// 删除其他中加载入口中的写入，再写，防止编号错写
        /// </summary>
        private void DelOtherXllReg()
        {
            // For each Excel, removes entries that point at other copies while keeping the current
            // one.
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return;
            }

            foreach (ExcelInfo excelInfo in _listExcelInfo)
            {
                DelOtherTrustedLocationReg(officeKey, excelInfo);
                DelOtherOpenOptionReg(officeKey, excelInfo);
            }

            officeKey.Close();
            officeKey.Dispose();
            Registry.CurrentUser.Close();
        }

        /// <summary>
        /// Keeps the location equal to InstallPath. Any other location is deleted when its folder
        /// is missing or holds either .xll.
        /// </summary>
        private static void DelOtherTrustedLocationReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            try
            {
                // A null InstallPath becomes "", so it matches no real location.
                string xllDir = (InstallPath ?? string.Empty).ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                RegistryKey rootKey = excelKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Security\Trusted Locations", true);  //2007 or 2010
                if (rootKey == null)
                {
                    return;
                }

                foreach (string subKeyName in new List<string>(rootKey.GetSubKeyNames()))
                {
                    int iRet;
                    if (subKeyName.ToLower().StartsWith("location") && int.TryParse(subKeyName.ToLower().Replace("location", ""), out iRet))
                    {
                        RegistryKey tmpKey = rootKey.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                        if (tmpKey != null)
                        {
                            var path = tmpKey.GetValue("Path")?.ToString() ?? string.Empty; //  Location1路径
                            path = path.Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                            // The current folder is skipped even if it contains the .xll, so
                            // WriteTrustedLocationReg later finds it already present.
                            if (xllDir != path)
                            {
                                if (!Directory.Exists(path) || File.Exists(Path.Combine(path, "exwinner.xll")) || File.Exists(Path.Combine(path, "exwinner64.xll")))
                                {
                                    rootKey.DeleteSubKey(subKeyName, false);
                                }
                            }

                            tmpKey.Close();
                        }
                    }
                }

                rootKey.Close();
                rootKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private static void DelOtherOpenOptionReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            try
            {
                // The expected file for this Excel's bitness, normalised the same way as the
                // registry values.
                string xllFile = Path.Combine(InstallPath, excelInfo.Bitness == "32" ? "ExWinner.xll" : "ExWinner64.xll");
                xllFile = xllFile.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                RegistryKey rootKey = excelKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Options", true);  //2007 or 2010
                if (rootKey == null)
                {
                    return;
                }

                var valueNames = new List<string>(rootKey.GetValueNames());
                var valueOpenNames = valueNames.FindAll(n =>
                {
                    int iRet;
                    return n.ToLower().StartsWith("open") &&
                    (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out iRet));
                });

                foreach (string valueName in valueOpenNames)
                {
                    var val = (rootKey.GetValue(valueName)?.ToString());
                    if (string.IsNullOrWhiteSpace(val))
                    {
                        continue;
                    }

                    //去掉/R xxx
                    if (val.Trim().ToLower().StartsWith("/r "))
                    {
                        val = val.Trim().Substring(3);
                    }
                    val = val.Replace("\"", "").Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                    // Example: for 64-bit Excel with InstallPath C:\A, "/R C:\A\ExWinner64.xll" is
                    // kept, while "D:\Old\ExWinner.xll" and "C:\A\ExWinner.xll" are both removed.
                    if (xllFile != val)
                    {
                        if (val.EndsWith("exwinner.xll") || val.EndsWith("exwinner64.xll"))
                        {
                            rootKey.DeleteValue(valueName);
                        }
                    }
                }

                rootKey.Close();
                rootKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        #endregion

        #region 手动修复
        /// <summary>
        /// Seeds the Excel install location from user input first, so that the Install discovery
        /// finds that exe.
        /// </summary>
        public override bool ManualRepair(string excelExePath, string excelVersion)
        {
            RepairExcelReg(excelExePath, excelVersion);
            return Install();
        }

        /// <summary>
        /// 修复excel注册信息
        /// </summary>
        /// <param name="excelExePath"></param>
        /// <param name="excelVersion"></param>
        private void RepairExcelReg(string excelExePath, string excelVersion)
        {
            try
            {
                string excelKeyVersion = "";
                // The version is chosen by substring: "Excel 2016" maps to "16.0". A string with
                // none of the four years leaves it empty, and nothing is done.
                if (excelVersion.IndexOf("2007") > -1)
                {
                    excelKeyVersion = "12.0";
                }
                else if (excelVersion.IndexOf("2010") > -1)
                {
                    excelKeyVersion = "14.0";
                }
                else if (excelVersion.IndexOf("2013") > -1)
                {
                    excelKeyVersion = "15.0";
                }
                else if (excelVersion.IndexOf("2016") > -1)
                {
                    excelKeyVersion = "16.0";
                }

                if (string.IsNullOrEmpty(excelKeyVersion))
                {
                    return;
                }

                // Registry.LocalMachine uses the process's own registry view; GetExcelInfo later
                // scans both views, so the value is found either way.
                RegistryKey officeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (officeKey == null)
                {
                    Registry.LocalMachine.Close();
                    return;
                }

                //目录是否存在，不存在则创建
                RegistryKey excelVerKey = officeKey.OpenSubKey(excelKeyVersion, true);
                if (excelVerKey == null)
                {
                    excelVerKey = officeKey.CreateSubKey(excelKeyVersion);
                }

                RegistryKey excelInsRootKey = excelVerKey.OpenSubKey("Excel", true);
                if (excelInsRootKey == null)
                {
                    excelInsRootKey = excelVerKey.CreateSubKey("Excel");
                }

                RegistryKey excelInstallRootKey = excelInsRootKey.OpenSubKey("InstallRoot", true);
                if (excelInstallRootKey == null)
                {
                    excelInstallRootKey = excelInsRootKey.CreateSubKey("InstallRoot");
                }

                // The first value under InstallRoot is what GetExcelInfo reads, and an exe path
                // passes its File.Exists check directly.
                excelInstallRootKey.SetValue("Path", excelExePath);

                excelVerKey.Close();
                excelVerKey.Dispose();
                excelInsRootKey.Close();
                excelInsRootKey.Dispose();
                excelInstallRootKey.Close();
                excelInstallRootKey.Dispose();
                officeKey.Close();
                officeKey.Dispose();
                Registry.LocalMachine.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// 备份文件
        /// </summary>
        /// <param name="filePath"></param>
        private void BackFile(string filePath)
        {
            // An existing .bak is never overwritten, so the first backup is kept.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath) || File.Exists(filePath + ".bak"))
            {
                return;
            }

            try
            {
                File.Copy(filePath, filePath + ".bak");
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// 处理Excel Manifest文件
        /// </summary>
        /// <param name="manifestPath"></param>
        private void UpdateExcelManifest(string manifestPath)
        {
            if (string.IsNullOrEmpty(manifestPath) || !File.Exists(manifestPath))
            {
                return;
            }

            // The manifest is backed up before it is changed.
            BackFile(manifestPath);

            try
            {
                XmlDocument myXMlDoc = new XmlDocument();
                // With no resolver, external resources such as DTDs are not fetched while loading.
                myXMlDoc.XmlResolver = null;
                myXMlDoc.Load(manifestPath);
                XmlElement myXMLElementNode = myXMlDoc.DocumentElement;

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(myXMlDoc.NameTable);
                // The prefix binds the asm.v1 namespace so that XPath matches elements that use it
                // as the default namespace.
                nsmgr.AddNamespace("lead", "urn:schemas-microsoft-com:asm.v1");
                foreach (XmlNode dependencyNode in myXMlDoc.SelectNodes("//lead:dependency", nsmgr))  //查找节点dependency
                {
                    // Only the first child of each dependency's first child is checked. A match
                    // with the token that is written below leaves the file unchanged.
                    if (dependencyNode.FirstChild?.FirstChild?.Attributes["publicKeyToken"]?.Value == "6595b64144ccf1df")
                    {
                        return;
                    }
                }

                //构建一个新节点
                XmlNode dependency = myXMlDoc.CreateNode(XmlNodeType.Element, "dependency", myXMLElementNode.NamespaceURI);
                //将节点添加渎指定节点集合中
                myXMLElementNode.AppendChild(dependency);
                //将注释添加到新节点之前
                var comment = myXMlDoc.CreateComment(" 启用 Windows 公共控件和对话框的主题(Windows XP 和更高版本) ");
                // The comment is placed just before the appended dependency element.
                dependency.ParentNode.InsertBefore(comment, dependency);

                //构建一个新节点
                XmlNode dependentAssembly = myXMlDoc.CreateNode(XmlNodeType.Element, "dependentAssembly", myXMLElementNode.NamespaceURI);
                //将节点添加渎指定节点集合中
                dependency.AppendChild(dependentAssembly);

                // All new elements use the root element's namespace, so they match the existing
                // ones.
                XmlNode assemblyIdentity = myXMlDoc.CreateNode(XmlNodeType.Element, "assemblyIdentity", myXMLElementNode.NamespaceURI);
                dependentAssembly.AppendChild(assemblyIdentity);

                if (assemblyIdentity is XmlElement ele)
                {
                    ele.SetAttribute("type", "win32");
                    ele.SetAttribute("name", "Microsoft.Windows.Common-Controls");
                    ele.SetAttribute("version", "6.0.0.0");
                    ele.SetAttribute("processorArchitecture", "*");
                    ele.SetAttribute("publicKeyToken", "6595b64144ccf1df");
                    ele.SetAttribute("language", "*");
                }

                // Overwrites the original manifest; the .bak copy keeps the earlier content.
                myXMlDoc.Save(manifestPath);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        #endregion
    }
}
