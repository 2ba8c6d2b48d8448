// Issue 19 job 8, project settings transferred between projects (015's TransferSettings under the viewer's
// transfer screens): the rights the service reports and the acts sent back are the same numbers, under the
// service's keys; a right it doesn't send or doesn't know reads as denied.
using System.Text.Json;
using amazon.lib;
using Xunit;
using Right = amazon.lib.TransferSettings.Responce.Right;
using Request = amazon.lib.TransferSettings.Request;

namespace Program.Tests.Viewer
{
    public class SettingsTransferTests
    {
        [Fact]
        public void Rights_read_from_the_reply_and_acts_sent_back_share_the_service_numbers()
        {
            var reply = JsonDocument.Parse("{\"members\":1,\"tags\":2,\"clashSyncs\":3,\"reports\":9}").RootElement;
            var rights = new TransferSettings.Responce("p2", reply);

            Assert.Equal(Right.ALLOW, rights.Members);
            Assert.Equal(Right.ALLOW_ONLY_YOURS, rights.Tags);
            Assert.Equal(Right.ALLOW_ONLY_PUBLIC, rights.ClashSyncs);
            Assert.Equal(Right.DENY, rights.Reports);
            Assert.Equal(Right.DENY, rights.Dashboards);

            var json = new Request
            {
                UUID = "p2", Members = Request.Act.ALL, MembersExist = Request.MembersExistEnum.REMOVE,
                ClashSync = (Request.Act)(int)rights.ClashSyncs, ReportsConflict = Request.ConflictEnum.REPLACE,
            }.ToJson();

            Assert.Equal("p2", (string)json["projectUuid"]);
            Assert.Equal(1, (int)json["members"]);
            Assert.Equal(1, (int)json["membersExists"]);
            Assert.Equal(3, (int)json["clashSyncs"]);
            Assert.Equal(1, (int)json["reportsConflict"]);
            Assert.Equal(0, (int)json["tags"]);
        }
    }
}
