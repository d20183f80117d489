/*
 * Registers, repairs and removes the per-user registry entries that let Excel load the add-in's
 * XLL from InstallPath, and clears settings that block it. Install, UnInstall and Repair4Start
 * each first call GetExcelInfo, which reads both HKLM views for Office version keys of 12.0 or
 * more, keeps one ExcelInfo per Excel.exe path with its version key and bitness, and sorts them
 * into _listExcelInfo. Many later steps walk that shared list and edit the same version keys under
 * HKCU. Registration is a Trusted Locations LocationN subkey plus an OPEN value of /R and the
 * quoted XLL path; removal deletes entries pointing at the XLL files.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Xml;
using log4net;

namespace Velnera.Utils
{
    /// <summary>
    /// Excel Winner 报价软件修复类
    /// </summary>
    public sealed class RepairExWinner : RepairInstall
    {
        /// <summary>
        /// 系统中已安装的Excel信息
        /// </summary>
        private List<ExcelInfo> _listExcelInfo = new List<ExcelInfo>();

        /// <summary>
        /// Excel Winner 报价软件修复日志（用于写日志使用）
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(RepairExWinner));

        /// <summary>
        /// 构造实例
        /// </summary>
        public RepairExWinner()
        {

        }

        /// <summary>
        /// 释放非托管资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Only the shared list is released; once the field is null, a later Install, UnInstall
            // or Repair4Start would fail at the Clear in GetExcelInfo, so an instance cannot be
            // reused after disposal.
            this._listExcelInfo.Clear();
            this._listExcelInfo = null;
        }

        /// <summary>
        /// GetExcelInfo must run first because the later steps that touch Excel settings iterate
        /// _listExcelInfo. The stale-entry deletions run before WriteXllReg, so the write step
        /// finds the entries that already match InstallPath and only adds what is missing. Only the
        /// final step's result is returned.
        /// </summary>
        public override bool Install()
        {
            /*先获取office信息*/
            GetExcelInfo();

            /*开启加载项*/
            DisInternetFilesInPV();
            EnableAllAddins();
            EnabledDisabledItems();
            DisableWpsReg();
            DisableOfficeStart();
            DisableHeighDpi();
            DisableKingSoftAddin();

            /*删除垃圾注册*/
            DelOtherXllReg();
            // Runs before WriteXllReg: trusted locations and OPEN values for other paths, or for
            // the XLL of the other bitness, are dropped, while the entries matching InstallPath
            // are left so the write step keeps them instead of adding duplicates.
            DelOldExWinnerReg();
            DelDumpedLnk();
            DelStartInfo();
            DelFirstFlag();
            DelCache();
            DelCustomReport();

            /*修复！如果 密度可调整，感叹号 的问题*/
            ChangeEvn4Xp();

            AddFormula4Xml();

            AddReg4Dwg();

            EnableFips4GetMd5();
            CompatibilityOldStart();

            /*修复软件安装路径*/
            WriteInstallPath("ExWinner", "ExWinner成套报价软件");

            // True only when at least one detected Excel version got both a trusted location and
            // an OPEN value, or already had them; with no Excel detected it is false.
            return WriteXllReg();
        }

        /// <summary>
        /// Only the disabled-item and StartupItems cleanup and the DPI reset run before removal,
        /// and the result comes only from DeletAllXllReg, which is false when nothing was deleted,
        /// even if nothing was there to delete.
        /// </summary>
        public override bool UnInstall()
        {
            /*先获取office信息*/
            GetExcelInfo();

            /*关闭加载项*/
            EnabledDisabledItems();
            DelDisableHeighDpi();

            /*删除定制报表*/
            DelCustomReport();

            /*删除软件安装路径*/
            DeleteInstallPath("ExWinner");

            /*删除XLL文件载入位置和加载项引用*/
            return DeletAllXllReg();
        }

        /// <summary>
        /// A lighter pass than Install: it rescans Excel, re-enables add-ins, removes stale
        /// registrations and shortcuts, then re-registers; the protected-view change, the
        /// start-info, cache and report cleanup and the extra additions made by Install are not run
        /// here.
        /// </summary>
        public override bool Repair4Start()
        {
            /*先获取office信息*/
            GetExcelInfo();

            /*开启加载项*/
            EnableAllAddins();
            EnabledDisabledItems();
            DisableWpsReg();
            DisableOfficeStart();
            DisableHeighDpi();

            /*删除垃圾注册*/
            DelOtherXllReg();
            DelOldExWinnerReg();
            DelDumpedLnk();

            /*修复！如果 密度可调整，感叹号 的问题*/
            ChangeEvn4Xp();

            /*修复软件安装路径*/
            WriteInstallPath("ExWinner", "ExWinner成套报价软件");

            return WriteXllReg();
        }

        /// <summary>
        /// 获取并保存系统Office信息
        /// </summary>
        private void GetExcelInfo()
        {
            /*先清空*/
            this._listExcelInfo.Clear();

            /*获取32位系统excel信息*/
            GetExcelInfo(RegistryView.Registry32);

            /*获取64位系统excel信息*/
            GetExcelInfo(RegistryView.Registry64);

            /*根据Version特性进行排序*/
            this._listExcelInfo.Sort(Compare);
        }

        /// <summary>
        /// 从注册表中获取所有Excel位置、版本和系统关联键值
        /// </summary>
        /// <param name="registryView">查询系统注册表的方式（32位or64位）</param>
        private void GetExcelInfo(RegistryView registryView)
        {
            #region 获取系统的Office信息
            // HKLM is opened in the given view so that on 64-bit Windows both the native and the
            // WOW64-redirected Office keys are read; on a 32-bit OS both calls see the same tree,
            // and the path check below stops duplicates.
            RegistryKey localMachine;
            using (localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                // ExecuteKey rights allow reading and enumerating only; a missing Office key
                // leaves the list unchanged for this view.
                RegistryKey officeKey = localMachine.OpenSubKey("SOFTWARE\\Microsoft\\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                /*office安装根目录存在*/
                if (officeKey != null)
                {
                    string[] officeVersions = officeKey.GetSubKeyNames();
                    foreach (string officeVersionKey in officeVersions)
                    {
                        /*确认office版本不小于2007*/
                        double tmpVersion;
                        // Version keys are names like 16.0; names that are not numbers and
                        // versions below 12.0 are skipped. Example: 11.0 fails the range check,
                        // 15.0 passes.
                        if (!double.TryParse(officeVersionKey, out tmpVersion) || tmpVersion < 12.0d)
                        {
                            continue;
                        }

                        /*查询一下是否有Excel的安装根注册表根键*/
                        RegistryKey regInfo = officeKey.OpenSubKey(officeVersionKey + "\\Excel\\InstallRoot", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                        // The first value of InstallRoot is used whatever its name; a key with no
                        // values is skipped.
                        if (regInfo != null && regInfo.ValueCount > 0)
                        {
                            /*获取用户安装的excel的安装路径*/
                            string excelPath = regInfo.GetValue(regInfo.GetValueNames()[0]).ToString();
                            // The stored value may be the exe itself or the folder holding it;
                            // when it is not an existing file, Excel.exe is appended, so a folder
                            // value such as C:\Office\Root\Office16\ becomes
                            // C:\Office\Root\Office16\Excel.exe.
                            if (!File.Exists(excelPath))
                            {
                                excelPath = Path.Combine(regInfo.GetValue(regInfo.GetValueNames()[0]).ToString(), "Excel.exe");
                            }

                            // Entries whose exe is not on disk are dropped, so a stale registry
                            // entry yields no ExcelInfo.
                            if (File.Exists(excelPath))
                            {
                                // Both views can point at the same install; the exact,
                                // case-sensitive path match keeps only the first ExcelInfo for it,
                                // which comes from the 32-bit view because that view is queried
                                // first.
                                if (this._listExcelInfo.Find(s => s.FullPath.Equals(excelPath)) == null)
                                {
                                    this._listExcelInfo.Add(GetExcelInfo(officeKey, officeVersionKey, excelPath));
                                }
                            }
                        }

                        // regInfo is null when InstallRoot is missing, hence the null-conditional
                        // close.
                        regInfo?.Close();
                        regInfo?.Dispose();
                    }

                    officeKey.Close();
                    officeKey.Dispose();
                }
            }

            #endregion
        }

        /// <summary>
        /// 获取Excel信息，版本、路径、位数
        /// </summary>
        /// <param name="officeKey">Office根注册表</param>
        /// <param name="valuename">MapVersion字段</param>
        /// <param name="excelPath">Excel路径</param>
        /// <returns></returns>
        private ExcelInfo GetExcelInfo(RegistryKey officeKey, string valuename, string excelPath)
        {
            // Bitness is settled in up to three steps: the exe's PE header, then the Bitness value
            // under the same version's Outlook key, then the OS word size.
            ExcelInfo excelInfo = new ExcelInfo()
            {
                FullPath = excelPath,
                Mapped = valuename,
                Bitness = GetExcelBitByExe(excelPath)
            };

            //检测Excel位数
            if (string.IsNullOrEmpty(excelInfo.Bitness))
            {
                RegistryKey outlookKey = officeKey.OpenSubKey(valuename + "\\Outlook", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

                // Only x86 and x64, in any letter case, are recognised; any other value leaves
                // Bitness empty and falls through to the OS check.
                if (outlookKey != null && outlookKey.GetValue("Bitness") != null)
                {
                    if (outlookKey.GetValue("Bitness").ToString().ToLower() == "x86")
                    {
                        excelInfo.Bitness = "32";
                    }
                    else if (outlookKey.GetValue("Bitness").ToString().ToLower() == "x64")
                    {
                        excelInfo.Bitness = "64";
                    }
                }

                outlookKey?.Close();
                outlookKey?.Dispose();
            }

            if (string.IsNullOrEmpty(excelInfo.Bitness))
            {
                // Last resort: the OS word size decides, so on a 64-bit OS this gives 64 and
                // therefore the 64-bit XLL in WriteOpenOptionReg.
                excelInfo.Bitness = Environment.Is64BitOperatingSystem ? "64" : "32";
            }

            return excelInfo;
        }

        /// <summary>
        /// 从exe本身获取excel位数
        /// </summary>
        /// <param name="excelExePath"></param>
        /// <returns></returns>
        private string GetExcelBitByExe(string excelExePath)
        {
            // Returns 32, 64, or an empty string when the file can't be read or no signature is
            // found; every exception is swallowed so the caller can fall back to its other checks.
            string bit = "";
            try
            {
                using (FileStream exeFile = new FileStream(excelExePath, FileMode.Open, FileAccess.Read))
                {
                    string strHeader = "";
                    using (BinaryReader exeReader = new BinaryReader(exeFile, Encoding.UTF8))
                    {
                        // At most the first 1024 bytes are read; the search below only finds the
                        // signature if it lies within them.
                        int fileLen = (int)exeFile.Length;
                        if (fileLen > 1024)
                        {
                            fileLen = 1024;
                        }
                        byte[] header = exeReader.ReadBytes(fileLen);
                        // UTF-8 decoding maps each ASCII byte, NUL included, to the same character
                        // and only replaces invalid sequences, so the ASCII patterns below can be
                        // found with plain string searches.
                        strHeader = Encoding.UTF8.GetString(header);
                        exeReader.Close();
                    }

                    // Quick pre-check: a header without PE anywhere skips the pattern loop and
                    // returns empty.
                    if (strHeader.IndexOf("PE") >= 0)
                    {
                        StringBuilder strPE = new StringBuilder("\u0000");
                        string strLCode = "";
                        string strDCode = "";

                        // Each pass looks for NUL, P, E, then 1 to 10 NULs, then L or d. In the PE
                        // format the signature PE is followed by two zero bytes and then the
                        // little-endian machine type, whose first byte is 0x4C (L) for x86 and
                        // 0x64 (d) for x64, so a normal header matches on the second pass; a zero
                        // byte is also required just before PE.
                        for (int i = 0; i < 10; i++)
                        {
                            strLCode = "\0PE" + strPE.ToString() + "L";
                            strDCode = "\0PE" + strPE.ToString() + "d";

                            // L is tested before d on each pass, and the first pass that matches
                            // either one wins.
                            if (strHeader.IndexOf(strLCode) >= 0)
                            {
                                bit = "32";
                                break;
                            }
                            else if (strHeader.IndexOf(strDCode) >= 0)
                            {
                                bit = "64";
                                break;
                            }

                            // Lengthens the run of NULs by one for the next pass.
                            strPE.Append("\u0000");
                        }
                    }

                    exeFile.Close();
                }
            }
            catch (Exception)
            {
                //忽略读取excel文件头的报错
            }
            return bit;            
        }

        /// <summary>
        /// 生成Location/OPEN字段
        /// </summary>
        /// <param name="lsNames">Location名称</param>
        /// <returns></returns>
        private string GetLocationName(List<string> lsNames)
        {
            // A null list means the Trusted Locations key was just created, so numbering starts at
            // Location0.
            if (lsNames == null)
            {
                return "Location0";
            }

            string strFlag;
            string strFormat = "Location";

            int i = 0;
            // Returns the lowest free LocationN. Example: existing Location0, Location1 and
            // Location3 give Location2.
            while (true)
            {
                strFlag = strFormat + i.ToString();
                if (lsNames.Contains(strFlag) == false)
                {
                    return strFlag;
                }
                i++;
            }
        }

        /// <summary>
        /// 生成Location/OPEN字段
        /// </summary>
        /// <param name="lsNames">Open名称</param>
        /// <returns></returns>
        private string GetOpenName(List<string> lsNames)
        {
            // A null list means the Options key was just created, so the first name is plain OPEN.
            if (lsNames == null)
            {
                return "OPEN";
            }

            string strFlag = "OPEN";
            string strFormat = "OPEN";

            int i = 0;
            while (true)
            {
                // The unnumbered OPEN comes first, then OPEN1, OPEN2 and so on; existing OPEN and
                // OPEN1 give OPEN2. The list holds every value name in Options, which only matters
                // where a name equals a candidate.
                if (i > 0)
                {
                    strFlag = strFormat + i.ToString();
                }
                if (lsNames.Contains(strFlag) == false)
                {
                    return strFlag;
                }
                i++;
            }
        }

        /// <summary>
        /// 根据Excel版本排序
        /// </summary>
        /// <param name="x">版本x</param>
        /// <param name="y">版本y</param>
        /// <returns></returns>
        private int Compare(ExcelInfo x, ExcelInfo y)
        {
            // Orders by numeric version key, ascending; a key that fails to parse counts as 0 and
            // sorts first. Example: 16.0 against 14.0 returns 1, so 14.0 comes before 16.0.
            double xDouble;
            double.TryParse(x.Mapped, out xDouble);
            double yDouble;
            double.TryParse(y.Mapped, out yDouble);
            if (xDouble == yDouble)
            {
                return (0);
            }
            if (xDouble > yDouble)
            {
                return (1);
            }
            return (-1);
        }

        /// <summary>
        /// 生成并保存ExWinner Xll文件
        /// </summary>
        /// <returns></returns>
        private bool WriteXllReg()
        {

            // Stays false when the HKCU Office key is missing or the list is empty.
            bool success = false;

            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Office",
                RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return success;
            }

            /*更换每一个Excel引用session位置和自定义映射的Online项。*/
            foreach (ExcelInfo item in this._listExcelInfo)
            {
                // The && short-circuits, so a version's OPEN value is only written when its
                // trusted-location step succeeded; one fully successful version makes the whole
                // result true.
                if (WriteTrustedLocationReg(officeKey, item) && WriteOpenOptionReg(officeKey, item))
                {
                    success = true;
                }
            }

            officeKey.Close();
            officeKey.Dispose();

            Registry.CurrentUser.Close();

            return success;
        }

        /// <summary>
        /// 保存Xll被加载位置
        /// </summary>
        /// <param name="officeKey">officeKeys</param>
        /// <param name="excelInfo">ExcelInfo</param>
        /// <returns></returns>
        private bool WriteTrustedLocationReg(RegistryKey officeKey, ExcelInfo excelInfo)
        {
            try
            {
                // Set when a numbered location already holds InstallPath, so no duplicate is
                // added.
                bool isHasNewPath = false;
                // Stays null when the Trusted Locations key has to be created, which makes
                // GetLocationName return Location0.
                List<string> locationValues = null;

                string installPath = InstallPath;

                /*替换注册表加载项扩展dll位置*/
                RegistryKey excelRegKey = officeKey.OpenSubKey(excelInfo.Mapped + "\\Excel\\Security\\Trusted Locations", true);

                if (excelRegKey != null)
                {
                    locationValues = new List<string>(excelRegKey.GetSubKeyNames());
                    // Only subkeys named location followed by an integer, in any case, are
                    // examined, e.g. Location3 or location12; plain Location or LocationX are
                    // ignored.
                    foreach (string location in locationValues.FindAll(loc => loc.ToLower().StartsWith("location") && int.TryParse(loc.ToLower().Replace("location", ""), out int _)))
                    {
                        RegistryKey locationKey = excelRegKey.OpenSubKey(location, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                        object path = locationKey?.GetValue("Path");
                        locationKey?.Close();

                        // Both paths are lowercased, forward slashes turned into backslashes and
                        // trailing separators removed before comparing, so C:/App/ and c:\app
                        // match.
                        if (path != null && installPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar) == path.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                        {
                            isHasNewPath = true;
                        }
                    }
                }
                else if (officeKey.OpenSubKey(excelInfo.Mapped, true) != null)
                {
                    // The version key exists under HKCU but lacks the Trusted Locations tree;
                    // CreateSubKey creates each missing level and opens any that exist.
                    excelRegKey = officeKey.CreateSubKey(excelInfo.Mapped + "\\Excel")
                        .CreateSubKey("Security")
                        .CreateSubKey("Trusted Locations");
                }
                else
                {
                    // No HKCU key for this version means there are no per-user settings for it
                    // yet; that counts as success with nothing written.
                    return true;
                }

                if (excelRegKey != null && !isHasNewPath)
                {
                    /*Location，生成自动生成字段且保证不重复*/
                    string locationFlag = GetLocationName(locationValues);
                    // AllowSubfolders is written as DWORD 1 so folders below InstallPath are
                    // covered too; Path is written as a string.
                    RegistryKey locationRoot = excelRegKey.CreateSubKey(locationFlag);
                    locationRoot.SetValue("AllowSubfolders", 1, RegistryValueKind.DWord);
                    locationRoot.SetValue("Path", installPath);

                    locationRoot.Close();
                    locationRoot.Dispose();
                }

                excelRegKey?.Close();
                excelRegKey?.Dispose();

            }
            catch (Exception ex)
            {
                // Failures go to the console, not to log, and make this version fail in
                // WriteXllReg.
                Console.WriteLine(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// 保存载入xll程序的注册位置
        /// </summary>
        /// <param name="officeKey">officeKeys</param>
        /// <param name="excelInfo">ExcelInfo</param>
        /// <returns></returns>
        private bool WriteOpenOptionReg(RegistryKey officeKey, ExcelInfo excelInfo)
        {
            try
            {    /*添加Excel Options快捷方式*/
                // Set when an OPEN value already loads the exact XLL chosen for this bitness;
                // Bitness 32 picks the 32-bit XLL, any other value, 64 included, picks the 64-bit
                // one.
                bool isHasNewPath = false;
                // Stays null when Options has to be created, which makes GetOpenName return plain
                // OPEN.
                List<string> optionsValues = null;

                /*生成xll相对路径*/
                string xllPath = excelInfo.Bitness == "32" ?
                    Path.Combine(InstallPath, "ExWinner.xll") : Path.Combine(InstallPath, "ExWinner64.xll");

                RegistryKey optionsKey = officeKey.OpenSubKey(excelInfo.Mapped + "\\Excel\\Options", true);

                if (optionsKey != null)
                {
                    optionsValues = new List<string>(optionsKey.GetValueNames());
                    // Values named OPEN, or OPEN followed by an integer, in any case, are
                    // examined, e.g. OPEN, OPEN1, open12.
                    foreach (string option in optionsValues.FindAll(n => n.ToLower().StartsWith("open") && (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out int _))))
                    {
                        string xllOnline = (optionsKey.GetValue(option)?.ToString()) ?? string.Empty;

                        // A value matches when it starts with /r and a space and the rest, with
                        // quotes removed and slashes normalised, equals xllPath ignoring case.
                        // Example: /R "C:\App\ExWinner64.xll" matches C:\App\ExWinner64.xll.
                        if (xllOnline.Trim().ToLower().StartsWith("/r ") && xllPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) == xllOnline.Trim().Substring(3).Replace("\"", "").Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar))
                        {
                            isHasNewPath = true;
                        }
                    }
                }
                else
                {
                    // If the version's Excel key is missing too, optionsKey stays null and nothing
                    // is written, yet the method still returns true.
                    optionsKey = officeKey.OpenSubKey(excelInfo.Mapped + "\\Excel", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey)?.CreateSubKey("Options");
                }

                if (optionsKey != null && !isHasNewPath)
                {
                    /*online，生成自动生成字段且保证不重复*/
                    string onlineFlag = GetOpenName(optionsValues);

                    // The path is quoted so spaces survive, e.g. /R "C:\Program
                    // Files\App\ExWinner.xll".
                    optionsKey.SetValue(onlineFlag, $"/R \"{xllPath}\"");
                }

                /*收尾工作*/
                optionsKey?.Close();
                optionsKey?.Dispose();
            }
            catch (Exception ex)
            {
                // Failures go to the console and make this version fail in WriteXllReg.
                Console.WriteLine(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// 删除Xll文件位置和加载项引用
        /// </summary>
        /// <returns></returns>
        private bool DeletAllXllReg()
        {

            // Mirrors WriteXllReg: false when the HKCU Office key is missing, no Excel was
            // detected, or no version had deletions in both steps.
            bool success = false;

            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Office",
                RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return success;
            }

            /*更换每一个Excel引用session位置和自定义映射的Online项。*/
            foreach (ExcelInfo item in this._listExcelInfo)
            {
                // Because of &&, a version's OPEN values are only removed when at least one of its
                // trusted locations was deleted first, and both steps must delete something for
                // the version to count.
                if (DeleteTrustedLocationReg(officeKey, item) && DeleteOpenOptionReg(officeKey, item))
                {
                    success = true;
                }
            }

            officeKey.Close();
            officeKey.Dispose();

            Registry.CurrentUser.Close();

            return success;
        }

        /// <summary>
        /// 删除有Xll被加载位置
        /// </summary>
        /// <param name="excelKey">excelKeys</param>
        /// <param name="excelInfo">ExcelInfo</param>
        /// <returns></returns>
        private static bool DeleteTrustedLocationReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            // True only if at least one LocationN subkey was deleted; a missing key or an
            // exception gives false, and exceptions are logged.
            bool success = false;
            try
            {
                RegistryKey locationKey = excelKey.OpenSubKey(excelInfo.Mapped + "\\Excel\\Security\\Trusted Locations", true);

                if (locationKey == null)
                {
                    return success;
                }

                List<string> locationValues = new List<string>(locationKey.GetSubKeyNames());
                foreach (string locationValue in locationValues)
                {
                    // Same name filter as elsewhere: location followed by an integer, in any case.
                    if (!locationValue.ToLower().StartsWith("location") || !int.TryParse(locationValue.ToLower().Replace("location", ""), out int _))
                    {
                        continue;
                    }

                    RegistryKey tempKey = locationKey.OpenSubKey(locationValue);
                    if (tempKey == null)
                    {
                        continue;
                    }

                    string locationPath = (tempKey.GetValue("Path")?.ToString()) ?? string.Empty;

                    //标准化字符串
                    locationPath = locationPath.Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                    // A location is removed when its folder no longer exists or it contains either
                    // XLL file, so stale locations of other programs are cleared too. An empty
                    // Path becomes an empty string, which Directory.Exists reports as missing, so
                    // that entry is deleted as well.
                    if (!Directory.Exists(locationPath) || File.Exists(Path.Combine(locationPath, "exwinner.xll")) || File.Exists(Path.Combine(locationPath, "exwinner64.xll")))
                    {
                        // With throwOnMissingSubKey false, a subkey that has already gone causes
                        // no exception; tempKey is a separate read-only handle closed after the
                        // delete.
                        locationKey.DeleteSubKey(locationValue, false);
                        success = true;
                    }

                    tempKey.Close();
                    tempKey.Dispose();
                }

                locationKey.Close();
                locationKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return success;
        }

        /// <summary>
        /// 删除载入xll程序的注册位置
        /// </summary>
        /// <param name="excelKey">excelKeys</param>
        /// <param name="excelInfo">ExcelInfo</param>
        /// <returns></returns>
        private static bool DeleteOpenOptionReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            // Matches by file name only, so either XLL is recognised in any folder; callers pass
            // an already lowercased path.
            bool EndsWithXll(string str)
            {
                return str.EndsWith("exwinner.xll") || str.EndsWith("exwinner64.xll");
            }

            bool success = false;

            try
            {
                // True only if at least one OPEN value was deleted.
                RegistryKey optionsKey = excelKey.OpenSubKey(excelInfo.Mapped + "\\Excel\\Options", true);

                if (optionsKey == null)
                {
                    return success;
                }

                List<string> optionsValues = new List<string>(optionsKey.GetValueNames());
                foreach (string optionsValue in optionsValues.FindAll(n => n.ToLower().StartsWith("open") && (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out int _))))
                {
                    string locationPath = (optionsKey.GetValue(optionsValue)?.ToString()) ?? string.Empty;

                    // Strips the /r prefix when present and all quotes, then lowercases and
                    // normalises slashes. Example: /R "D:/Old/ExWinner.xll" becomes
                    // d:\old\exwinner.xll, which ends with the 32-bit XLL name and is deleted.
                    if (locationPath.Trim().ToLower().StartsWith("/r "))
                    {
                        locationPath = locationPath.Trim().Substring(3).Replace("\"", "").Trim();
                    }
                    else
                    {
                        locationPath = locationPath.Trim().Replace("\"", "").Trim();
                    }

                    locationPath = locationPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    if (!EndsWithXll(locationPath))
                    {
                        continue;
                    }

                    // Deleting inside the loop is fine because it runs over a copied list of
                    // names, not the live key.
                    optionsKey.DeleteValue(optionsValue);
                    success = true;
                }

                optionsKey.Close();
                optionsKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return success;
        }

        /// <summary>
        /// 去除 禁用用户启动的选项 注册表项　DisableBootToOfficeStart
        /// </summary>
        private void DisableOfficeStart()
        {
            // DisableBootToOfficeStart is written as DWORD 1 for each detected version that has an
            // Options key; versions without one are skipped. Every error, including a missing HKCU
            // Office key, is silently ignored.
            try
            {
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\MicroSoft\\Office",
                    RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

                foreach (ExcelInfo item in this._listExcelInfo)
                {
                    string excelVersion = item.Mapped;

                    RegistryKey excelKey = officeKey.OpenSubKey(excelVersion + "\\Excel\\Options", true);

                    if (excelKey != null)
                    {
                        /*DisableBootToOfficeStart：Office2013或Office 2016启动选项和禁用用户启动的选项*/
                        object disableBootToOfficeStart = excelKey.GetValue("DisableBootToOfficeStart");
                        // Already set to 1 leaves the value untouched; anything else, or no value,
                        // is overwritten.
                        if (disableBootToOfficeStart == null || disableBootToOfficeStart.ToString() != "1")
                        {
                            excelKey.SetValue("DisableBootToOfficeStart", 1);
                        }

                        excelKey.Close();
                        excelKey.Dispose();
                    }
                }

                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// 去除禁用项
        /// </summary>
        /// <returns></returns>
        private void EnabledDisabledItems()
        {
            // Two independent passes, each in its own try: the first removes disabled-item records
            // that mention the add-in, the second drops each version's StartupItems key; an
            // exception in the first still lets the second run.
            try
            {
                #region 遍历多个Excel version
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\MicroSoft\\Office",
                        RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

                foreach (ExcelInfo item in this._listExcelInfo)
                {
                    string excelVersion = item.Mapped;

                    RegistryKey excelKey = officeKey.OpenSubKey(excelVersion + "\\Excel\\Resiliency\\DisabledItems", true);

                    if (excelKey != null)
                    {
                        foreach (string name in excelKey.GetValueNames())
                        {
                            object val = excelKey.GetValue(name);
                            // DisabledItems values are decoded byte by byte as ASCII with NULs
                            // removed, so text stored two bytes per character becomes plain text
                            // and can be searched for the add-in name ignoring case. A value that
                            // is not a byte array makes the cast throw, which ends this first pass
                            // for all remaining versions.
                            if (name != "(默认)" && Encoding.ASCII.GetString((byte[])val).Replace("\0", "").ToLower().Contains("exwinner"))
                            {
                                // Deleting here is fine because GetValueNames returned a separate
                                // array.
                                excelKey.DeleteValue(name, false);
                            }
                        }
                        excelKey.Close();
                        excelKey.Dispose();
                    }
                }

                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
                #endregion
            }
            catch (Exception)
            {
                //ignore
            }

            try
            {
                #region 删除有问题的加载启动项
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\MicroSoft\\Office",
                        RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                foreach (ExcelInfo item in this._listExcelInfo)
                {
                    string excelVersion = item.Mapped;

                    // The using disposes excelKey even on error; passing false lets
                    // DeleteSubKeyTree ignore a missing StartupItems key.
                    using (RegistryKey excelKey = officeKey.OpenSubKey(excelVersion + "\\Excel\\Resiliency", true))
                    {
                        excelKey?.DeleteSubKeyTree("StartupItems", false);
                        excelKey?.Close();
                    }
                }

                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
                #endregion
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// 开启EXCEL所有加载项
        /// </summary>
        /// <returns></returns>
        private void EnableAllAddins()
        {
            // The outer open is not inside a try; the try is per version, so one version failing
            // does not stop the rest.
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return;
            }

            foreach (ExcelInfo item in this._listExcelInfo)
            {
                string excelVersion = item.Mapped;

                try
                {
                    RegistryKey excelKey = officeKey.OpenSubKey(excelVersion + "\\Excel\\Security", true);

                    if (excelKey != null)
                    {
                        //禁止启动停用的加载项 （删除停用）
                        object requireAddinSig = excelKey.GetValue("RequireAddinSig");
                        // RequireAddinSig is only changed from 1 to 0, and DisableAllAddins the
                        // same way below; missing values stay missing.
                        if (requireAddinSig != null && requireAddinSig.ToString() == "1")
                        {
                            excelKey.SetValue("RequireAddinSig", 0);
                        }

                        //禁用所有加载项（删除所有加载的数据）OPEN Location0 
                        object disableAllAddins = excelKey.GetValue("DisableAllAddins");
                        if (disableAllAddins != null && disableAllAddins.ToString() == "1")
                        {
                            excelKey.SetValue("DisableAllAddins", 0);
                        }

                        excelKey.Close();
                        excelKey.Dispose();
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
        /// 修复ExcelWinner加载项禁止在“受保护的视图”中打开
        /// </summary>
        private void DisInternetFilesInPV()
        {
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

            if (officeKey != null)
            {
                foreach (ExcelInfo item in this._listExcelInfo)
                {
                    string excelVersion = item.Mapped;

                    try
                    {
                        RegistryKey excelKey = officeKey.OpenSubKey(excelVersion + "\\Excel\\Security\\ProtectedView", true);

                        if (excelKey != null)
                        {
                            //对来自外部的文件在“受保护的视图”中打开附加文件如果设置为开启，则*.xll文件无法再“受保护的视图”中打开
                            object disableInternetFilesInPV = excelKey.GetValue("DisableInternetFilesInPV");
                            // Only an existing value of 0 is switched to 1; a missing value or any
                            // other number is left as it is.
                            if (disableInternetFilesInPV != null && disableInternetFilesInPV.ToString() == "0")
                            {
                                excelKey.SetValue("DisableInternetFilesInPV", 1);
                            }


                            excelKey.Close();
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
        /// 修复Wps中的加载项问题
        /// </summary>
        private void DisableWpsReg()
        {
            try
            {
                // Both XLL paths are registered whatever Excel bitness was found; this step does
                // not use _listExcelInfo. A null InstallPath makes Path.Combine throw, which is
                // logged.
                string xllpath = Path.Combine(InstallPath, "ExWinner.xll");
                string xll64path = Path.Combine(InstallPath, "ExWinner64.xll");
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Kingsoft\\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                // A missing key of this other office suite returns early without logging.
                if (officeKey == null)
                {
                    return;
                }
                foreach (string et in officeKey.GetSubKeyNames())
                {
                    // Only numeric version subkeys get a LoadMacros key; CreateSubKey opens the
                    // et\LoadMacros chain if present or creates it.
                    if (double.TryParse(et, out double etNum))
                    {
                        RegistryKey itemsKey = officeKey.CreateSubKey(et + "\\et\\LoadMacros");

                        DisableWpsRegSetValue(itemsKey, xllpath);
                        DisableWpsRegSetValue(itemsKey, xll64path);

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
        /// 修复Wps中的加载项问题
        /// </summary>
        /// <param name="itemsReg">加载项注册表</param>
        /// <param name="xllPath">xll路径</param>
        private void DisableWpsRegSetValue(RegistryKey itemsReg, string xllPath)
        {
            // Names are compared to xllPath ignoring case; every matching name is set to the
            // string 0 if it isn't already, and xllPath itself is added only when none matched.
            // Example: an existing c:\app\exwinner.xll of 1 becomes 0 and no new value is created.
            bool isHasPath = false;
            foreach (string name in itemsReg.GetValueNames())
            {
                if (name.ToLower() == xllPath.ToLower())
                {
                    object trust = itemsReg.GetValue(name);
                    if (trust == null || trust.ToString() != "0")
                    {
                        itemsReg.SetValue(name, "0");
                    }
                    isHasPath = true;
                }
            }

            if (!isHasPath)
            {
                itemsReg.SetValue(xllPath, "0");
            }
        }

        /// <summary>
        /// 反正是个老东西，直接删除算了。上一个算法包含的现存的，没有清理的。
        /// </summary>
        private void DelOldExWinnerReg()
        {
            // Deletes the ExWinnerLoader and ExWinner subkeys under the AddIns key of the given
            // root; false makes a missing subkey harmless. If AddIns itself is absent, the null
            // key throws and the exception is only logged.
            void DelReg(RegistryKey key)
            {
                try
                {
                    RegistryKey excelAddinsReg = key.OpenSubKey(@"Software\Microsoft\Office\Excel\AddIns", true);
                    excelAddinsReg.DeleteSubKey("ExWinnerLoader", false);
                    excelAddinsReg.DeleteSubKey("ExWinner", false);
                    excelAddinsReg.Close();
                    excelAddinsReg.Dispose();
                    // Closes the root handle passed in; for the HKLM views the surrounding using
                    // also disposes it.
                    key.Close();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            // Run for HKCU and both HKLM views so entries in the native and the WOW64-redirected
            // trees are removed.
            DelReg(Registry.CurrentUser);

            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                DelReg(localKey);
            }

            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                DelReg(localKey);
            }
        }

        /// <summary>
        /// 删除ExWinner35产生的3个快捷方式，这儿的快捷方式有桌面版，开始菜单版。
        /// </summary>
        private void DelDumpedLnk()
        {
            try
            {
                /*删除ExWinner35生成的快捷方式*/
                var exWinnerLnkName = "ExWinner成套报价软件.lnk";
                var exWinnerUninstallLnkName = "卸载 ExWinner成套报价软件.lnk";
                var exWinnerFixerLnkName = "修复工具.lnk";
                var exWinnerHelpLnkName = "帮助.lnk";

                // Four shortcut names are removed from desktops and Start menus; each name has its
                // own try inside DelExWinner35Lnk, so one failing does not skip the others.
                DelExWinner35Lnk(exWinnerLnkName);
                DelExWinner35Lnk(exWinnerUninstallLnkName);
                DelExWinner35Lnk(exWinnerFixerLnkName);
                DelExWinner35Lnk(exWinnerHelpLnkName);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// 执行删除ExWinner35生成的快捷方式。
        /// </summary>
        /// <param name="lnkName"></param>
        private void DelExWinner35Lnk(string lnkName)
        {
            // Checks the per-user and common desktops and the per-user and common Programs menus,
            // the menus under two folder variants; a file is deleted only if it exists.
            try
            {
                /*桌面路径*/
                var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnkName);
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }

                // Desktop and DesktopDirectory usually resolve to the same folder; the exists
                // check then makes this second delete a no-op.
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

                /*开始菜单路径*/
                var startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                var startMenuLnk = Path.Combine(startMenuDir, "利驰软件", "ExWinner成套报价软件", lnkName);
                if (File.Exists(startMenuLnk))
                {
                    File.Delete(startMenuLnk);
                }

                startMenuLnk = Path.Combine(startMenuDir, "利驰软件", "ExWinner成套报价软件(DHub)", lnkName);
                if (File.Exists(startMenuLnk))
                {
                    File.Delete(startMenuLnk);
                }

                /*公共的*/
                startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);

                // Common folders are shared by all users and deleting there may need elevated
                // rights; an exception ends the search for this name at that point.
                startMenuLnk = Path.Combine(startMenuDir, "利驰软件", "ExWinner成套报价软件", lnkName);
                if (File.Exists(startMenuLnk))
                {
                    File.Delete(startMenuLnk);
                }

                startMenuLnk = Path.Combine(startMenuDir, "利驰软件", "ExWinner成套报价软件(DHub)", lnkName);
                if (File.Exists(startMenuLnk))
                {
                    File.Delete(startMenuLnk);
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// 查找并删除有效但错误或无效的xll文件注册项
        /// </summary>
        private void DelOtherXllReg()
        {
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return;
            }

            // Per version, stale trusted locations and OPEN values are removed independently;
            // unlike the write and delete pairs, neither step depends on the other's result.
            foreach (ExcelInfo item in this._listExcelInfo)
            {
                /*更换每一个Excel引用session位置和自定义映射的Online项。*/
                DelOtherTrustedLocationReg(officeKey, item);
                DelOtherOpenOptionReg(officeKey, item);
            }

            officeKey.Close();
            officeKey.Dispose();
            Registry.CurrentUser.Close();
        }

        /// <summary>
        /// 查找并删除有效但错误或无效的xll文件注册项
        /// </summary>
        /// <param name="excelKey"></param>
        /// <param name="excelInfo"></param>
        private static void DelOtherTrustedLocationReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            try
            {
                // The install path is normalised the same way as stored paths; if InstallPath is
                // null this is null and no location counts as the current one.
                string installPath = InstallPath?.Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                /*替换注册表加载项扩展dll位置*/
                RegistryKey locationKey = excelKey.OpenSubKey(excelInfo.Mapped + "\\Excel\\Security\\Trusted Locations", true);

                if (locationKey == null)
                {
                    return;
                }

                List<string> locationValues = new List<string>(locationKey.GetSubKeyNames());
                foreach (string locationValue in locationValues)
                {
                    if (!locationValue.ToLower().StartsWith("location") || !int.TryParse(locationValue.ToLower().Replace("location", ""), out int _))
                    {
                        continue;
                    }

                    RegistryKey tempKey = locationKey.OpenSubKey(locationValue);
                    if (tempKey == null)
                    {
                        continue;
                    }

                    string locationPath = (tempKey.GetValue("Path")?.ToString()) ?? string.Empty;
 
                    /*标准化字符串*/
                    locationPath = locationPath.Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                    // The current install path is never deleted; any other location is removed
                    // when its folder is gone or contains either XLL. Example: with InstallPath
                    // D:\App\, d:\app is kept, C:\Old holding the 32-bit XLL is deleted, and a
                    // folder that no longer exists is deleted.
                    if (installPath != locationPath)
                    {
                        if (!Directory.Exists(locationPath) || File.Exists(Path.Combine(locationPath, "exwinner.xll")) || File.Exists(Path.Combine(locationPath, "exwinner64.xll")))
                        {
                            locationKey.DeleteSubKey(locationValue, false);
                        }
                    }

                    tempKey.Close();
                }

                locationKey.Close();
                locationKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// 查找并删除有效但错误或无效的xll文件注册项
        /// </summary>
        /// <param name="excelKey"></param>
        /// <param name="excelInfo"></param>
        private static void DelOtherOpenOptionReg(RegistryKey excelKey, ExcelInfo excelInfo)
        {
            try
            {
                // The kept file depends on bitness: for a 64-bit Excel only the 64-bit XLL under
                // InstallPath survives, so an OPEN value for the 32-bit XLL in the same folder is
                // deleted.
                string xllPath = Path.Combine(InstallPath, excelInfo.Bitness == "32" ? "ExWinner.xll" : "ExWinner64.xll");
                xllPath = xllPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                string locationPath;
                /*对比离线/在线加载注册信息，存在非法内容则替换掉*/
                RegistryKey optionsKey = excelKey.OpenSubKey(excelInfo.Mapped + "\\Excel\\Options", true);

                if (optionsKey == null)
                {
                    return;
                }

                List<string> optionsValues = new List<string>(optionsKey.GetValueNames());
                foreach (string option in optionsValues.FindAll(n => n.ToLower().StartsWith("open") && (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out int _))))
                {
                    locationPath = optionsKey.GetValue(option)?.ToString();

                    // Empty or whitespace values are skipped; others lose the /r prefix and quotes
                    // and are normalised before comparing.
                    if (string.IsNullOrWhiteSpace(locationPath))
                    {
                        continue;
                    }

                    if (locationPath.Trim().ToLower().StartsWith("/r "))
                    {
                        locationPath = locationPath.Trim().Substring(3);
                    }

                    locationPath = locationPath.Replace("\"", "").Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    if (xllPath == locationPath)
                    {
                        continue;
                    }

                    // Values that don't end in either XLL name belong to other add-ins and are
                    // kept.
                    if (!locationPath.EndsWith("exwinner.xll") && !locationPath.EndsWith("exwinner64.xll"))
                    {
                        continue;
                    }

                    optionsKey.DeleteValue(option);
                }

                optionsKey.Close();
                optionsKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Writes the given Excel location into HKLM first so that Install's GetExcelInfo can
        /// detect that version, then returns Install's result.
        /// </summary>
        public override bool ManualRepair(string excelExePath, string excelVersion)
        {
            RepairExcelReg(excelExePath, excelVersion);

            return Install();
        }

        /// <summary>
        /// Maps the version text to an Office version key by the first year found, tested 2007,
        /// 2010, 2013, 2016 in that order; e.g. text containing 2013 gives 15.0, and text with none
        /// of these years returns without changes.
        /// </summary>
        private void RepairExcelReg(string excelExePath, string excelVersion)
        {
            try
            {
                string rootVersion = "";
                if (excelVersion.IndexOf("2007") > -1)
                {
                    rootVersion = "12.0";
                }
                else if (excelVersion.IndexOf("2010") > -1)
                {
                    rootVersion = "14.0";
                }
                else if (excelVersion.IndexOf("2013") > -1)
                {
                    rootVersion = "15.0";
                }
                else if (excelVersion.IndexOf("2016") > -1)
                {
                    rootVersion = "16.0";
                }

                if (string.IsNullOrEmpty(rootVersion))
                {
                    return;
                }

                // Uses HKLM in this process's own view, which for a 32-bit process on 64-bit
                // Windows is the WOW64-redirected tree; writing here normally needs administrator
                // rights, and failures are only logged.
                RegistryKey officeKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);

                if (officeKey == null)
                {
                    Registry.LocalMachine.Close();
                    return;
                }

                // Each level is opened writable or created if missing, so the
                // version\Excel\InstallRoot chain exists afterwards.
                var versionKey = officeKey.OpenSubKey(rootVersion, true);
                if (versionKey == null)
                {
                    versionKey = officeKey.CreateSubKey(rootVersion);
                }

                var excelKey = versionKey.OpenSubKey("Excel", true);
                if (excelKey == null)
                {
                    excelKey = versionKey.CreateSubKey("Excel");
                }

                var installRootKey = excelKey.OpenSubKey("InstallRoot", true);
                if (installRootKey == null)
                {
                    installRootKey = excelKey.CreateSubKey("InstallRoot");
                }
                // Stored under the name Path; GetExcelInfo reads the first listed value of
                // InstallRoot rather than this name, and accepts either the exe or a folder
                // holding Excel.exe.
                installRootKey.SetValue("Path", excelExePath);

                versionKey.Close();
                versionKey.Dispose();
                excelKey.Close();
                excelKey.Dispose();
                installRootKey.Close();
                installRootKey.Dispose();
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
        /// Copies a file to the same name plus .bak once; an existing backup is kept and never
        /// overwritten, an empty or missing path does nothing, and copy errors are logged.
        /// </summary>
        private void BackFile(string filePath)
        {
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
        /// Applied to HKCU, HKLM in the process view and HKLM in the 32-bit view; for a 32-bit
        /// process the last two are the same tree, for a 64-bit process they differ.
        /// </summary>
        private void DisableKingSoftAddin()
        {
            try
            {
                DisableKingSoftAddin(Registry.CurrentUser);
                DisableKingSoftAddin(Registry.LocalMachine);
                // This base key is closed inside the per-root method, not here.
                RegistryKey local32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                DisableKingSoftAddin(local32);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private void DisableKingSoftAddin(RegistryKey root)
        {
            try
            {
                // Only two named add-in subkeys, compared ignoring case, are changed, and only
                // when LoadBehavior is 3; it becomes 0 so Excel no longer loads them at startup. A
                // missing AddIns key returns quietly.
                RegistryKey excelAddinsReg = root.OpenSubKey(@"SOFTWARE\Microsoft\Office\Excel\Addins", true);
                if (excelAddinsReg == null)
                {
                    return;
                }
                foreach (string addinsName in excelAddinsReg.GetSubKeyNames())
                {
                    if (addinsName.ToLower() == "KisOfficeAddin.Component".ToLower() || addinsName.ToLower() == "KMSO2PdfPlugins.Component".ToLower())
                    {
                        // The subkey name came from GetSubKeyNames just above, so it is opened
                        // without a null check.
                        RegistryKey reg = excelAddinsReg.OpenSubKey(addinsName, true);
                        if (reg.GetValue("LoadBehavior")?.ToString() == "3")
                        {
                            reg.SetValue("LoadBehavior", 0);
                        }
                        reg.Close();
                    }
                }
                excelAddinsReg.Close();
                // Closes the root passed in, including the 32-bit HKLM base key opened by the
                // caller.
                root.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
    }
}
