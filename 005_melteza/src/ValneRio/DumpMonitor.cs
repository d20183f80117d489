/*
 * Watches one directory for dump files and raises OnDumpCreatedEventHander once for each file
 * whose name matches a regex. StartMonitor picks the directory and regex from a software type,
 * while StartMonitorEx takes both from the caller; each hooks the same OnChanged handler to
 * created and changed events. A single dump can trigger several events, so OnChanged records each
 * full path and passes on only the first event for it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValneRio
{
    /// <summary>
    /// 监听目录的dump变化，如果有新的dump文件则启动一个进程来处理dump文件
    /// </summary>
    class DumpMonitor
    {
        /// <summary>
        /// Regex applied case-insensitively to the file name, after the watcher's wildcard filter
        /// has already narrowed events.
        /// </summary>
        private string _pattern;

        private FileSystemWatcher watcher = new FileSystemWatcher();

        /// <summary>
        /// 已通知过的dump文件，新建与随后的多次修改只通知一次
        /// </summary>
        private readonly HashSet<string> _dumpFiles = new HashSet<string>();

        public delegate void OnDumpCreatedEvent(FileSystemEventArgs e);
        public event OnDumpCreatedEvent OnDumpCreatedEventHander;

        public DumpMonitor()
        {

        }

        /// <summary>
        /// By default it watches for acminidump.dmp in the temp folder. For "ZW" it watches any
        /// .dmp in the CrashReport folder found through the registry for the given version, and for
        /// "HC" names starting with gcmini in the temp folder. When the ZW folder cannot be found,
        /// nothing is watched.
        /// </summary>
        public void StartMonitor(string type, string version)
        {
            _pattern = @"^acminidump\.dmp$";
            string dumpPath = System.IO.Path.GetTempPath();
            if (type == "ZW")
            {
                _pattern = @"\.dmp$";
                dumpPath = GetZwDmpPath(version);
            }
            else if (type == "HC")
            {
                _pattern = @"^gcmini.*?\.dmp$";
            }
            if (string.IsNullOrEmpty(dumpPath))
            {
                return;
            }
            
            // The wildcard narrows events before the regex, so files outside *.dmp never reach
            // OnChanged.
            watcher.Filter = "*.dmp";
            watcher.IncludeSubdirectories = false;
            watcher.Path = dumpPath;
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.Created += new FileSystemEventHandler(OnChanged);
            watcher.EnableRaisingEvents = true;
        }

        public void StartMonitorEx(string dumpFilePath, string dumpRegexPattern, string filter)
        {
            _pattern = dumpRegexPattern;

            watcher.Filter = filter;
            watcher.IncludeSubdirectories = false;
            watcher.Path = dumpFilePath;
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.Created += new FileSystemEventHandler(OnChanged);
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Looks up the RoamableRootFolder value under the current user's key for this version and
        /// appends CrashReport. Returns an empty string when the key or the value is missing.
        /// </summary>
        private string GetZwDmpPath(string sVersion)
        {
            string sPath = @"SOFTWARE\ZWSOFT\ZWCAD\" + sVersion + @"\zh-CN";
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(sPath);
            string dumpPath = "";

            if (registryKey != null)
            {
                object obj = registryKey.GetValue("RoamableRootFolder");
                if (obj != null)
                {
                    string roamableRootFolderPath = obj.ToString();
                    dumpPath = Path.Combine(roamableRootFolderPath, @"CrashReport");
                }

                registryKey.Close();
            }

            return dumpPath;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (Regex.IsMatch(e.Name, _pattern, RegexOptions.IgnoreCase))
            {
                lock (_dumpFiles)
                {
                    // Add returns false for a path already seen, which drops the changed events
                    // that follow a create.
                    if (!_dumpFiles.Add(e.FullPath))
                    {
                        return;
                    }
                }
                OnDumpCreatedEventHander?.Invoke(e);
            }
        }
    }
}
