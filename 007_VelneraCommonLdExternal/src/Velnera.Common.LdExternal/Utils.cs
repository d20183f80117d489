using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using log4net;
using ICSharpCode.SharpZipLib.BZip2;

namespace Velnera.Common.LdExternal
{
    public static class Utils
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Utils));

        /// <summary>
        /// 客户端安装根路径
        /// </summary>
        public static string InstallPath
        {
            get
            {
                // This only throws when null was assigned, since the field starts non-null.
                if (_installPath == null)
                {
                    throw new NotImplementedException("InstallPath需要赋值！");
                }
                return _installPath;
            }
            set
            {
                _installPath = value;
            }
        }
        public static void RunLdExternal(string formType, ParaDto paraDto, bool repeatable = true, bool isForceRunExeByFunc = false,
            Func<string, string, string, bool, bool, bool, bool> runExeFunc = null, string msg = "")
        {
            string data = JsonConvert.SerializeObject(paraDto);
            RunLdExternal(formType, data, repeatable, isForceRunExeByFunc,
                runExeFunc, msg);
        }

        /// <summary>
        /// 运行ldexternal弹框
        /// </summary>
        /// <param name="formType">
        /// 0：h5消息窗
        /// 1：h5弹窗
        /// 2：Loading
        /// 3：弹出恶意软件综合报告
        /// 4：弹框关窗口 传此参数时，需要传Data：传窗口的标题名 窗口的类名
        /// 5：自定义弹窗 需要传Data传ParaDto对象：可自定义弹窗大小位置，同时可以配置文字展示（可先Close当前已开启的弹窗，再打开新的）
        /// 6：自定义弹窗 需要传Data传ParaDto对象：可自定义弹窗大小位置，同时可以配置文字展示（可批量关闭已开启的自定义弹窗）
        /// 7：IE收藏管理
        /// 8：悬浮按钮功能
        /// 9：弹出认证失败窗口
        /// </param>
        /// <param name="data">传输的Json字符串</param>
        /// <param name="repeatable">是否支持重复打开弹窗</param>
        /// <param name="isForceRunExeByFunc">是否强制使用RUNEXE启动LDEXTERNAL</param>
        /// <param name="runExeFunc"></param>
        /// <param name="msg"></param>
        public static void RunLdExternal(string formType, string data, bool repeatable = true, bool isForceRunExeByFunc = false,
            Func<string, string, string, bool, bool, bool, bool> runExeFunc = null, string msg = "")
        {
            // The helper's bitness follows the current process: 4-byte pointers select the 32-bit
            // name.
            var processName = IntPtr.Size == 4 ? "velnera.LdExternal" : "velnera.LdExternal64";

            // This matches any running process with that name, not only ones started here.
            if (!repeatable && Process.GetProcessesByName(processName).Length > 0)
            {
                return;
            }

            // Must run before ExtractFiles. DeleteOldVersion may remove the whole LdExternal
            // folder, so swapping the two would wipe the freshly extracted files.
            DeleteOldVersion();
            ExtractFiles();

            var path = Path.Combine(InstallPath, "LdExternal");
            var file = Path.Combine(path, processName + ".exe");
            if (File.Exists(file))
            {
                //优化过传输大小(如果需要调试请注释掉此行 调用Compress之后的字符串不易于调试)
                var tempData = Compress(data);

                if (isForceRunExeByFunc)
                {
                    runExeFunc(msg, file, formType + " " + tempData, false, true, false);
                    return;
                }

                try
                {
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = file;
                        // Base64 contains no spaces or quotes, so the helper receives formType and
                        // the data as exactly two arguments.
                        p.StartInfo.Arguments = formType + " " + tempData;

                        // CreateNoWindow takes effect only when UseShellExecute is false.
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.UseShellExecute = false;
                        p.Start();
                    }
                }
                catch (Exception ex)
                {
                    if (runExeFunc != null)
                    {
                        runExeFunc(msg, file, formType + " " + tempData, false, true, false);
                        return;
                    }
                    throw ex;
                }
                return;
            }

            // ExtractFile writes to this ".exe1" name when the ".exe" target is not writable. Such
            // a file is started only through runExeFunc, and nothing happens when that is null.
            file = Path.Combine(path, processName + ".exe1");
            if (File.Exists(file) && runExeFunc != null)
            {
                runExeFunc(msg, file, formType + " " + Compress(data), false, true, false);
            }
        }

        /// <summary>
        /// 将字符串Compress到字符串
        /// </summary>
        /// <param name="uncompressedString"></param>
        /// <returns></returns>
        private static string Compress(string uncompressedString)
        {
            byte[] compressedBytes;

            // The payload is encoded as UTF-16 little-endian bytes, then BZip2, then Base64, and
            // the helper must undo these steps in reverse. A 100-character JSON string is 200
            // bytes before compression, and 60 compressed bytes become 80 Base64 characters.
            var uncompressedBytes = Encoding.Unicode.GetBytes(uncompressedString);

            using (var compressedStream = new MemoryStream())
            {
                using (var compressorStream = new BZip2OutputStream(compressedStream))
                {
                    compressorStream.Write(uncompressedBytes,0,uncompressedBytes.Length);
                    // Closing the compressor flushes the final BZip2 block, so calling ToArray
                    // before this would return truncated data. MemoryStream.ToArray still works
                    // after the stream is closed.
                    compressorStream.Close();

                    compressedBytes = compressedStream.ToArray();
                }
            }

            return Convert.ToBase64String(compressedBytes, 0, compressedBytes.Length);
        }

        /// <summary>
        /// 如果存在旧版本，需要删除
        /// </summary>
        private static void DeleteOldVersion()
        {
            try
            {
                var dirPath = Path.Combine(InstallPath, "LdExternal");

                if (!Directory.Exists(dirPath))
                {
                    return;
                }

                var oldFile = Path.Combine(dirPath, "velnera.base.BrowserSubprocess.exe");
                var oldFile64 = Path.Combine(dirPath, "velnera.base.BrowserSubprocess64.exe");

                // The folder is kept only if both the 32-bit and 64-bit BrowserSubprocess files
                // exist, as either ".exe" or ".exe1" pairs. Otherwise it is deleted recursively.
                // Errors are logged, not thrown.
                if (File.Exists(oldFile) && File.Exists(oldFile64))
                {
                    return;
                }

                oldFile = Path.Combine(dirPath, "velnera.base.BrowserSubprocess.exe1");
                oldFile64 = Path.Combine(dirPath, "velnera.base.BrowserSubprocess64.exe1");

                if (File.Exists(oldFile) && File.Exists(oldFile64))
                {
                    return;
                }

                Directory.Delete(dirPath, true);
            }
            catch (Exception exception)
            {
                _log.Error(exception);
            }
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        private static void ExtractFiles()
        {
            var resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            var path = Path.Combine(InstallPath, "LdExternal");
            Directory.CreateDirectory(path);

            foreach (var resource in resources)
            {
                if (resource.Contains("LdExternal"))
                {
                    var filePath = Path.Combine(path, resource.Replace("Velnera.Common.LdExternal.LdExternal.", string.Empty));

                    if (File.Exists(filePath))
                    {
                        var fileInfo = new FileInfo(filePath);
                        // Files over 100 bytes count as already extracted and are kept, while
                        // smaller ones are deleted and rewritten. A failed delete is ignored and
                        // the write is attempted anyway.
                        if (fileInfo.Length > 100)
                        {
                            continue;
                        }
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch
                        {
                        }
                    }

                    ExtractFile(path, resource);
                }
            }
        }

        private static void ExtractFile(string destDir, string name)
        {
            try
            {
                byte[] buffer;
                string filename;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        return;
                    }
                    buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, (int)stream.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.Close();
                }


                filename = name.Replace("Velnera.Common.LdExternal.LdExternal.", string.Empty);

                try
                {
                    using (var fstream = new FileStream(Path.Combine(destDir, filename), FileMode.Create))
                    {
                        var binaryWriter = new BinaryWriter(fstream);
                        binaryWriter.Write(buffer);

                        binaryWriter.Close();
                        fstream.Close();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Retries under the name with "1" appended, e.g. "a.exe" becomes "a.exe1",
                    // which is the fallback name RunLdExternal looks for. Any other failure is
                    // swallowed.
                    filename += "1";

                    using (var fstream = new FileStream(Path.Combine(destDir, filename), FileMode.Create))
                    {
                        var binaryWriter = new BinaryWriter(fstream);
                        binaryWriter.Write(buffer);

                        binaryWriter.Close();
                        fstream.Close();
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        private static string _installPath = "";
    }
}
