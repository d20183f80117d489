/*
 * Records application usage events, exceptions and dump files as CollectInfo entries and posts
 * them in batches through HttpRequest.PostAsync. Every entry is stamped from shared static state
 * set by Init and Login: the session guid, process id, software info and user info. Nothing is
 * queued or sent until Init has run. DoCollect buffers entries in one shared CollectBatchInfo
 * under a lock, and sends a snapshot when the bucket fills or the caller asks for an immediate
 * send. Crash watching and dump upload are handed to a helper executable next to this assembly,
 * which is started with the serialized CollectInfo on its command line; the helper's process id is
 * kept so Login, Dump and Exit can stop or restart it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using ValneRio.Model;
using ValneRio.Utils;
using Newtonsoft.Json;
using System.Diagnostics;

namespace ValneRio
{
    public class Collect
    {
        private static readonly string CollectBatchUrl = "http://collect.example/api/collect/batch";

        /// <summary>
        /// Replaced on every StartDumpMonitor or StartDumpMonitorEx call, so only the latest
        /// monitor is referenced here.
        /// </summary>
        private static DumpMonitor _dumpMonitor = null;

        private static SoftInfo _softInfo = null;

        private static UserInfo _userInfo = null;

        /// <summary>
        /// Session identifier created once by Init and copied into every entry, so all events from
        /// one run share it.
        /// </summary>
        private static string _guid = "";

        private static bool _init = false;

        private static CollectBatchInfo _collectBatchInfo = new CollectBatchInfo();

        private static Dictionary<string, TimeSpan> _moduleUseDict = new Dictionary<string, TimeSpan>();

        /// <summary>
        /// Stack traces already reported; DoException sends an exception only when its trace is new
        /// here, so a repeated throw site is reported once per process.
        /// </summary>
        private static HashSet<string> _recordExceptions = new HashSet<string>();

        /// <summary>
        /// Process id of the running helper monitor, or 0 when none is known to be running;
        /// MonitorCurrentProcess starts a helper only while this is 0.
        /// </summary>
        private static int _monitorPid = 0;

        private static string _logPath = "";

        /// <summary>
        /// Index of the first log line included in exception reports and passed to the helper
        /// monitor.
        /// </summary>
        private static int _logStartLine = 0;

        private static string _pid = "";

        /// <summary>
        /// Only the first call takes effect, and later calls are ignored even when they carry
        /// different software info. Until some call is made, AllowCollect is false and every event
        /// is dropped.
        /// </summary>
        internal static void Init(SoftInfo softInfo)
        {
            if (!_init)
            {
                _softInfo = softInfo;
                _guid = Guid.NewGuid().ToString();
                _init = true;
                _pid = Process.GetCurrentProcess().Id.ToString();
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public static void Init(string softName, string softVersion)
        {
            SoftInfo info = new SoftInfo() { soft_name = softName, soft_version = softVersion };
            Init(info);
        }

        /// <summary>
        /// The helper monitor receives these values only when it starts, so this must be called
        /// before StartProcessMonitor for the helper to see them; exception reports read them at
        /// report time.
        /// </summary>
        public static void SetLogPath(string logPath, int startLine)
        {
            _logPath = logPath;
            _logStartLine = startLine;
        }

        private static void DoException(Exception ex)
        {
            // The stack trace, not the message, is the dedupe key, so the same message from two
            // different throw sites is reported twice.
            var messageKey = ex.StackTrace;
            bool added;
            lock (_recordExceptions)
            {
                added = _recordExceptions.Add(messageKey);
            }
            if (added)
            {
                CollectInfo info = CreateCollectInfo();

                info.operator_info = new OperatorInfo(CollectType.Exception);
                info.operator_info.ext1 = "txt"; //文件后缀
                info.operator_info.ext2 = EncryptHelper.GetMD5String(messageKey); //异常文件名的md5
                info.operator_info.comment = ex.Message;
                // The report body is the full exception text followed by the log tail read from
                // _logPath.
                info.operator_info.data = ex.ToString() + "\n\nLog:\n\n" + GetLogContent(_logPath, _logStartLine);

                // Sent immediately rather than buffered, which also flushes any queued entries
                // with it.
                DoCollect(info, true);
            }
        }

        private static string GetLogContent(string logPath, int startLine)
        {
            try
            {
                string logStr = "";
                if (!File.Exists(logPath))
                {
                    return logStr;
                }

                var lines = File.ReadAllLines(logPath, System.Text.Encoding.Default);
                for (int i = startLine; i < lines.Length; i++)
                {
                    logStr += lines[i] + "\n";
                }
                return logStr;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public static void Exit(string comment = "")
        {
            CollectInfo info = CreateCollectInfo();
            
            // The exit entry is sent at once, before the helper monitor is stopped.
            info.operator_info = new OperatorInfo(CollectType.Exit);
            info.operator_info.comment = comment;

            DoCollect(info, true);

            KillMonitorProcess();
        }

        /// <summary>
        /// 开启异常监控, 会上报所有首次抛出的异常信息
        /// </summary>
        public static void StartExceptionMonitor()
        {
            if (AppDomain.CurrentDomain != null)
            {
                // The handler runs for every exception at the moment it is thrown, whether it is
                // later caught or not. The report is moved to a background task and sent after a
                // 100 ms pause, so the throwing thread does not wait on reporting.
                AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
                {
                    Task.Factory.StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(100);
                        DoException(e.Exception);
                    });
                };
            }
        }

        /// <summary>
        /// 开启已知的dump监控
        /// </summary>
        /// <param name="dumpRegexPattern">软件类型 ZW 或 HC，其他类型按默认方式监控</param>
        /// <param name="version">ZW 类型所需的版本号，其他类型传入null</param>
        public static void StartDumpMonitor(string dumpRegexPattern, string version)
        {
            // Each call builds a new DumpMonitor; dump paths already handled are still skipped
            // through CollectedDumpList, which outlives any single monitor.
            _dumpMonitor = new DumpMonitor();
            _dumpMonitor.StartMonitor(dumpRegexPattern, version);
            // Removing the handler before adding it keeps exactly one subscription.
            _dumpMonitor.OnDumpCreatedEventHander -= OnDumpCreatedEventHander;
            _dumpMonitor.OnDumpCreatedEventHander += OnDumpCreatedEventHander;
        }

        /// <summary>
        /// 开启自定义的dump监控
        /// </summary>
        public static void StartDumpMonitorEx(string dumpFilePath, string dumpRegexPattern, string filter = "*.dmp")
        {
            _dumpMonitor = new DumpMonitor();
            _dumpMonitor.StartMonitorEx(dumpFilePath, dumpRegexPattern, filter);
            _dumpMonitor.OnDumpCreatedEventHander -= OnDumpCreatedEventHander;
            _dumpMonitor.OnDumpCreatedEventHander += OnDumpCreatedEventHander;
        }

        /// <summary>
        /// 开启进程监视器，用来监视软件crash等问题
        /// </summary>
        public static void StartProcessMonitor()
        {
            // The entry built here carries the current user info, which is why Login restarts a
            // running helper.
            CollectInfo info = CreateCollectInfo();
            MonitorCurrentProcess(info);
        }

        /// <summary>
        /// 设置一次发送上报数据的个数, 到了设置的个数, 就会上报
        /// </summary>
        public static void SetBucket(int bucket)
        {
            // With a bucket of 0 or below, IsFill is true after every add, so each event is sent
            // on its own.
            _collectBatchInfo.SetBucket(bucket);
        }

        /// <summary>
        /// 马上上报已经收集了的数据
        /// </summary>
        public static void DumpBucket()
        {
            // The snapshot is sent before the shared list is cleared, and both happen under the
            // lock, so no entry added by another thread falls between them.
            lock (_collectBatchInfo)
            {
                if (_collectBatchInfo.collect_infos.Count > 0)
                {
                    DoCollectBatch(_collectBatchInfo.Clone());
                    _collectBatchInfo.collect_infos.Clear();
                }
            }
        }

        /// <summary>
        /// Stores the user for all later entries and reports the login at once.
        /// </summary>
        internal static void Login(UserInfo userInfo, string comment = "")
        {
            _userInfo = userInfo;

            CollectInfo info = CreateCollectInfo();
            
            info.operator_info = new OperatorInfo(CollectType.Login);
            info.operator_info.comment = comment;

            DoCollect(info, true);

            // A running helper was started with the old user info on its command line, so it is
            // replaced by a fresh one; no helper is started if none was running.
            if (_monitorPid != 0)
            {
                KillMonitorProcess();
                StartProcessMonitor();
            }
        }

        public static void Login(string userId = "", string userName = "", string tenantId = "", string tenantName = "", string mobile = "", string comment = "")
        {
            UserInfo info = new UserInfo() { user_id = userId, user_name = userName, tenant_id = tenantId, tenant_name = tenantName, mobile = mobile };
            Login(info, comment);
        }
        
        [Obsolete("这个接口不要用了，换成Login", true)]
        public static void SetUserInfo(string userId = "", string userName = "", string tenantId = "", string tenantName = "", string mobile = "")
        {
            Login(userId, userName, tenantId, tenantName, mobile, "");
        }
        
        /// <summary>
        /// Clicks are buffered and sent only when the bucket fills or a later entry forces an
        /// immediate send.
        /// </summary>
        public static void Click(string modules, string comment = "")
        {
            CollectInfo info = CreateCollectInfo();
            
            info.operator_info = new OperatorInfo(CollectType.Click);
            info.operator_info.modules = modules;
            info.operator_info.comment = comment;

            DoCollect(info, false);
        }

        /// <summary>
        /// Stops the helper monitor before sending. The returned task is null if Init has not run
        /// or the post could not start.
        /// </summary>
        public static Task<ResponseInfo> Dump(string message, string data, string dataType)
        {
            CollectInfo info = CreateCollectInfo();
            
            info.operator_info = new OperatorInfo(CollectType.Dump);
            info.operator_info.ext1 = dataType;
            info.operator_info.comment = message;
            info.operator_info.data = data;

            KillMonitorProcess();
            return DoCollect(info, true);
        }

        /// <summary>
        /// type is stored as given, so custom names sit beside the CollectType names; passing dump
        /// as true sends at once.
        /// </summary>
        public static Task<ResponseInfo> Custom(string type, string modules = "", string data = "", string ext1 = "", string ext2 = "", string ext3 = "", string comment = "", bool dump = false)
        {
            CollectInfo info = CreateCollectInfo();

            info.operator_info = new OperatorInfo(type);
            info.operator_info.modules = modules;
            info.operator_info.data = data;
            info.operator_info.ext1 = ext1;
            info.operator_info.ext2 = ext2;
            info.operator_info.ext3 = ext3;
            info.operator_info.comment = comment;

            return DoCollect(info, dump);
        }
        
        /// <summary>
        /// Records the start time for the module name as elapsed time since the Unix epoch. A
        /// second Begin for the same name before End restarts its timer.
        /// </summary>
        public static void Begin(string modules)
        {
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            if (_moduleUseDict.ContainsKey(modules))
            {
                _moduleUseDict[modules] = t;
            }
            else
            {
                _moduleUseDict.Add(modules, t);
            }
        }
        
        /// <summary>
        /// Does nothing without a matching Begin. Example: Begin at 1000.000 s and End at 1012.346
        /// s gives data "12.35", the elapsed seconds with two decimals. The entry is buffered, and
        /// the start time is removed so that a second End is ignored.
        /// </summary>
        public static void End(string modules, string comment = "")
        {
            if (_moduleUseDict.ContainsKey(modules))
            {
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                string useTime = (t - _moduleUseDict[modules]).TotalSeconds.ToString("F2");

                CollectInfo info = CreateCollectInfo();

                info.operator_info = new OperatorInfo(CollectType.Stay);
                info.operator_info.modules = modules;
                info.operator_info.data = useTime;
                info.operator_info.comment = comment;

                DoCollect(info, false);

                _moduleUseDict.Remove(modules);
            }
        }

        /// <summary>
        /// Each entry takes the current session, software, user and pid values, so entries made
        /// before Login carry a null user.
        /// </summary>
        private static CollectInfo CreateCollectInfo()
        {
            return new CollectInfo()
            {
                guid = _guid,
                soft_info = _softInfo,
                user_info = _userInfo,
                pid = _pid
            };
        }

        /// <summary>
        /// Returns null when collection is off or nothing was sent. Otherwise the entry joins the
        /// shared batch, and a copy of the batch is posted when dump is set or the bucket is full.
        /// </summary>
        private static Task<ResponseInfo> DoCollect(CollectInfo info, bool dump = false)
        {
            Task<ResponseInfo> task = null;
            if (!AllowCollect())
            {
                return task;
            }
            
            lock (_collectBatchInfo)
            {
                _collectBatchInfo.collect_infos.Add(info);
                if (dump || _collectBatchInfo.IsFill())
                {
                    task = DoCollectBatch(_collectBatchInfo.Clone());
                    _collectBatchInfo.collect_infos.Clear();
                }
            }
            return task;
        }

        /// <summary>
        /// A failure while starting the post yields null instead of an exception; failures inside
        /// the returned task are left to whoever awaits it.
        /// </summary>
        private static Task<ResponseInfo> DoCollectBatch(CollectBatchInfo info)
        {
            try
            {
                return HttpRequest.PostAsync(CollectBatchUrl, null, info, true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool AllowCollect()
        {
            return _init;
        }
        
        /// <summary>
        /// Dump paths already handed to the helper during this process, kept across DumpMonitor
        /// instances.
        /// </summary>
        private static List<string> CollectedDumpList = new List<string>();
        
        private static void OnDumpCreatedEventHander(FileSystemEventArgs e)
        {
            if (CollectedDumpList.Contains(e.FullPath))
            {
                return;
            }
            
            DumpBucket();//将之前已经收集的数据发送出去

            CollectedDumpList.Add(e.FullPath);

            CollectInfo info = CreateCollectInfo();

            RunDumpCollectProcess(info, e.FullPath);
        }

        /// <summary>
        /// Stops the helper monitor, then starts the helper in CollectDump mode with the entry JSON
        /// and the quoted dump path. This process is not tracked in _monitorPid, so
        /// KillMonitorProcess never stops it.
        /// </summary>
        private static void RunDumpCollectProcess(CollectInfo info, string dumpFile)
        {
            KillMonitorProcess();
            
            string firstArg = JsonConvert.SerializeObject(info);
            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string exePath = Path.Combine(exeFolder, "zalbevio_windows_anycpu.exe");

            ProcessStartInfo startInfo = new ProcessStartInfo(exePath);

            // Each double quote in the JSON is tripled so that its quotes survive Windows
            // command-line parsing into the helper's argument.
            firstArg = firstArg.Replace("\"", "\"\"\"");
            startInfo.Arguments = "CollectDump " + firstArg + " \"" + dumpFile + "\"";
            startInfo.CreateNoWindow = true;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Starts at most one helper monitor: nothing happens before Init or while _monitorPid is
        /// set. The helper receives the mode word, the entry JSON, this process id, the quoted log
        /// path and the log start line.
        /// </summary>
        private static void MonitorCurrentProcess(CollectInfo info)
        {
            if (!AllowCollect())
            {
                return;
            }

            if (_monitorPid != 0)
            {
                return;
            }
            
            string processId = Process.GetCurrentProcess().Id.ToString();

            string firstArg = JsonConvert.SerializeObject(info);
            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string exePath = Path.Combine(exeFolder, "zalbevio_windows_anycpu.exe");

            ProcessStartInfo startInfo = new ProcessStartInfo(exePath);

            firstArg = firstArg.Replace("\"", "\"\"\"");
            startInfo.Arguments = "ProcessMonitor " + firstArg + " " + processId + " " + "\"" + _logPath + "\"" + " " + _logStartLine;
            startInfo.CreateNoWindow = true;
            // Keeping the id lets KillMonitorProcess stop this helper later.
            _monitorPid = Process.Start(startInfo).Id;
        }

        /// <summary>
        /// If the helper has already exited, GetProcessById or Kill throws and the catch clears the
        /// id. Either way _monitorPid ends at 0, so a new helper may be started.
        /// </summary>
        private static void KillMonitorProcess()
        {
            try
            {
                if (_monitorPid != 0)
                {
                    Process.GetProcessById(_monitorPid).Kill();
                    _monitorPid = 0;
                }
            }
            catch
            {
                //监视进程已结束
                _monitorPid = 0;
            }
        }
    }
}
