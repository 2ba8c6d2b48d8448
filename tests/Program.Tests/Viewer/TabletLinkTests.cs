// The Windows viewer's link to the tablet app (047's Ipad2WindowsLink, which does not compile yet):
// QuavoBex RPC workers over the viewer's LinkTcp server, the tablet on the other end framing its
// messages as 005's LinkDevice does.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Program.Tests.Viewer
{
    public class TabletLinkTests
    {
        public class Worker
        {
            public void rpcUpper(byte[] data, Action<byte[]> answer) => answer(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).ToUpperInvariant()));
            public void rpcNeverAnswers(byte[] data, Action<byte[]> answer) { }
        }

        /// <summary>The tablet's end: LinkDevice's frames (id, length, little endian) over a TCP connection.</summary>
        sealed class TabletLink : QuavoBex.Link
        {
            private readonly TcpClient tcp = new TcpClient();
            public TabletLink(int port) => tcp.Connect(IPAddress.Loopback, port);
            public void Listen() => new Thread(read) { IsBackground = true }.Start();
            public override bool IsConnected => tcp.Connected;
            public override void Post(int id, byte[] msg)
            {
                lock (tcp)
                {
                    var s = tcp.GetStream();
                    s.Write(BitConverter.GetBytes(id), 0, 4);
                    s.Write(BitConverter.GetBytes(msg?.Length ?? 0), 0, 4);
                    if (msg != null) s.Write(msg, 0, msg.Length);
                }
            }
            private static bool Fill(NetworkStream s, byte[] b)
            {
                for (int got = 0, n; got < b.Length; got += n)
                    if ((n = s.Read(b, got, b.Length - got)) <= 0) return false;
                return true;
            }
            private void read()
            {
                try
                {
                    var s = tcp.GetStream();
                    var h = new byte[8];
                    while (Fill(s, h))
                    {
                        var m = new byte[BitConverter.ToInt32(h, 4)];
                        if (!Fill(s, m)) break;
                        OnMessage(BitConverter.ToInt32(h, 0), m);
                    }
                }
                catch (Exception) { }
                OnDisconnected();
            }
            public override void Stop() => tcp.Close();
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static (QuavoBex.RPC.Result, string) Request(QuavoBex.RPC rpc, string method, string text)
        {
            var tcs = new TaskCompletionSource<(QuavoBex.RPC.Result, string)>();
            rpc.request(method, Encoding.UTF8.GetBytes(text), (res, data) => tcs.TrySetResult((res, data == null ? null : Encoding.UTF8.GetString(data))));
            Assert.True(tcs.Task.Wait(10000), "no answer in time");
            return tcs.Task.Result;
        }

        private static (TabletLink, QuavoBex.RPC) Tablet(int port, QuavoBex.LinkTcp viewerLink)
        {
            var tablet = new TabletLink(port);
            var rpc = new QuavoBex.RPC("FileP2P", new Worker(), tablet);
            tablet.Listen();
            for (int i = 0; i < 200 && !viewerLink.IsConnected; i++) Thread.Sleep(25);
            Assert.True(viewerLink.IsConnected);
            return (tablet, rpc);
        }

        [Fact]
        public void Viewer_and_tablet_answer_each_others_requests_over_the_tcp_link()
        {
            int port = FreePort();
            var link = new QuavoBex.LinkTcp();
            Assert.False(link.IsStarted);
            link.StartServer(new IPEndPoint(IPAddress.Loopback, port));
            try
            {
                Assert.True(link.IsStarted);
                Assert.False(link.IsConnected);
                int changes = 0;
                var viewer = new QuavoBex.RPC("FileP2P", new Worker(), link);
                viewer.OnConnectChanged += () => Interlocked.Increment(ref changes);

                var (_, tabletRpc) = Tablet(port, link);
                Assert.Equal((QuavoBex.RPC.Result.Ok, "SHEET A101"), Request(tabletRpc, "rpcUpper", "sheet a101"));
                Assert.Equal((QuavoBex.RPC.Result.Ok, "C:/PROJECTS"), Request(viewer, "rpcUpper", "c:/projects"));
                Assert.Equal((QuavoBex.RPC.Result.NotFound, (string)null), Request(viewer, "rpcMissing", "x"));
                Assert.Equal(1, changes);
            }
            finally
            {
                link.Stop();
            }
        }

        [Fact]
        public void Tablet_going_away_fails_the_pending_request_and_the_next_tablet_is_served()
        {
            int port = FreePort();
            var link = new QuavoBex.LinkTcp();
            link.StartServer(new IPEndPoint(IPAddress.Loopback, port));
            try
            {
                var viewer = new QuavoBex.RPC("FileP2P", new Worker(), link);
                var (first, _) = Tablet(port, link);
                var pending = new TaskCompletionSource<QuavoBex.RPC.Result>();
                viewer.request("rpcNeverAnswers", new byte[] { 1 }, (res, _) => pending.TrySetResult(res));
                Thread.Sleep(200);
                first.Stop();
                Assert.True(pending.Task.Wait(10000));
                Assert.Equal(QuavoBex.RPC.Result.Disconnected, pending.Task.Result);
                for (int i = 0; i < 200 && link.IsConnected; i++) Thread.Sleep(25);
                Assert.False(link.IsConnected);
                Assert.Equal((QuavoBex.RPC.Result.Disconnected, (string)null), Request(viewer, "rpcUpper", "late"));

                Tablet(port, link);
                Assert.Equal((QuavoBex.RPC.Result.Ok, "AGAIN"), Request(viewer, "rpcUpper", "again"));
            }
            finally
            {
                link.Stop();
            }
        }
    }
}
