using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviLin;
using Xunit;

namespace Program.Tests.Rpc
{
    /// <summary>
    /// Two apps, each with its master endpoint and a mirror of the other, joined by a named pipe the
    /// way ServiceClient joins them through the hub: a message whose peer_id is the app's own id
    /// goes to its master, any other to the mirror of that peer.
    /// </summary>
    public class RpcOverPipeTests : IDisposable
    {
        public class TestApp : AppCommon
        {
            public Side side;
            public int peerId;
            public TestApp(Side side, int peerId, AppConfig config) : base(config) { this.side = side; this.peerId = peerId; }
            public override int PeerID => peerId;
            public override bool IsConnected => side.connected;
            public override AppCommon AppMaster => side.master;
            public override void Post(Router.Msg msg)
            {
                msg.peer_id = (byte)PeerID;
                side.Write(msg);
            }

            // An RPC method, found by name through reflection as RPC.onRequest does.
            public void rpcReverse(AppCommon from, byte[] data, Action<byte[]> answer)
            {
                answer(Encoding.UTF8.GetBytes(new string(Encoding.UTF8.GetString(data).Reverse().ToArray()) + " from " + from.config.appname));
            }
        }

        public class Side
        {
            public readonly Stream pipe;
            public TestApp master, mirror;
            public volatile bool connected = true;

            public Side(Stream pipe, int ownId, string ownName, int otherId, string otherName)
            {
                this.pipe = pipe;
                master = new TestApp(this, ownId, new AppConfig(ownName) { type = AppType.Console });
                mirror = new TestApp(this, otherId, new AppConfig(otherName) { type = AppType.Viewer });
                new Thread(ReadLoop) { IsBackground = true }.Start();
            }

            // The hub stamps the sender's id; without a hub the sender does.
            public void Write(Router.Msg msg)
            {
                msg.src_peer_id = (byte)master.PeerID;
                int len = msg.buf?.Length ?? 0;
                var frame = new byte[8 + len];
                frame[0] = msg.type; frame[1] = msg.peer_id; frame[2] = msg.src_peer_id; frame[3] = msg.dest_peer_id;
                BitConverter.GetBytes(len).CopyTo(frame, 4);
                msg.buf?.CopyTo(frame, 8);
                lock (pipe) { pipe.Write(frame, 0, frame.Length); pipe.Flush(); }
            }

            private bool ReadExactly(byte[] buf)
            {
                for (int off = 0; off < buf.Length;)
                {
                    int n = pipe.Read(buf, off, buf.Length - off);
                    if (n <= 0) return false;
                    off += n;
                }
                return true;
            }

            private void ReadLoop()
            {
                var hdr = new byte[8];
                try
                {
                    while (ReadExactly(hdr))
                    {
                        var msg = new Router.Msg { type = hdr[0], peer_id = hdr[1], src_peer_id = hdr[2], dest_peer_id = hdr[3], buf = new byte[BitConverter.ToInt32(hdr, 4)] };
                        if (!ReadExactly(msg.buf)) break;
                        var dst = msg.peer_id == master.PeerID ? master : mirror;
                        dst.OnInputMsg(mirror, msg);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                connected = false;
                master.rpc.OnDisconnected(mirror);
                mirror.rpc.OnDisconnected(mirror);
            }
        }

        private readonly NamedPipeServerStream serverPipe;
        private readonly NamedPipeClientStream clientPipe;
        private readonly Side a, b;

        public RpcOverPipeTests()
        {
            var name = "rpc-test-" + Guid.NewGuid().ToString("N");
            serverPipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            clientPipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            var accept = serverPipe.WaitForConnectionAsync();
            clientPipe.Connect(10000);
            accept.Wait(10000);
            a = new Side(serverPipe, 1, "Console", 2, "Viewer");
            b = new Side(clientPipe, 2, "Viewer", 1, "Console");
        }

        public void Dispose()
        {
            clientPipe.Dispose();
            serverPipe.Dispose();
        }

        private static async Task<T> WithTimeout<T>(Task<T> task)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(15000)) == task, "no answer in time");
            return await task;
        }

        [Fact]
        public async Task RequestReachesTheHandlerOnTheOtherAppAndTheAnswerComesBack()
        {
            var res = await WithTimeout(Task.Run(async () => await a.mirror.rpc.requestAsync("rpcReverse", Encoding.UTF8.GetBytes("abc"))));
            Assert.Equal(RPC.Result.Ok, res.status);
            Assert.Equal("cba from Console", Encoding.UTF8.GetString(res.data));
        }

        [Fact]
        public async Task RequestToAnUnknownMethodIsAnsweredNotFound()
        {
            var res = await WithTimeout(Task.Run(async () => await a.mirror.rpc.requestAsync("rpcNoSuchMethod", new byte[] { 1 })));
            Assert.Equal(RPC.Result.NotFound, res.status);
            Assert.Null(res.data);
        }

        [Fact]
        public async Task TypedRequestRunsTheRegisteredServiceAndUnknownHashIsNotFound()
        {
            const ulong hash = 0x5EED_0001_0000_0001UL;
            RPC.RegisterRequestService(hash, (from, to, ctx, pr, data, en) =>
                Task.FromResult((RPC.Result.Ok, new[] { (byte)(data[0] + 1), (byte)ctx.AppOpName.Length })));

            var ok = await WithTimeout(b.master.rpc.requestTAsync(hash, b.mirror, new vim.AppOp.Context("Inc"), new byte[] { 41 }));
            Assert.Equal(RPC.Result.Ok, ok.res);
            Assert.Equal(new byte[] { 42, 3 }, ok.result);

            var missing = await WithTimeout(b.master.rpc.requestTAsync(0x5EED_0001_FFFF_FFFFUL, b.mirror, new vim.AppOp.Context("Inc"), new byte[] { 1 }));
            Assert.Equal(RPC.Result.NotFound, missing.res);
        }

        [Fact]
        public async Task PendingRequestIsAnsweredDisconnectedWhenThePeerGoesAway()
        {
            // A handler that never answers keeps the request pending until the pipe closes.
            const ulong hash = 0x5EED_0001_0000_0002UL;
            var started = new TaskCompletionSource<bool>();
            RPC.RegisterRequestService(hash, async (from, to, ctx, pr, data, en) =>
            {
                started.TrySetResult(true);
                await Task.Delay(Timeout.Infinite, ctx.CancellationToken);
                return (RPC.Result.Ok, null);
            });
            var pending = a.master.rpc.requestTAsync(hash, a.mirror, new vim.AppOp.Context("Wait"), null);
            await WithTimeout(started.Task);
            clientPipe.Dispose();
            var res = await WithTimeout(pending);
            Assert.Equal(RPC.Result.Disconnected, res.res);
        }
    }
}
