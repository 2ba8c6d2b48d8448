using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Scheduler.Library;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Factories;
using SharedGui.Scheduler.ViewModels;
using vim;
using Xunit;
using Model = ralveto.DataModels.Model;

namespace Program.Tests.Gui
{
    /// <summary>
    /// The task editor (034) on a new export task, the message its save sends to the scheduler
    /// service, and the task file its export/import buttons write and read (020's TasksExporter/TasksImporter,
    /// called by 034's helpers once their folder and file dialogs have answered).
    /// </summary>
    public class SchedulerTaskTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "wpf-tasks-" + Guid.NewGuid().ToString("N"));

        public SchedulerTaskTests()
        {
            global::Scheduler.Library.Constants.InitializeSerializerOptions(TimeZoneInfo.Utc, false);
            Directory.CreateDirectory(_dir);   // the folder the export dialog picked
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        internal static Model Tower(HostApp.Id cad = HostApp.Id.Revit) => new Model
        {
            CadId = cad, CadPublicId = "Revit 2024", CadFullId = "Revit 2024", FilePath = "/models/tower.rvt", ModelName = "Tower",
        };

        // The export task the editor builds (TaskDetailsViewModelExtensions.GetExportTask) for a weekly run of one model.
        internal static ExportTask NightlyExport(string name, Model model, ProjectReferenceV2? project = null)
        {
            var schedule = new Schedule { Enabled = true };
            schedule.Triggers.Add(new Weekly(new DateTime(2026, 3, 2), new[] { new TimeSpan(2, 30, 0) }, DaysOfTheWeek.Monday | DaysOfTheWeek.Thursday));
            return new ExportTask
            {
                Uuid = Guid.NewGuid().ToString(),
                Header = new TaskHeader { Type = TaskType.Export, CreatedAt = new DateTime(2026, 3, 1) },
                Data = new PropertyWithTimestamp<ITaskSettings>
                {
                    Value = new ExportTaskData
                    {
                        CadId = model.CadId,
                        ExportParams = vimexp.DefaultExportParams.CreateWithoutPersistent(model.CadId),
                        Models = new List<Model> { model },
                    }
                },
                Schedule = new PropertyWithTimestamp<ITaskSchedule> { Value = schedule },
                SkipConditions = BaseSchedulerTask.GetDefaultSkipConditions(),
                DisplayName = new StringWithTimestamp { Value = name },
                Alias = new StringWithTimestamp { Value = "tower" },
                CustomActions = new PropertyWithTimestamp<ITaskCustomActions> { Value = CustomActionsView.Default },
                UserNotifications = new PropertyWithTimestamp<ITaskUserNotifications> { Value = UserNotificationsView.Default },
                Statistics = new TaskStatistics(),
                ProjectReference = project ?? new ProjectReferenceV2 { Schema = ProjectReferenceSchema.FilePath, Value = "/projects/tower" },
            };
        }

        internal static void AssertSameTask(ExportTask expected, ISchedulerTask actual)
        {
            var task = Assert.IsType<ExportTask>(actual);
            Assert.Equal(expected.DisplayName.Value, task.DisplayName.Value);
            Assert.Equal(TaskType.Export, task.Header.Type);
            Assert.Equal(HostApp.Id.Revit, task.ExportData.CadId);
            Assert.Equal(new[] { "/models/tower.rvt" }, task.ExportData.Models.Select(m => m.FilePath));
            var weekly = Assert.IsType<Weekly>(Assert.Single(task.Schedule.Cast<Schedule>().Triggers));
            Assert.Equal(new DateTime(2026, 3, 5, 2, 30, 0), weekly.GetNextTime(new DateTime(2026, 3, 3)));
        }

        [Fact]
        public void NewExportTaskIsValidatedAndTheSavedMessageReadsBackEqual()
        {
            // the editor's header, as the task editor opens it on a new export task (ExportTaskDetailsViewModelFactory.CreateEmpty);
            // the rest of the editor holds WPF windows that do not load under Mono
            var header = new TaskHeaderViewModel { CadId = HostApp.Id.Revit, TaskType = TaskType.Export };

            header.TaskName = "";
            Assert.False(header.IsValid());
            Assert.Contains(PellaTia.Resources.Scheduler_TaskHeader_TaskNameEmptyErrorMessage, header.GetErrors("TaskName").Cast<string>());

            header.TaskName = "Nightly tower";
            Assert.Empty(header.GetErrors("TaskName").Cast<string>());
            Assert.Contains(PellaTia.Resources.Scheduler_TaskHeader_EvvirelProjectEmptyErrorMessage, header.GetErrors("EvvirelProjectName").Cast<string>());

            // the save: the editor's task goes to the service as a task definition (TaskDiff.TaskDefinition) in a
            // TaskDefinitionEventArgs message (CacheClientWorker -> ICacheMaster.RequestApplyTaskDefinitionEventAsync),
            // which the service reads from the wire and parses back into a task
            var task = NightlyExport(header.TaskName, Tower());
            var sent = new TaskDefinitionEventArgs { Task = TaskDiff.Get(task, null).TaskDefinition, Operation = TaskDefinitionOperationType.Added };
            var wire = TaskDefinitionEventArgs.Deserialize(TaskDefinitionEventArgs.SerializeToBytes(sent));
            var received = wire.Task.ParseProto();

            Assert.Equal(TaskDefinitionOperationType.Add, wire.Operation);
            Assert.Equal(task.Uuid, received.Uuid);
            Assert.Equal(task.ProjectReference.Value, received.ProjectReference.Value);
            AssertSameTask(task, received);
        }

        [Fact]
        public async Task ExportedTaskFileIsImportedBackForTheSameModel()
        {
            var task = NightlyExport("Nightly tower", Tower());

            var exported = await TasksExporter.ExportTaskAsync(task, _dir);
            Assert.True(exported.ResultInfo.IsOk, exported.ResultInfo.info);
            Assert.Equal(".json", Path.GetExtension(exported.ExportedFilePath));

            var imported = await TasksImporter.ImportTaskAsync(Tower(), exported.ExportedFilePath, (_, _, _) => false);
            Assert.True(imported.ResultInfo.IsOk, imported.ResultInfo.info);
            AssertSameTask(task, imported.Task);
            // a task file is a template: the import is a task of its own
            Assert.NotEqual(task.Uuid, imported.Task.Uuid);
        }

        [Fact]
        public async Task TaskFileOfAnotherCadIsRefused()
        {
            var exported = await TasksExporter.ExportTaskAsync(NightlyExport("Nightly tower", Tower()), _dir);

            var imported = await TasksImporter.ImportTaskAsync(Tower(HostApp.Id.Autocad), exported.ExportedFilePath, (_, _, _) => true);

            Assert.False(imported.ResultInfo.IsOk);
            Assert.Equal(string.Format(PellaTia.Resources.Scheduler_TaskImporter_ErrorPublishingFromOtherCad, "Revit 2024"), imported.ResultInfo.info);
        }

        [Fact]
        public async Task ExportWithoutAFolderIsRefused()
        {
            var exported = await TasksExporter.ExportTaskAsync(NightlyExport("Nightly tower", Tower()), "");

            Assert.False(exported.ResultInfo.IsOk);
            Assert.Null(exported.ExportedFilePath);
        }
    }
}
