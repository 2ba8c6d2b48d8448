/*
 * Collects validation messages for an export task shown in a scheduler task-details view, and
 * shows them as an error flag and a modal dialog. CheckErrors reads the task's export parameters
 * and checks the chosen view and worksets against those the CAD model reports. It then registers a
 * callback that adds a project-access or cache message once the project item is available. After
 * each batch of checks it raises change notifications for HasError and ErrorsMessageLevel so
 * bindings refresh. ShowErrorCommand logs a statistic with the message keys and opens a dialog
 * whose kind follows the combined message level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using static amazon.lib.RevisionControl;
using PellaTia;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Tasks.Export;
using SharedGui.Commands;
using SharedGui.CustomControls;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using vim;
using ralveto;

namespace BribeRo.ViewModels
{
    using Statistic = amazon.lib.Statistic;
    using FRAppStat = vim.StatActionType;
    public class SchedulerTaskDetailsViewModel
        : TaskDetailsViewModel
    {
        /// <summary>
        /// Nothing here removes entries, so each CheckErrors call appends to whatever earlier calls
        /// added.
        /// </summary>
        private List<TaskMessage> Messages { get; } = new List<TaskMessage>();

        public SchedulerTaskDetailsViewModel()
        {
            ShowErrorCommand = new Command(_ => ShowMessageList());
        }

        public bool HasError => Messages.Any();

        public Command ShowErrorCommand { get; }

        public MessageLevel ErrorsMessageLevel => GetMessageLevelByCountMessage();

        public void CheckErrors(ExportTaskDetailsViewModelArgs args)
        {
            // Tasks that are not ExportTask, or that lack export data, give null here and skip
            // every check, leaving HasError false.
            var exportParams = (args.Task as ExportTask)?.ExportData?.ExportParams;
            if (exportParams == null)
            {
                return;
            }

            var views = args.ViewsAndWorksets?.views;
            // A missing model falls back to the default Id, which then decides plugin support and
            // the CAD name used in messages.
            CheckView(views, exportParams.view, exportParams.view_uuid, args.Model?.CadId ?? default(HostApp.Id));
            CheckWorksets(exportParams.night_worksets, args.ViewsAndWorksets?.worksets, args.Model?.CadId ?? default(HostApp.Id));
            // This covers only the view and workset checks; the callback below raises the
            // notifications again after it adds its own message.
            UpdatePropertyChangedForErrorMessage();

            // If the provider is null, no project check is made and no project message can appear.
            TaskHeaderVm.EvvirelProjectItemProvider?.AddOnLoadedOrInvoke((_, item) =>
            {
                if (item == null)
                {
                    Messages.Add(TaskMessageHelper.ProjectInaccessible);
                }
                else
                {
                    CheckProjectCache(item);
                }
                UpdatePropertyChangedForErrorMessage();
            });
        }

        protected override TaskDetailsViewModel CreateBackUpVm(TaskDetailsViewModelArgs args)
        {
            return args.Create<SchedulerTaskDetailsViewModel>();
        }

        private void CheckView(IEnumerable<ExportWorkset> views, string name, string uuid, HostApp.Id cadId)
        {
            if (!HostApp.IsPluginSupportExportViewSelection(cadId))
            {
                return;
            }

            // A view matches on name and uuid, except for Navisworks, where the name alone is
            // enough; a null view list yields null and counts as missing.
            var viewFromCad = views?.Any(v => v.name == name && (v.uuid == uuid || cadId == HostApp.Id.Navisworks));
            if (viewFromCad != true)
            {
                Messages.Add(TaskMessageHelper.Missing3DView(name ?? string.Empty, HostApp.IdToCadOfficialName(cadId)));
            }
        }

        private void CheckWorksets(IReadOnlyCollection<ExportWorkset> worksetsFromExportParams, IReadOnlyCollection<ExportWorkset> worksetsFromCad, HostApp.Id cadId)
        {
            if (worksetsFromExportParams == null || !worksetsFromExportParams.Any())
            {
                return;
            }

            // Keeps each requested workset whose name is absent from the CAD list, and all of them
            // when that list is null; e.g. requested {A, B} and CAD {B} give [A].
            var result = worksetsFromExportParams
                .Where(x => worksetsFromCad == null || worksetsFromCad.All(xx => xx.name != x.name))
                .Select(w => w.name)
                .ToList();
            if (result.Any())
            {
                Messages.Add(TaskMessageHelper.MissingWorksets(result, HostApp.IdToCadOfficialName(cadId)));
            }
        }

        private void CheckProjectCache(ProjectItem item)
        {
            if (!item.IsValidCache)
            {
                Messages.Add(TaskMessageHelper.FailedFindCacheProject);
            }
        }

        private void ShowMessageList()
        {
            if (!HasError)
            {
                return;
            }

            var titleLocKeys = Messages.Select(m => m.LocKey).ToList();
            Statistic.Add(FRAppStat.Application, builder => builder.WithError(titleLocKeys));

            // One message shows its own title and description, while several get a title formatted
            // with the task name and a list control holding a copy of the messages.
            var multiErrors = (Messages.Count > 1);
            var title = multiErrors ? string.Format(Resources.Scheduler_TasksTable_Errors, TaskHeaderVm.TaskName) : Messages.First().Title;
            var message = multiErrors ? (object)new MessageListControl { Messages = Messages.ToList() } : Messages.First().Description;

            switch (ErrorsMessageLevel)
            {
                case MessageLevel.Error:
                    ModalDialog.ShowError(title, message);
                    break;
                case MessageLevel.Warning:
                    ModalDialog.ShowWarning(title, message);
                    break;
                case MessageLevel.Information:
                    ModalDialog.ShowInfo(title, message);
                    break;
                // Any level not named above is shown as a warning.
                default:
                    ModalDialog.ShowWarning(title, message);
                    break;
            }
        }

        private void UpdatePropertyChangedForErrorMessage()
        {
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(ErrorsMessageLevel));
        }

        private MessageLevel GetMessageLevelByCountMessage()
        {
            MessageLevel messageLevel;
            // With several messages, Error outranks Warning, e.g. {Warning, Error} gives Error; if
            // neither is present, e.g. two Information messages, the default level is returned.
            switch (Messages.Count)
            {
                case 0:
                    messageLevel = default(MessageLevel);
                    break;
                case 1:
                    messageLevel = Messages.First().Level;
                    break;
                default:
                    messageLevel = Messages.Any(x => x.Level == MessageLevel.Error) ? MessageLevel.Error : Messages.Any(x => x.Level == MessageLevel.Warning) ? MessageLevel.Warning : default(MessageLevel);
                    break;
            }
            return messageLevel;
        }
    }
}
