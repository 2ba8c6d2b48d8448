using BribeRo;
using R = PellaTia.Resources;
using Status = vim.Marker.Clash.NavisworksClashStatus;
using Xunit;

namespace Program.Tests.Share
{
    // The share GUI's command-line verbs as App.OnStartup reads them, and the clashes window's list
    // (status names and the status filter) under it.
    public class ShareGuiAppTests
    {
        [Fact]
        public void VerbsAreReadAsTheAppReadsThem()
        {
            var args = new[] { "-browser_protocol", "beldelin://viewer/bucket1/issues/7", "-script_commands", "\"C:\\My", "Files\\cmds.txt\"", "-nightGUI" };

            Assert.True(App.getCmdLineParam(args, "-browser_protocol", out var link));
            Assert.Equal("beldelin://viewer/bucket1/issues/7", link);
            Assert.True(App.getCmdLineParam(args, "-script_commands", out var file));
            Assert.Equal("C:\\My Files\\cmds.txt", file);
            Assert.True(App.getCmdLineParam(args, "-nightGUI", out var night));
            Assert.Equal("", night);
            Assert.False(App.getCmdLineParam(new[] { "-nightGUI" }, "-browser_protocol", out _));
        }

        [Fact]
        public void QuotedValueKeepsAClosingTokenThatStartsWithADash()
        {
            Assert.True(App.getCmdLineParam(new[] { "-browser_protocol", "\"a", "-b\"", "-nightGUI" }, "-browser_protocol", out var value));
            Assert.Equal("a -b", value);
        }

        [Fact]
        public void AssigneesWithTenDigitRunsSortByTheirNumber()
        {
            Assert.True(new NaturalOrderComparer().Compare("scan 2000000000", "scan 3000000000") < 0);
        }

        [Fact]
        public void ClashesListNamesStatusesAndFiltersByThem()
        {
            Assert.Equal(R.New, ClashesWindow.UIClash.StatusStr(Status.NEW));
            Assert.Equal(R.Active_Clash_Singular, ClashesWindow.UIClash.StatusStr(Status.ACTIVE));
            Assert.Equal(R.Approved, ClashesWindow.UIClash.StatusStr(Status.APPROVED));
            Assert.Equal(R.Resolved, ClashesWindow.UIClash.StatusStr(Status.RESOLVED));
            Assert.Equal(R.Reviewed, ClashesWindow.UIClash.StatusStr(Status.REVIEWED));
            Assert.Equal(R.Multiple, ClashesWindow.UIClash.StatusStr(Status.UNMERGED));

            var active = new ClashesWindow.UIClash { Status = Status.ACTIVE };
            var filter = new ClashesWindow.UIClashStatusFilter();
            Assert.True(filter.IsFiltered(active));
            filter.statuses.Add((int)Status.RESOLVED);
            Assert.False(filter.IsFiltered(active));
            filter.statuses.Add((int)Status.ACTIVE);
            Assert.True(filter.IsFiltered(active));
        }
    }
}
