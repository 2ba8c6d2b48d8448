using System.Collections.Generic;
using System.IO;
using vim;
using vim.AppOp;
using vim.Rpc.ServiceDialogs;
using vim.ViewerRpc;
using Xunit;

namespace Program.Tests.Core
{
    /// <summary>The RPC message types in the build serialise and parse back equal.</summary>
    public class RpcMessageTests
    {
        [Fact]
        public void ViewerRpcRepliesRoundTrip()
        {
            var r = ViewerResponse.Deserialize(ViewerResponse.SerializeToBytes(
                new ViewerResponse { Result = ViewerResult.AlreadyExists, Reason = "open" }));
            Assert.Equal(ViewerResult.AlreadyExists, r.Result);
            Assert.Equal("open", r.Reason);

            var w = IsInWhiteListResponse.Deserialize(IsInWhiteListResponse.SerializeToBytes(
                new IsInWhiteListResponse { State = IsInWhiteListState.NotInWhiteList, Reason = "host" }));
            Assert.Equal(IsInWhiteListState.NotInWhiteList, w.State);
            Assert.Equal("host", w.Reason);
        }

        [Fact]
        public void EmptyViewerReplyReadsAsFailed()
        {
            Assert.Equal(ViewerResult.Failed, ViewerResponse.Deserialize(new byte[0]).Result);
        }

        [Fact]
        public void ServiceDialogMessagesRoundTrip()
        {
            var a = OpenPopupWithTimeoutArgs.Deserialize(OpenPopupWithTimeoutArgs.SerializeToBytes(new OpenPopupWithTimeoutArgs
            {
                Title = "Scheduler", Message = "Close the model?", TimeoutInSeconds = 30, ConfirmMessage = "Close"
            }));
            Assert.Equal("Scheduler", a.Title);
            Assert.Equal("Close the model?", a.Message);
            Assert.Equal(30, a.TimeoutInSeconds);
            Assert.Equal("Close", a.ConfirmMessage);

            var p = PopupWithTimeoutResponse.Deserialize(PopupWithTimeoutResponse.SerializeToBytes(
                new PopupWithTimeoutResponse { Status = PopupWithTimeoutStatus.Accepted }));
            Assert.Equal(PopupWithTimeoutStatus.Accepted, p.Status);
        }

        [Fact]
        public void SwitchbackEntityRoundTrips()
        {
            var e = new vim.Switchback.Entity
            {
                AuthoringToolId = "123",
                EntityPath = EntityPath.CreateFromAuthoringToolIdPath(new List<string> { "A", "B" }),
            };
            var back = vim.Switchback.Entity.Deserialize(vim.Switchback.Entity.SerializeToBytes(e));
            Assert.Equal("123", back.AuthoringToolId);
            Assert.Equal(new[] { "A", "B" }, back.EntityPath.path);
        }

        [Fact]
        public void ProgressCommandRoundTrips()
        {
            var ms = new MemoryStream();
            ProgressReporterCmd.Serialize(ms, new ProgressReporterCmd().SetTotal(2048));
            ms.Position = 0;
            var back = ProgressReporterCmd.Deserialize(ms);
            Assert.Equal(ProgressReporterCmd.CmdEnum.SetTotal, back.cmdEnum);
            Assert.Equal(2048, back.total);
        }

        [Fact]
        public void VectorsAndBindingRoundTripAsNestedMessages()
        {
            var ms = new MemoryStream();
            Vector3d.SerializeLengthDelimited(ms, new Vector3d(1.5, -2, 3e9));
            Bind3d.SerializeLengthDelimited(ms, new Bind3d { scene_id = 77, cad_id = 5, instance_cad_part_id = 9 });
            ms.Position = 0;
            var v = Vector3d.DeserializeLengthDelimited(ms);
            var b = Bind3d.DeserializeLengthDelimited(ms);
            Assert.Equal(new Vector3d(1.5, -2, 3e9), v);
            Assert.Equal(77UL, b.scene_id);
            Assert.Equal(9, b.instance_cad_part_id);
            Assert.Equal(ms.Length, ms.Position);
        }

        [Fact]
        public void TruncatedNestedMessageIsAnError()
        {
            // A plane message that says 20 bytes follow, but the stream ends inside its normal.
            Assert.Throws<EndOfStreamException>(() => Plane.DeserializeLengthDelimited(new MemoryStream(new byte[] { 20, 10, 15, 13 })));
        }
    }
}
