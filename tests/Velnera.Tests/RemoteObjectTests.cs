/*
 * Hosts RemoteObject as a .NET Remoting singleton on a loopback TCP channel and calls it through
 * an IRemoteObject transparent proxy, checking that the calls reach the static actions the host
 * sets. The channel name and object URI are fresh GUIDs, and Dispose clears the actions and
 * unregisters the channel, so each test instance starts clean.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using RemoteObj;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 004 RemoteObject：在本机 TCP 通道上注册，通过 IRemoteObject 代理调用
    /// </summary>
    public class RemoteObjectTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; the name must be unique because two
        /// registered channels cannot share a name.
        /// </summary>
        private readonly TcpChannel _channel = new TcpChannel(new Hashtable { { "name", Guid.NewGuid().ToString() }, { "port", 0 }, { "bindTo", "127.0.0.1" } }, null, null);
        private readonly IRemoteObject _remote;

        public RemoteObjectTests()
        {
            ChannelServices.RegisterChannel(_channel, false);
            var uri = Guid.NewGuid().ToString("N");
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteObject), uri, WellKnownObjectMode.Singleton);
            // GetUrlsForUri builds the URL with the port the channel was given, which is not known
            // in advance.
            _remote = (IRemoteObject)Activator.GetObject(typeof(IRemoteObject), _channel.GetUrlsForUri(uri)[0]);
        }

        [Fact]
        public void CallsCrossTheChannelAndReachTheHostsActions()
        {
            DataSet received = null;
            string file = null;
            RemoteObject.InsertExWinner2Action = data => received = data;
            RemoteObject.UploadWinnerFileAction = path => file = path;
            var table = new DataTable("清单");
            table.Columns.Add("名称");
            table.Rows.Add("断路器");
            var sent = new DataSet();
            sent.Tables.Add(table);

            Assert.True(RemotingServices.IsTransparentProxy(_remote));
            Assert.True(_remote.IsExcelActiveSheet());
            _remote.InsertExWinner2(sent);
            _remote.UploadWinnerFile("/tmp/报价.xlsx");

            // The DataSet was serialized across the channel, so the host receives a copy with the
            // same contents.
            Assert.NotSame(sent, received);
            Assert.Equal("断路器", received.Tables["清单"].Rows[0]["名称"]);
            Assert.Equal("/tmp/报价.xlsx", file);
        }

        public void Dispose()
        {
            // The actions are static, so they are cleared for whichever test runs next.
            RemoteObject.InsertExWinner2Action = null;
            RemoteObject.UploadWinnerFileAction = null;
            ChannelServices.UnregisterChannel(_channel);
        }
    }
}
