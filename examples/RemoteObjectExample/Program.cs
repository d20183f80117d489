/*
 * Runs in one of two modes chosen by the first argument. The host sets two static callbacks,
 * registers RemoteObject as a singleton on a loopback TCP channel, and waits until both callbacks
 * have fired. The client gets a proxy to the same URI through IRemoteObject. It calls
 * IsExcelActiveSheet, sends a one-row DataSet and then a file path. Host and client must use the
 * same port, and the host must be running before the client makes its first call.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using RemoteObj;

namespace RemoteObjectExample
{
    /// <summary>
    /// 004 的示例：宿主进程在本机通道上注册 RemoteObject，另一个进程通过 IRemoteObject 把数据交给它。
    /// 用法：RemoteObjectExample.exe host 端口
    ///       RemoteObjectExample.exe client 端口 文件路径
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Both modes take the port as the second argument; a value that is not a number throws
            // FormatException.
            int port = int.Parse(args[1]);
            if (args[0] == "host")
            {
                // The count of 2 matches the two callbacks, and each callback signals once.
                var received = new CountdownEvent(2);
                // The callbacks are static, so they apply to the singleton instance that remoting
                // creates on the first client call.
                RemoteObject.InsertExWinner2Action = data =>
                {
                    foreach (DataRow row in data.Tables[0].Rows)
                    {
                        Console.WriteLine("InsertExWinner2: " + data.Tables[0].TableName + " " + string.Join(", ", row.ItemArray));
                    }
                    received.Signal();
                };
                RemoteObject.UploadWinnerFileAction = file =>
                {
                    Console.WriteLine("UploadWinnerFile: " + file);
                    received.Signal();
                };
                ChannelServices.RegisterChannel(new TcpServerChannel(new Hashtable { { "port", port }, { "bindTo", "127.0.0.1" } }, null), false);
                // Singleton mode makes every client call go to one shared RemoteObject instance.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteObject), "RemoteObject", WellKnownObjectMode.Singleton);
                Console.WriteLine("listening on tcp://127.0.0.1:" + port + "/RemoteObject");
                // Main returns, and the host ends, only after both the data and the file path have
                // arrived.
                received.Wait();
                return;
            }

            // GetObject only builds a proxy; the connection is first made by the call on the next
            // line.
            var remote = (IRemoteObject)Activator.GetObject(typeof(IRemoteObject), "tcp://127.0.0.1:" + port + "/RemoteObject");
            Console.WriteLine("IsExcelActiveSheet: " + remote.IsExcelActiveSheet());
            var table = new DataTable("设备清单");
            table.Columns.Add("名称");
            table.Columns.Add("数量", typeof(int));
            table.Rows.Add("断路器", 3);
            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            remote.InsertExWinner2(dataSet);
            // Only the path string crosses the channel, so the host prints the client's path, not
            // the file's contents.
            remote.UploadWinnerFile(args[2]);
            Console.WriteLine("sent");
        }
    }
}
