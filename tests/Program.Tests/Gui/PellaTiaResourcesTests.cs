using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>The string table the screens show: keys resolve, formatted keys take their arguments.</summary>
    public class PellaTiaResourcesTests
    {
        [Fact]
        public void RestoreWarningKeyResolves()
        {
            Assert.False(string.IsNullOrEmpty(PellaTia.Resources.Scheduler_ModalDialog_MessageBox_Restore));
            Assert.Equal("Import tasks", PellaTia.Resources.Scheduler_ImportTasks);
        }

        [Fact]
        public void UnderscoreKeyKeepsAllItsWords()
        {
            // the iPad link's message box when the device service is missing (it showed "Found")
            Assert.Equal("Apple mobile device service not found", PellaTia.Resources.AppleMobileDeviceService_not_found);
        }

        [Fact]
        public void FormattedKeyShowsItsArgument()
        {
            var text = string.Format(PellaTia.Resources.Filter_AllSheetsWithoutIgnored, 12);
            Assert.Contains("12", text);
        }
    }
}
