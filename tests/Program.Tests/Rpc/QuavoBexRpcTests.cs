using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Program.Tests.Rpc
{
    /// <summary>
    /// QuavoBex's RPC (the device-link side) between two workers joined by a link, as 005's
    /// LinkDevice joins the desktop and the device: messages carry the worker's id.
    /// </summary>
    public class QuavoBexRpcTests
    {
        sealed class MemoryLink : QuavoBex.Link
        {
            public MemoryLink other;
            private volatile bool connected = true;
            public override bool IsConnected => connected;
            public override void Post(int id, byte[] msg)
            {
                var to = other;
                ThreadPool.QueueUserWorkItem(_ => to.Deliver(id, msg));
            }
            private void Deliver(int id, byte[] msg) => OnMessage(id, msg);
            public override void Stop()
            {
                connected = false;
                OnDisconnected();
            }
        }

        public class FileWorker
        {
            public void rpcUpper(byte[] data, System.Action<byte[]> answer) => answer(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).ToUpperInvariant()));
            public void rpcNeverAnswers(byte[] data, System.Action<byte[]> answer) { }
        }

        private static (QuavoBex.RPC desk, MemoryLink deskLink) Pair()
        {
            var a = new MemoryLink();
            var b = new MemoryLink { other = a };
            a.other = b;
            var desk = new QuavoBex.RPC("FileP2P", new FileWorker(), a);
            new QuavoBex.RPC("FileP2P", new FileWorker(), b);
            return (desk, a);
        }

        private static (QuavoBex.RPC.Result, string) Request(QuavoBex.RPC rpc, string method, string text)
        {
            var tcs = new TaskCompletionSource<(QuavoBex.RPC.Result, string)>();
            rpc.request(method, Encoding.UTF8.GetBytes(text), (res, data) => tcs.TrySetResult((res, data == null ? null : Encoding.UTF8.GetString(data))));
            Assert.True(tcs.Task.Wait(10000), "no answer in time");
            return tcs.Task.Result;
        }

        [Fact]
        public void RequestReachesTheWorkerOnTheOtherSideAndUnknownMethodIsNotFound()
        {
            var (desk, _) = Pair();
            Assert.Equal((QuavoBex.RPC.Result.Ok, "MODEL.IFC"), Request(desk, "rpcUpper", "model.ifc"));
            Assert.Equal((QuavoBex.RPC.Result.NotFound, (string)null), Request(desk, "rpcMissing", "x"));
        }

        [Fact]
        public void PendingRequestIsAnsweredDisconnectedWhenTheLinkStops()
        {
            var (desk, link) = Pair();
            var tcs = new TaskCompletionSource<QuavoBex.RPC.Result>();
            desk.request("rpcNeverAnswers", new byte[] { 1 }, (res, _) => tcs.TrySetResult(res));
            Thread.Sleep(200);
            link.Stop();
            Assert.True(tcs.Task.Wait(10000));
            Assert.Equal(QuavoBex.RPC.Result.Disconnected, tcs.Task.Result);
            Assert.Equal((QuavoBex.RPC.Result.Disconnected, (string)null), Request(desk, "rpcUpper", "late"));
        }
    }
}
