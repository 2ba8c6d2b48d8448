using System.Collections.Generic;
using System.Linq;
using Scheduler.Gui.Controls;
using SharedGui.Scheduler.ViewModels;
using vim;
using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>
    /// The export task's "Select 3D models" step. The task editor hands the
    /// CAD's merge data and the task's stored link states to the view model and writes the picked models back.
    /// </summary>
    public class TaskEditorTests
    {
        private static CadModelMergeData Model(string name, string file, params string[] path) =>
            new CadModelMergeData { name = name, sourceFileName = file, path = path.ToList() };

        [Fact]
        public void ExportTaskModelsArePickedIntoTheLinkStates()
        {
            var merge = new List<CadModelMergeData>
            {
                Model("Structure", "str.rvt", "Structure"),
                Model("Architecture", "arc.rvt", "Architecture"),
                Model("Nested", "nest.rvt", "Architecture", "Nested"),
            };
            var stored = new List<LinkState> { new LinkState { Name = "str.rvt" } };

            var vm = new ModelsSelectionViewModel(merge, stored);

            Assert.Equal(new[] { "Architecture", "Structure" }, vm.Items.Select(i => i.ModelName));
            Assert.Equal(new bool?[] { false, true }, vm.Items.Select(i => i.IsChecked));

            vm.Items[0].IsChecked = true;
            Assert.Equal(new[] { "arc.rvt", "str.rvt" }, vm.GetSelectedModels().Select(l => l.Name));
        }

        [Fact]
        public void WithoutStoredLinksNothingIsPicked()
        {
            var vm = new ModelsSelectionViewModel(new List<CadModelMergeData> { Model("A", "a.dwg", "A") }, null);

            Assert.Null(vm.Items[0].IsChecked);
            Assert.Empty(vm.GetSelectedModels());
        }

        /// <summary>
        /// The import editor's model list (ImportModelsViewModel): a saved task whose second model never got a
        /// scene; the user removes the first model, then repaths the one without a scene. Models that have a
        /// scene keep it, and the one without stays without.
        /// </summary>
        [Fact]
        public void ModelsAreRemovedAndRepathedWhenOneHasNoScene()
        {
            var a = new ralveto.DataModels.Model { FilePath = "/models/a.ifc", ModelName = "A" };
            var b = new ralveto.DataModels.Model { FilePath = "/models/b.ifc", ModelName = "B" };
            var c = new ralveto.DataModels.Model { FilePath = "/models/c.ifc", ModelName = "C" };
            var moved = new ralveto.DataModels.Model { FilePath = "/moved/b.ifc", ModelName = "B" };
            var resolver = SharedGui.Scheduler.ScenesMergeResolver.CreateImport(
                new Dictionary<string, string> { [a.FilePath] = "scene-a", [c.FilePath] = "scene-c" },
                new List<CadModelMergeData>(), new[] { a, b, c },
                new amazon.lib.RevisionControl.ProjectItemProvider((amazon.lib.RevisionControl.ProjectItem)null));

            resolver.UpdateWithDeletedOrRepathedModels(new[] { b, c });
            Assert.Equal(new[] { c.FilePath + " scene-c" }, resolver.GetScenesMapping().Select(m => m.Key + " " + m.Value));

            resolver.UpdateWithDeletedOrRepathedModels(new[] { c, moved });
            Assert.Equal(new[] { c.FilePath + " scene-c" }, resolver.GetScenesMapping().Select(m => m.Key + " " + m.Value));
        }

        /// <summary>
        /// The task editor's schedule (ScheduleViewModel): the end date is switched on under a weekly schedule
        /// and left empty, then the user takes custom dates, which have no end date, picks a date and saves.
        /// </summary>
        [Fact]
        public void CustomDatesScheduleIsSavedAfterAnEmptyEndDateOfAWeeklyOne()
        {
            var schedule = new ScheduleViewModel
            {
                RunAutomatically = true,
                SelectedScheduleType = global::Scheduler.Proto.TriggerType.WeeklyByDaysOfTheWeek,
                EndDateEnabled = true,
            };
            Assert.False(schedule.IsValid());
            Assert.Contains(PellaTia.Resources.Scheduler_Schedule_EnterEndDateErrorMessage,
                schedule.GetErrors(nameof(ScheduleViewModel.EndDate)).Cast<string>());

            schedule.SelectedScheduleType = global::Scheduler.Proto.TriggerType.CustomDates;
            schedule.CustomDatesVm.Schedule[0].ReferenceDate = System.DateTime.Today.AddDays(7);

            Assert.True(schedule.IsValid());
        }

        /// <summary>The rule under the notification centre: a repeat of the same text and level is recognised, yet stays its own item.</summary>
        [Fact]
        public void RepeatedNotificationIsRecognisedButStaysDistinct()
        {
            var first = new Notification { Message = "Export finished", Level = ralveto.MessageLevel.Success };
            var again = new Notification { Message = "Export finished", Level = ralveto.MessageLevel.Success };

            Assert.True(first.SameAs(again));
            Assert.False(first.Equals(again));
            Assert.False(first.SameAs(new Notification { Message = "Export finished" }));
            Assert.Equal(ralveto.MessageLevel.Info, new Notification { Message = "x" }.Level);
        }
    }
}
