using System.Collections.Generic;
using Scheduler.Gui.ViewModels;
using Scheduler.Proto;
using SharedGui.Scheduler.Data.Type;
using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>The history tab's filter bar hands the table a new filter snapshot on each pick.</summary>
    public class SchedulerFilterTests
    {
        [Fact]
        public void HistoryFilterOffersTheRowsValuesAndRaisesTheSnapshot()
        {
            var filter = new FilterViewModel(TabType.TaskHistory, FilterSettings.HistoryTable);
            FilterData last = null;
            filter.Changed += (_, e) => last = e.Data;

            filter.SetProjectNames(new[] { "Tower", "Bridge", "Tower" });
            Assert.Equal(new[] { "Bridge", "Tower" }, filter.ProjectNames);
            Assert.True(filter.ShowStates);
            Assert.False(filter.ShowAlerts);

            filter.SelectedStates = new List<TaskRunStateEnum> { TaskRunStateEnum.Failure };
            filter.SelectedProjectNames = new List<string> { "Tower" };

            Assert.Equal(new[] { TaskRunStateEnum.Failure }, last.States);
            Assert.Equal(new[] { "Tower" }, last.ProjectNames);
            Assert.False(last.IsEmpty());
        }

        [Fact]
        public void ProjectThatLeavesTheTableIsDroppedFromTheSelection()
        {
            var filter = new FilterViewModel(TabType.MasterTable, FilterSettings.MasterTable);
            filter.SetProjectNames(new[] { "A", "B" });
            filter.SelectedProjectNames = new List<string> { "A", "B" };
            FilterData last = null;
            filter.Changed += (_, e) => last = e.Data;

            filter.SetProjectNames(new[] { "B" });

            Assert.Equal(new[] { "B" }, last.ProjectNames);
            Assert.True(new FilterData().IsEmpty());
        }
    }
}
