// Project settings transferred between projects (the viewer's settings/transfer logic over 015's
// TransferSettings): the rights the service reports for each target decide which targets an option can go to, and
// the act sent back for an option is its right under the same number and the service's key.
extern alias viewer;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json;
using amazon.lib;
using Xunit;
using Options = viewer::settings.transfer.Options;
using OptionRightsValidator = viewer::settings.transfer.OptionRightsValidator;
using OptionType = viewer::settings.transfer.OptionType;
using ProjectWrapper = viewer::settings.transfer.ProjectWrapper;
using Request = amazon.lib.TransferSettings.Request;
using Right = amazon.lib.TransferSettings.Responce.Right;
using static viewer::settings.transfer.SettingsTransferExtensions;

namespace Program.Tests.Viewer
{
    public class SettingsTransferTests
    {
        static TransferSettings.Responce Reply(string uuid, string json) => new TransferSettings.Responce(uuid, JsonDocument.Parse(json).RootElement);

        static ProjectWrapper Project(TransferSettings.Responce rights) =>
            new ProjectWrapper((RevisionControl.ProjectItem)FormatterServices.GetUninitializedObject(typeof(RevisionControl.ProjectItem))) { Rights = rights };

        [Fact]
        public void The_act_sent_for_an_option_is_the_right_the_service_reported_for_it()
        {
            var rights = Reply("p2", "{\"members\":1,\"tags\":2,\"clashSyncs\":3,\"reports\":9}");

            Assert.Equal(Right.ALLOW, rights.GetRights(OptionType.UsersAndPermissions));
            Assert.Equal(Right.DENY, rights.GetRights(OptionType.Reports));     // a number the service doesn't define
            Assert.Equal(Right.DENY, rights.GetRights(OptionType.Dashboards));  // not in the reply
            Assert.Equal(Right.DENY, ((TransferSettings.Responce)null).GetRights(OptionType.Tags));

            var json = new Request
            {
                UUID = "p2", MembersExist = Request.MembersExistEnum.REMOVE, ReportsConflict = Request.ConflictEnum.REPLACE,
                Tags = rights.GetRights(OptionType.Tags).GetCorrespondingAct(),
                ClashSync = rights.GetRights(OptionType.ClashSyncSettings).GetCorrespondingAct(),
            }.ToJson();

            Assert.Equal("p2", (string)json["projectUuid"]);
            Assert.Equal((int)Request.Act.ONLY_MY, (int)json["tags"]);
            Assert.Equal((int)Request.Act.ONLY_PUBLIC, (int)json["clashSyncs"]);
            Assert.Equal(1, (int)json["membersExists"]);
            Assert.Equal(1, (int)json["reportsConflict"]);
        }

        [Fact]
        public void Targets_are_sorted_by_their_right_for_each_option()
        {
            ProjectWrapper all = Project(Reply("a", "{\"tags\":1}")), mine = Project(Reply("b", "{\"tags\":2}")),
                denied = Project(Reply("c", "{\"tags\":0}")), unknown = Project(null);
            var options = new Options(true);
            options.SetSourceProject(Project(Reply("s", "{}")));
            options.SetTargetProjects(new List<ProjectWrapper> { all, mine, denied, unknown });
            var validator = new OptionRightsValidator();

            validator.ValidateOptions(options);

            var tags = validator.results[OptionType.Tags];
            Assert.Equal(new[] { all, mine }, tags.transferableTargetProjects);
            Assert.Equal(new[] { mine }, tags.limitedTargetProjects);
            Assert.Equal(new[] { denied, unknown }, tags.restrictedTargetProjects);

            // without a source nothing can go anywhere
            options.SetSourceProject(null);
            validator.ValidateOptions(options);
            Assert.Empty(validator.results[OptionType.Tags].transferableTargetProjects);
            Assert.Equal(4, validator.results[OptionType.Tags].restrictedTargetProjects.Count);
        }
    }
}
