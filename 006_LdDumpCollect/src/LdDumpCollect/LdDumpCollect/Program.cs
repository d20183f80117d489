/*
 * Runs as a command-line helper that either uploads a crash dump or waits for a process to exit
 * and then uploads the tail of its log, each time as a one-item batch posted to the collection
 * endpoint. Main picks the mode from the first argument. The item's JSON is deserialized into a
 * CollectInfo and given an OperatorInfo that holds base64 dump bytes or log text. For dumps, the
 * process id stored in the dump is read through dbghelp and compared with the JSON pid, so a dump
 * from another process is not sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ValneRio.Model;
using ValneRio.Utils;
using Newtonsoft.Json;

namespace LdDumpCollect
{
	internal class Program
	{
		private const uint MiscInfoStream = 15u;

		private static readonly string CollectBatchUrl = "https://collect.example/api/collect/batch";

		[DllImport("dbghelp.dll", SetLastError = true)]
		private static extern bool MiniDumpReadDumpStream(IntPtr BaseOfDump, uint StreamNumber, out IntPtr Dir, out IntPtr StreamPointer, out uint StreamSize);

		private static void Main(string[] args)
		{
			// An unrecognised first argument does nothing, and too few arguments throw before any
			// work starts.
			switch (args[0])
			{
			case "CollectDump":
				CollectDump(args[1], args[2]);
				break;
			case "ProcessMonitor":
				ProcessMonitor(args[1], args[2], args[3], args[4]);
				break;
			}
		}

		private static void CollectDump(string collectInfo, string dumpFilePath)
		{
			CollectBatchInfo collectBatchInfo = new CollectBatchInfo();
			CollectInfo infoItem = JsonConvert.DeserializeObject<CollectInfo>(collectInfo);
			// The batch holds the same item reference, so the fields set afterwards are still part
			// of what gets posted.
			collectBatchInfo.collect_infos.Add(infoItem);
			string extension = Path.GetExtension(dumpFilePath);
			infoItem.operator_info = new OperatorInfo(CollectType.Dump);
			infoItem.operator_info.ext1 = extension.Substring(1);
			infoItem.operator_info.comment = "";
			// Up to five attempts, one second apart. Any exception from reading, parsing or
			// posting leads to a retry, and a mismatch or a successful post ends the loop.
			for (int i = 0; i < 5; i++)
			{
				try
				{
					byte[] dumpFileContent = File.ReadAllBytes(dumpFilePath);
					string dumpPID = GetDumpPID(dumpFileContent);
					// The dump is skipped only when both pids are known and differ. A dump whose
					// pid cannot be read is still uploaded.
					if (!string.IsNullOrEmpty(dumpPID) && !string.IsNullOrEmpty(infoItem.pid) && infoItem.pid != dumpPID)
					{
						break;
					}
					infoItem.operator_info.data = Convert.ToBase64String(dumpFileContent);
					HttpRequest.Post(CollectBatchUrl, null, collectBatchInfo, true);
					break;
				}
				catch
				{
					Thread.Sleep(1000);
				}
			}
		}

		private static bool InvalidCrash(CollectInfo info)
		{
			try
			{
				if (info.soft_info.soft_name == "SuperBox")
				{
					// OpenExisting throws when no such mutex exists, and the catch turns that into
					// false. A true result means nothing is posted.
					return Mutex.OpenExisting("SuperBoxV2Install") != null;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		private static void ProcessMonitor(string collectInfo, string processPid, string logPath, string beginLine)
		{
			int pid;
			if (!int.TryParse(processPid, out pid))
			{
				return;
			}
			while (true)
			{
				try
				{
					// GetProcessById throws once no process has this id, and that exception is
					// what signals the exit. Dispose releases the handle on each poll.
					Process.GetProcessById(pid).Dispose();
				}
				catch (Exception)
				{
					CollectBatchInfo collectBatchInfo = new CollectBatchInfo();
					CollectInfo infoItem = JsonConvert.DeserializeObject<CollectInfo>(collectInfo);
					infoItem.operator_info = new OperatorInfo(CollectType.Log);
					infoItem.operator_info.comment = "";
					infoItem.operator_info.data = GetLogContent(logPath, int.Parse(beginLine));
					infoItem.operator_info.ext1 = "txt";
					collectBatchInfo.collect_infos.Add(infoItem);
					// This check runs after the batch is built. If it returns true, nothing is
					// sent.
					if (InvalidCrash(infoItem))
					{
						break;
					}
					HttpRequest.Post(CollectBatchUrl, null, collectBatchInfo, true);
					break;
				}
				Thread.Sleep(3000);
			}
		}

		private static string GetLogContent(string logPath, int beginLine)
		{
			try
			{
				string text = "";
				if (!File.Exists(logPath))
				{
					return text;
				}
				string[] lines = File.ReadAllLines(logPath, Encoding.Default);
				// Lines are counted from zero, so a beginLine of 10 skips the first ten lines. Any
				// exception returns its message in place of the log text.
				for (int i = beginLine; i < lines.Length; i++)
				{
					text = text + lines[i] + "\n";
				}
				return text;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		public static T PtrToStructure<T>(IntPtr ptr) where T : struct
		{
			return (T)Marshal.PtrToStructure(ptr, typeof(T));
		}

		private static string GetDumpPID(byte[] dumpFileContent)
		{
			// The array is pinned so its address stays valid while native code reads it, and the
			// finally block releases it.
			GCHandle handle = GCHandle.Alloc(dumpFileContent, GCHandleType.Pinned);
			try
			{
				IntPtr baseOfDump = handle.AddrOfPinnedObject();
				IntPtr dir;
				IntPtr streamPointer;
				uint streamSize;
				if (!MiniDumpReadDumpStream(baseOfDump, MiscInfoStream, out dir, out streamPointer, out streamSize))
				{
					return null;
				}
				MINIDUMP_MISC_INFO miscInfo = PtrToStructure<MINIDUMP_MISC_INFO>(streamPointer);
				// Bit 1 of Flags1 marks ProcessId as valid. Without it, null is returned.
				if ((miscInfo.Flags1 & 1u) != 0)
				{
					return miscInfo.ProcessId.ToString();
				}
			}
			finally
			{
				handle.Free();
			}
			return null;
		}

		/// <summary>
		/// Mirrors the leading uint fields of the native misc-info stream, in order.
		/// </summary>
		private struct MINIDUMP_MISC_INFO
		{
			public uint SizeOfInfo;

			public uint Flags1;

			public uint ProcessId;

			public uint ProcessCreateTime;

			public uint ProcessUserTime;

			public uint ProcessKernelTime;
		}
	}
}
