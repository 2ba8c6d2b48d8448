/*
 * Lists import tasks from the last seven days and the next seven, grouped by day, and lets the
 * user inspect, run, skip, unschedule or re-time the schedule of the CAD entry behind a selected
 * task. fill_tasks rebuilds the list from "started" import records in the working-folder database
 * and from runs forecast for every project CAD that has import_local settings. A selection change
 * calls selectTask, which opens that CAD's project, fills the detail pane and button states, and
 * loads the schedule editor. The opened Cad lives in CadOfSelectedTask, which disposes the
 * previous project whenever it is replaced. Progress of the running export arrives through
 * show_progress and onUpdateProgress, while update_tasks re-queues itself to turn overdue planned
 * tasks into delayed ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PellaTia;
using Microsoft.Win32;
using DorviLin;
using static DorviLin.RPC;
using BribeRo.Helpers;
using Scheduler.Library.Controller;
using SharedGui;
using SharedGui.CustomControls;
using SharedGui.Commands.Async;
using amazon.lib;
using ralveto;
using Cad = ralveto.Project.Cad;
using static ralveto.Utils;
using vim;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Pen = System.Drawing.Pen;
using Task = System.Threading.Tasks.Task;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using Void = amazon.lib.Void;
using Import = ralveto.db.Import;
using ImportRecordType = ralveto.db.ImportRecordType;
using Window = System.Windows.Window;

namespace BribeRo
{
    public partial class NightWindow : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Backing list for lstTasks; the constructor groups its default view by date_day and sorts
        /// it by date, and fill_tasks clears and refills it on every rebuild.
        /// </summary>
        readonly ObservableCollection<UITask> ui_tasks = new ObservableCollection<UITask>();

        /// <summary>
        /// Set by fill_tasks to the task that matches the scheduler's current task; compared by
        /// reference with SelectedTask to decide whether Skip cancels the live progress or toggles
        /// a day exclusion.
        /// </summary>
        private UITask CurrentlyRunningTask; // can be null

        /// <summary>
        /// Last task passed to selectTask; fill_tasks reads it after a rebuild to find the
        /// equivalent new entry to reselect.
        /// </summary>
        private UITask SelectedTask; // can be null

        /// <summary>
        /// While true, the command's can-execute predicate returns false, so a second open cannot
        /// start until the first await finishes.
        /// </summary>
        private bool OpenNewSchedulerInProcess;

        /// <summary>
        /// Subscribes to static events and registers itself as App.THIS.nightWindow; OnClosed
        /// undoes both, and update_tasks stops its repeat loop once that registration is cleared.
        /// </summary>
        public NightWindow()
        {
            // The command is created before InitializeComponent, so it already exists while the
            // XAML loads; the property has no setter and raises no change notification.
            OpenNewSchedulerCommand = new AsyncCommand<Void>(async (_, _) =>
            {
                OpenNewSchedulerInProcess = true;
                await CommonActions.OpenNewScheduler();
                OpenNewSchedulerInProcess = false;
                return default(Void);
            }, _ => !OpenNewSchedulerInProcess);

            InitializeComponent();
            this.Closing += OnWindowClosing;
            amazon.lib.Web.OnConnectionChanged += OnConnectionChanged;
            UserInfo.OnChange += updateSignControl;
            App.THIS.nightWindow = this;
            updateSignControl();
            lstTasks.ItemsSource = ui_tasks;
            // The default view of the bound collection is the one lstTasks displays, so the
            // grouping and sorting added here show up in the list itself.
            var cvSource = CollectionViewSource.GetDefaultView(lstTasks.ItemsSource) as ListCollectionView;
            cvSource.GroupDescriptions.Add(new PropertyGroupDescription("date_day"));
            cvSource.SortDescriptions.Add(new SortDescription("date", ListSortDirection.Ascending));

            // fill_tasks populates the list and selection; update_tasks then marks overdue entries
            // and schedules its own next pass.
            fill_tasks();
            update_tasks();
        }

        /// <summary>
        /// Cancels every close request and hides the window instead, so the same instance, its list
        /// and its event subscriptions stay alive; the import scheduler is reactivated either way.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            if (IsVisible)
                Hide();
            if (App.ShareGUI != null)
            {
                App.ShareGUI.ActivateImportSheduler();
            }
        }

        /// <summary>
        /// Each activation rebuilds the task list, so the window shows current data whenever it
        /// comes back to the front.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            OnActivate();
        }

        /// <summary>
        /// Unsubscribes from the static Web and UserInfo events and detaches the progress source,
        /// so they no longer call into this closed window; clearing App.THIS.nightWindow ends the
        /// update_tasks loop.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (App.THIS != null)
            {
                App.THIS.nightWindow = null;
            }

            amazon.lib.Web.OnConnectionChanged -= OnConnectionChanged;
            UserInfo.OnChange -= updateSignControl;
            if (progressa != null)
            {
                progressa.update -= onUpdateProgress;
                progressa = null;
            }
            if (App.ShareGUI != null)
            {
                App.ShareGUI.ActivateImportSheduler();
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Initialized may make the window topmost according to a debug setting; this drops it as
        /// soon as content first renders, and Window_LostFocus drops it as well.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Topmost = false;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            Topmost = ralveto.Utils.Debug.Topmost;
        }

        /// <summary>
        /// Defers the refresh through MainThreadActions instead of touching sing0 from the event's
        /// caller directly.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            MainThreadActions.Add(updateSignControl);
        }


        public void updateSignControl()
        {
            sing0.updateProperties();
        }

        public AsyncCommand<Void> OpenNewSchedulerCommand { get; }

        private Cad _cadOfSelectedTask;
        /// <summary>
        /// Owns the project of the held Cad: assigning a different value, including null, disposes
        /// the previous Cad's project, while reassigning the same instance does nothing so the
        /// project in use stays open.
        /// </summary>
        private Cad CadOfSelectedTask
        {
            get
            {
                return _cadOfSelectedTask;
            }
            set
            {
                if (_cadOfSelectedTask == value)
                    return;
                _cadOfSelectedTask?.project.Dispose();
                _cadOfSelectedTask = value;
            }
        }

        /// <summary>
        /// Re-reads the selected CAD from its already open project after selecting the viewer
        /// revision, so edits work on current data; returns false and clears the selection,
        /// disposing the project, when the CAD is gone or has lost its import_local settings.
        /// Callers must ensure CadOfSelectedTask is not null first, since it is dereferenced
        /// immediately.
        /// </summary>
        private bool check_cur_cad()
        {
            CadOfSelectedTask.project.Prj4_selectViewerRevision();
            Cad t = CadOfSelectedTask.project.Prj4_GetCad(CadOfSelectedTask.external_uuid);
            if (t?.import_local != null)
            {
                // Writes the field directly: going through the setter would dispose the project
                // that t was just read from.
                _cadOfSelectedTask = t;
                return true;
            }
            CadOfSelectedTask = null;
            return false;
        }

        /// <summary>
        /// days_exclude stores days as tick counts; each is turned back into a DateTime and
        /// compared exactly with the task's date_day. SkipTask stores date_day.Ticks, so a day it
        /// added always matches here. Requires both SelectedTask and CadOfSelectedTask to be
        /// non-null.
        /// </summary>
        private bool SelectedTaskIsSkipped()
        {
            if (CadOfSelectedTask.import_local.days_exclude == null)
                return false;
            DateTime date = SelectedTask.date_day;
            foreach (long l in CadOfSelectedTask.import_local.days_exclude)
            {
                if (new DateTime(l) == date)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fills the detail pane for uit, or shows the empty page when uit is null. Setting
        /// CadOfSelectedTask to null first disposes the previously opened project before
        /// GetCadForTask opens a fresh one.
        /// </summary>
        private void selectTask(UITask uit)
        {
            SelectedTask = uit;
            CadOfSelectedTask = null;
            if (uit == null)
            {
                buttonOptions.Visibility = Visibility.Collapsed;
                buttonRun.Visibility = Visibility.Collapsed;
                buttonSkip.Visibility = Visibility.Collapsed;
                buttonUnSkip.Visibility = Visibility.Collapsed;
                buttonUnschedule.Visibility = Visibility.Collapsed;

                PageTasksEmpty.Visibility = Visibility.Visible;
                PageTasks.Visibility = Visibility.Collapsed;
                return;
            }
            else
            {
                PageTasksEmpty.Visibility = Visibility.Collapsed;
                PageTasks.Visibility = Visibility.Visible;

                // Null when the project folder is gone, the CAD is missing, or its source file
                // path no longer matches the task; the task is then shown as not scheduled with
                // every action button hidden.
                CadOfSelectedTask = GetCadForTask(uit);

                InfoEvvirelProject.Text = uit.project_title;
                InfoEvvirelProject.ToolTip = uit.project_title;
                InfoSourceFile.Text = uit.cad_file_name;
                InfoSourceFile.ToolTip = uit.cad_file_path;
                if (CadOfSelectedTask == null)
                {
                    InfoNextExport.Text = PellaTia.Resources.NotScheduled;

                    buttonOptions.Visibility = Visibility.Collapsed;
                    buttonRun.Visibility = Visibility.Collapsed;
                    buttonSkip.Visibility = Visibility.Collapsed;
                    buttonUnSkip.Visibility = Visibility.Collapsed;
                    buttonUnschedule.Visibility = Visibility.Collapsed;
                }
                else
                {
                    var importSheduler = App.ShareGUI.importSheduler;
                    DateTime mark_date = importSheduler.ImportMarkerDate();
                    bool skip = importSheduler.isSkipInPeriod(CadOfSelectedTask);
                    DateTime end = importSheduler.ImportEnd();
                    // With no marker date from the scheduler, the next run is computed from now
                    // and the pending skip flag is ignored, the same fallback fill_tasks uses.
                    if (mark_date == DateTime.MinValue)
                    {
                        mark_date = DateTime.Now;
                        skip = false;
                    }
                    DateTime next = AppShareGUIMaster.ImportSheduler.NextImportDateTime(CadOfSelectedTask.import_local, mark_date, skip, end, false, out _);
                    if (next == DateTime.MinValue)
                    {
                        InfoNextExport.Text = PellaTia.Resources.NotScheduled;

                        buttonOptions.Visibility = Visibility.Collapsed;
                        buttonRun.Visibility = Visibility.Collapsed;
                        buttonSkip.Visibility = Visibility.Collapsed;
                        buttonUnSkip.Visibility = Visibility.Collapsed;
                        buttonUnschedule.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        InfoNextExport.Text = next.ToFullDateTimeStringEvvirel();
                    }
                    // Options and Run are offered only while the scheduler has no task running;
                    // these two lines set them after the next-date branch above.
                    buttonOptions.Visibility = importSheduler.CurrentTask == null ? Visibility.Visible : Visibility.Collapsed;
                    buttonRun.Visibility = importSheduler.CurrentTask == null ? Visibility.Visible : Visibility.Collapsed;

                    // A task that has an import record is a past run and cannot be skipped; the
                    // running task's skip state depends on whether a progress source is attached;
                    // any other task shows Skip or Unskip according to whether its day is in
                    // days_exclude.
                    if (uit.import != null)
                    {
                        buttonSkip.Visibility = Visibility.Collapsed;
                        buttonUnSkip.Visibility = Visibility.Collapsed;
                    }
                    else if (uit == CurrentlyRunningTask)
                    {
                        updateProgressButtonSkipState();
                    }
                    else if (SelectedTaskIsSkipped())
                    {
                        buttonSkip.Visibility = Visibility.Collapsed;
                        buttonUnSkip.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        buttonSkip.Visibility = Visibility.Visible;
                        buttonUnSkip.Visibility = Visibility.Collapsed;
                    }
                    // Unschedule is offered only when the DAY_USER bit is set in the stored
                    // days_of_week.
                    buttonUnschedule.Visibility =
                        (CadOfSelectedTask.import_local.days_of_week & ImportLocalLocation.DAY_USER) == 0
                            ? Visibility.Collapsed
                            : Visibility.Visible;

                }
                UpdateControlsVisibilityByTaskStatus(uit);
            }

            // The schedule editor is hidden when no Cad could be opened; otherwise it is loaded
            // from the stored settings and its OK and Cancel buttons are hidden until an edit
            // differs.
            if (CadOfSelectedTask == null)
            {
                PageScheduler.Visibility = Visibility.Hidden;
                return;
            }
            PageScheduler.Visibility = Visibility.Visible;

            ImportLocalLocation night_params = CadOfSelectedTask.import_local;
            night_put(night_params);

            this.buttons_scheduler.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides every status panel and then shows the one for uit.status. The warning panel is
        /// collapsed rather than hidden, so it gives up its layout space when not shown.
        /// </summary>
        private void UpdateControlsVisibilityByTaskStatus(UITask uit)
        {
            this.status_Ended.Visibility = Visibility.Hidden;
            this.status_OfflineCanceled.Visibility = Visibility.Hidden;
            this.status_UserCanceled.Visibility = Visibility.Hidden;
            this.status_ErrorCanceled.Visibility = Visibility.Hidden;
            this.status_AccessDenied.Visibility = Visibility.Hidden;
            this.status_WrongVersion.Visibility = Visibility.Hidden;
            this.status_Progress.Visibility = Visibility.Hidden;
            this.status_Delayed.Visibility = Visibility.Hidden;
            this.status_Planned.Visibility = Visibility.Hidden;
            this.status_Exclude.Visibility = Visibility.Hidden;
            this.status_Warning.Visibility = Visibility.Collapsed;

            switch (uit.status)
            {
                // The finish time is the start date plus the four stored durations in ticks. For
                // example, a start at 02:00 with update 1, export 10, convert 5 and commit 2
                // minutes gives 18 minutes, a finish of 02:18 and the minutes-only text, since
                // Hours is 0. Relies on uit.import being set for ended tasks.
                case UITask.Status.Ended:
                    {
                        this.status_Ended.Visibility = Visibility.Visible;
                        this.status_started.Text = uit.ShortDateTimeString;
                        var spendTime = new TimeSpan(uit.import.update_time);
                        spendTime += new TimeSpan(uit.import.export_time);
                        spendTime += new TimeSpan(uit.import.convert_time);
                        spendTime += new TimeSpan(uit.import.commit_time);
                        this.status_finished.Text = (uit.date + spendTime).ToShortTimeStringEvvirel();
                        // With a total of zero, the elapsed-time text is left as it was.
                        if (spendTime.TotalMinutes > 0)
                        {
                            this.status_export_time.Text = spendTime.Hours > 0
                                ? string.Format(PellaTia.Resources.ElapsedTimeHoursMinutes, spendTime.Hours, spendTime.Minutes)
                                : string.Format(PellaTia.Resources.ElapsedTimeMinutesOnly, spendTime.Minutes);
                        }
                        break;
                    }
                case UITask.Status.UserCanceled:
                    {
                        this.status_UserCanceled.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.OfflineCanceled:
                    {
                        this.status_OfflineCanceled.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.ErrorCanceled:
                    {
                        this.status_ErrorCanceled.Visibility = Visibility.Visible;
                        this.status_ErrorCanceled_DefaultText.Visibility = Visibility.Visible;
                        this.status_ErrorCanceled_UserText.Visibility = Visibility.Hidden;
                        // If the stored info contains "user_info:", only the text after that
                        // marker is shown, trimmed; for example "code 5 user_info: Disk full"
                        // displays "Disk full". Otherwise the default error text stays visible.
                        if (!string.IsNullOrEmpty(uit.import?.user_info))
                        {
                            const string user_info_prefix = "user_info:";
                            int i = uit.import.user_info.IndexOf(user_info_prefix);
                            if (i >= 0)
                            {
                                string user_info = uit.import.user_info.Substring(i + user_info_prefix.Length).Trim();
                                this.status_ErrorCanceled_DefaultText.Visibility = Visibility.Hidden;
                                this.status_ErrorCanceled_UserText.Visibility = Visibility.Visible;
                                this.status_ErrorCanceled_UserText.Text = user_info;
                                status_ErrorCanceled_UserText.ToolTip = user_info;
                            }
                        }
                        break;
                    }
                case UITask.Status.ErrorAccessDenied:
                    {
                        this.status_AccessDenied.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.ErrorVersion:
                    {
                        this.status_WrongVersion.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.Progress:
                    {
                        this.status_Progress.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.ViewerWarning:
                    {
                        this.status_Warning.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.Delayed:
                    {
                        this.status_Delayed.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.Planned:
                    {
                        this.status_Planned.Visibility = Visibility.Visible;
                        break;
                    }
                case UITask.Status.Exclude:
                    {
                        this.status_Exclude.Visibility = Visibility.Visible;
                        break;
                    }
            }
        }

        /// <summary>
        /// Opens the project named by the task's bucket and folder and returns its CAD only when it
        /// exists, has import_local settings, and its source file path equals the task's path
        /// ignoring case (for example "C:\Models\A.rvt" matches "c:\models\a.rvt"). The returned
        /// Cad's project is left open and the caller must dispose it; on any null result the
        /// project is disposed here.
        /// </summary>
        private static Cad GetCadForTask(UITask task)
        {
            Cad selected_cad = null;

            var pr = new ProjectReference(task.bucketName, ProjectReference.MakeFilePath(task.folderName));

            string base_folder = pr.FilePath;
            // The project file path may end in ".vimproj"; stripping that suffix gives the folder
            // that must exist for the project to count as present.
            if (base_folder.EndsWith(".vimproj"))
            {
                base_folder = pr.FilePath.Substring(0, pr.FilePath.Length - ".vimproj".Length);
            }

            if (!Directory.Exists(base_folder))
            {
                Log.Write($"Project {pr.FilePath} was deleted");
                return null;
            }

            var project = Project.TryOpen(pr.FilePath);
            if (project != null && !project.IsCleared)
            {
                project.Prj4_selectViewerRevision();
                selected_cad = project.Prj4_GetCad(task.cad_uuid);
                if (selected_cad?.import_local != null)
                {
                    if (0 != string.Compare(selected_cad.import_local.cad_file_path, task.cad_file_path, StringComparison.OrdinalIgnoreCase))
                        selected_cad = null;
                }
                else
                    selected_cad = null;
            }
            if (selected_cad == null)
                project?.Dispose();
            return selected_cad;
        }

        /// <summary>
        /// Null selections, such as those fill_tasks causes when it clears SelectedItem, are
        /// ignored, so the detail pane is not reset during a rebuild.
        /// </summary>
        private void lstTasks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UITask v = lstTasks.SelectedItem as UITask;
            if (v != null)
                selectTask(v);
        }

        /// <summary>
        /// Resets the progress display for the scheduler's current task and rebuilds the list,
        /// which sets CurrentlyRunningTask; when asked, the selection then moves to and scrolls to
        /// that task.
        /// </summary>
        public void OnExportStarted(bool selectStarted)
        {
            var ct = App.ShareGUI.importSheduler.CurrentTask;
            if (ct != null)
            {
                this.onStartProgress(ct);
            }
            fill_tasks();
            if (selectStarted && SelectedTask != CurrentlyRunningTask && CurrentlyRunningTask != null)
            {
                lstTasks.SelectedItem = CurrentlyRunningTask;
                lstTasks.ScrollIntoView(CurrentlyRunningTask);
            }
        }

        public void OnExportEnded()
        {
            fill_tasks();
        }

        public void OnActivate()
        {
            fill_tasks();
        }

        /// <summary>
        /// Rebuilds ui_tasks and restores a sensible selection. It gathers history rows from the
        /// database and forecasts future runs per CAD, adds the running task if no forecast matched
        /// it, then reselects the equivalent of the previous selection or the task nearest in time.
        /// </summary>
        private void fill_tasks()
        {
            const int PeriodInDays = 7;

            // Captured before the fields are reset; true also when both are null.
            bool selected_is_running = CurrentlyRunningTask == SelectedTask;
            lstTasks.SelectedItem = null;
            CurrentlyRunningTask = null;
            // Disposes the project held for the old selection before the list is rebuilt.
            CadOfSelectedTask = null;

            ui_tasks.Clear();

            var st = new SchedulerStateController(null);
            // Waits synchronously for the controller to initialize before reading its state; in
            // the New state only the new-scheduler page is shown and no tasks are loaded.
            st.InitializeAsync().Wait();
            if (st.CurrentState == SchedulerState.New)
            {
                selectTask(null);
                PageNewSchedulerIsActive.Visibility = Visibility.Visible;
                PageTasks.Visibility = Visibility.Collapsed;
                PageTasksEmpty.Visibility = Visibility.Collapsed;
                return;
            }

            var import_sheduler = App.ShareGUI.importSheduler;

            using (WorkingFolderDB wf = new WorkingFolderDB())
            {
                // History covers the last seven days; for example, at Wednesday 10:00 it includes
                // "started" records from the previous Wednesday 10:00 onward.
                DateTime from_date = DateTime.Now - TimeSpan.FromDays(PeriodInDays);
                wf.try_transaction_rollback(db_conn =>
                {
                    SQLite.TableQuery<Import> j = db_conn.Table<Import>().Where(row => row.type == ImportRecordType.started);
                    if (j == null)
                        return ResultInfo.Ok;
                    foreach (Import i in j)
                    {
                        if (i.date >= from_date)
                            ui_tasks.Add(new UITask(i));
                    }
                    return ResultInfo.Ok;
                });
            }

            try
            {
                // Each folder under the cloud projects path is tried as a project; folders the
                // project type says to skip and projects that cannot load old tasks are ignored.
                DirectoryInfo dir_in = new DirectoryInfo(RevisionControl.cloudProjectsPath);
                if (Directory.Exists(RevisionControl.cloudProjectsPath))
                {
                    foreach (DirectoryInfo dir in dir_in.GetDirectories())
                    {
                        if (Project.SkipFolder(dir.Name))
                            continue;
                        // A failure in one project is logged and the scan moves on to the next
                        // folder.
                        try
                        {
                            using (var project = Project.TryOpen(dir.FullName.TrimEnd(Path.PathSeparator)))
                            {
                                if (project?.CanLoadOldTasks() != true)
                                    continue;
                                project.Prj4_selectViewerRevision();
                                foreach (Cad cad in project.Prj4_GetCads())
                                {
                                    if (cad.import_local == null)
                                        continue;
                                    // Forecast horizon is now plus seven days and at most seven
                                    // runs per CAD. For a daily 02:00 schedule at Monday 10:00
                                    // this yields Tuesday through the next Monday at 02:00, seven
                                    // runs.
                                    DateTime end = DateTime.Now + TimeSpan.FromDays(PeriodInDays);
                                    DateTime mark_date = import_sheduler.ImportMarkerDate();
                                    bool skip = import_sheduler.isSkipInPeriod(cad);
                                    DateTime end_marker = import_sheduler.ImportEnd();
                                    if (mark_date == DateTime.MinValue)
                                    {
                                        mark_date = DateTime.Now;
                                        skip = false;
                                    }

                                    // Each pass asks for the first run at or after mark_date;
                                    // advancing mark_date by one tick past the result makes the
                                    // next pass return a later run.
                                    for (int i = 0; i < PeriodInDays; ++i)
                                    {
                                        DateTime next = AppShareGUIMaster.ImportSheduler.NextImportDateTime(cad.import_local, mark_date, skip, end_marker, true, out bool excluded);
                                        if (next == DateTime.MinValue || next > end)
                                            break;

                                        UITask.Status status = UITask.Status.Planned;
                                        // The skip flag applies only to the first forecast run. If
                                        // that run has the same project folder, CAD uuid and date
                                        // as the scheduler's current task, it is shown as in
                                        // progress instead.
                                        if (skip)
                                        {
                                            skip = false;
                                            if (import_sheduler.CurrentTask != null)
                                            {
                                                if (string.Equals(import_sheduler.CurrentTask.TaskDefinition.folderName, project.GetProjectReference().FolderName, System.StringComparison.InvariantCultureIgnoreCase)
                                                    && string.Equals(import_sheduler.CurrentTask.TaskDefinition.cad_uuid, cad.external_uuid)
                                                    && next == import_sheduler.CurrentTask.TaskDefinition.date)
                                                {
                                                    status = UITask.Status.Progress;
                                                }
                                            }
                                        }
                                        mark_date = next + new TimeSpan(1);
                                        // Otherwise a run inside an excluded day is marked
                                        // Exclude, and one already in the past is marked Delayed.
                                        if (status == UITask.Status.Planned)
                                        {
                                            if (excluded)
                                                status = UITask.Status.Exclude;
                                            else if (next < DateTime.Now)
                                                status = UITask.Status.Delayed;
                                        }
                                        UITask task = new UITask(project, cad, next, status);
                                        ui_tasks.Add(task);
                                        if (task.status == UITask.Status.Progress)
                                            CurrentlyRunningTask = task;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write($"fill_tasks exception 0: {e}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write($"fill_tasks exception 1: {e}");
            }
            // If the scheduler is running a task that no forecast matched, an in-progress entry is
            // built directly from its definition.
            if (import_sheduler.CurrentTask != null && CurrentlyRunningTask == null)
            {
                try
                {
                    using (var project = Project.Open(ProjectReference.MakeFilePath(import_sheduler.CurrentTask.TaskDefinition.folderName)))
                    {
                        project.Prj4_selectViewerRevision();
                        Cad cad = project.Prj4_GetCad(import_sheduler.CurrentTask.TaskDefinition.cad_uuid);
                        UITask task = new UITask(project, cad, import_sheduler.CurrentTask.TaskDefinition.date, UITask.Status.Progress);
                        CurrentlyRunningTask = task;
                        ui_tasks.Add(task);
                    }
                }
                catch (Exception e)
                {
                    Log.Write($"fill_tasks exception 2: {e}");
                }
            }

            UITask toSelect = null;
            var sel = SelectedTask;
            if (SelectedTask != null)
            {
                // Clearing SelectedTask lets the lookup below work from the saved copy in sel.
                SelectedTask = null;        // For correct update selected tasks
                // A past run is matched by its import record id; a forecast run is matched by
                // folder (ignoring case), CAD uuid and day, first among forecasts and then among
                // history rows.
                if (sel.import != null)
                {
                    foreach (UITask t in ui_tasks)
                    {
                        if (t.import != null)
                        {
                            if (t.import.id == sel.import.id)
                            {
                                toSelect = t;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    foreach (UITask t in ui_tasks)
                    {
                        if (t.import == null && string.Equals(t.folderName, sel.folderName, System.StringComparison.InvariantCultureIgnoreCase)
                            && string.Equals(t.cad_uuid, sel.cad_uuid) && t.date_day == sel.date_day)
                        {
                            toSelect = t;
                            break;
                        }
                    }
                    if (toSelect == null)
                    {
                        foreach (UITask t in ui_tasks)
                        {
                            if (t.import != null)
                            {
                                if (string.Equals(t.folderName, sel.folderName, System.StringComparison.InvariantCultureIgnoreCase)
                                    && string.Equals(t.cad_uuid, sel.cad_uuid) && t.date_day == sel.date_day)
                                {
                                    toSelect = t;
                                    // When the previous selection was the running task, the loop
                                    // keeps going so the last matching history row in list order
                                    // wins; otherwise the first match is taken.
                                    if (!selected_is_running)
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // Fallback: the latest task dated at or before the reference time, which is the
            // previous selection's date or now, or failing that the earliest task after it.
            if (toSelect == null && ui_tasks.Count > 0)
            {
                DateTime n = DateTime.Now;
                if (sel != null)
                    n = sel.date;
                foreach (UITask t in ui_tasks)
                {
                    if (t.date <= n)
                    {
                        if (toSelect == null)
                        {
                            toSelect = t;
                        }
                        else if (toSelect.date < t.date)
                        {
                            toSelect = t;
                        }
                    }
                }
                if (toSelect == null)
                {
                    foreach (UITask t in ui_tasks)
                    {
                        if (t.date > n)
                        {
                            if (toSelect == null)
                            {
                                toSelect = t;
                            }
                            else if (toSelect.date > t.date)
                            {
                                toSelect = t;
                            }
                        }
                    }
                }
            }

            if (toSelect != null)
            {
                // After the clear above, this always changes SelectedItem, so SelectionChanged
                // runs selectTask for the new entry.
                lstTasks.SelectedItem = toSelect;
                lstTasks.ScrollIntoView(toSelect);
            }
            else
            {
                selectTask(null);
            }

            if (ui_tasks.Count > 0)
            {
                PageTasks.Visibility = Visibility.Visible;
                PageTasksEmpty.Visibility = Visibility.Collapsed;
            }
            else
            {
                PageTasks.Visibility = Visibility.Collapsed;
                PageTasksEmpty.Visibility = Visibility.Visible;
            }

            // Skip-all is offered only while at least one task is delayed.
            buttonSkipAll.Visibility = ui_tasks.Any(task => task.isDelayed) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Turns planned tasks whose time has passed into delayed ones and raises change
        /// notifications for status and every derived property bound in the list.
        /// </summary>
        private void update_tasks()
        {
            foreach (UITask task in ui_tasks)
            {
                if (task.status == UITask.Status.Planned && task.date < System.DateTime.Now)
                {
                    task.status = UITask.Status.Delayed;
                    task.NotifyPropertyChanged("status");
                    task.NotifyPropertyChanged("statusText");
                    task.NotifyPropertyChanged("isIconOk");
                    task.NotifyPropertyChanged("isIconCancel");
                    task.NotifyPropertyChanged("isIconError");
                    task.NotifyPropertyChanged("isDelayed");
                    task.NotifyPropertyChanged("isIconPlanned");
                    task.NotifyPropertyChanged("isIconProgress");
                }
            }
            buttonSkipAll.Visibility = ui_tasks.Any(task => task.isDelayed) ? Visibility.Visible : Visibility.Collapsed;
            // Re-queues itself with a delay of 60.0 through MainThreadActions; once OnClosed
            // clears App.THIS.nightWindow, the chain stops.
            MainThreadActions.Add(60.0, () =>
            {
                if (App.THIS.nightWindow != null)
                    update_tasks();
            });
        }

        /// <summary>
        /// Launches the CAD application for a Cad's source file and, once that file is the
        /// application's active document, sends it the "rpcActionNightOptions" action with the
        /// project's bucket name and file path.
        /// </summary>
        private class OptionsTask
        {
            readonly Cad cad;
            AppCadMirrorClient appCad;
            /// <summary>
            /// Polls by re-queuing itself with a delay of 1 until the active document matches; it
            /// gives up with a log entry after 60 minutes from startLoading or when the application
            /// disconnects.
            /// </summary>
            private void tryLoadingCad(DateTime startLoading)
            {
                if (cad.import_local.CompareDocumentActiveWithFilePath(appCad.documentActive, Converters.HostAppId(appCad.config.type)))
                {
                    ProjectReference pr = cad.project.GetProjectReference();
                    // A null bucket name is sent as an empty string so the list always has two
                    // entries.
                    MsgArg msgArgs = new MsgArg { asStrings = new MsgStrings { list = new List<string> { pr.BucketName ?? "", pr.FilePath } } };
                    appCad.rpc.action("rpcActionNightOptions", MsgArg.SerializeToBytes(msgArgs), appCad);
                }
                else if (DateTime.Now - startLoading > TimeSpan.FromMinutes(60))
                {
                    Log.Write("OptionsTask: Timeout Cad loading scene");
                }
                else if (!appCad.IsConnected)
                {
                    Log.Write("OptionsTask: Cad ended on open scene");
                }
                else
                {
                    MainThreadActions.Add(1, () =>
                    {
                        tryLoadingCad(startLoading);
                    });
                }
            }
            /// <summary>
            /// Looks up the install location for the Cad's cad_id, sends a launch request over the
            /// shared RPC channel, and handles the reply on the main thread.
            /// </summary>
            public async Task Run()
            {
                Log.Write($"OptionsTask: LaunchCad: {DateTime.Now}");

                string cadPath = RegGetCadLocation(cad.import_local.cad_id);
                if (string.IsNullOrEmpty(cadPath))
                {
                    Log.Write("OptionsTask: LaunchCad: Location for cad_id='{0}' not found", cad.import_local.cad_id);
                    return;
                }

                var launchArgs = CreateLaunchArgs(cad, cadPath);

                var tmp = await App.ShareGUI.rpc.requestAsync(App.ShareGUI.appShare, "rpcRequestLaunchCadNew", LaunchArgs.SerializeToBytes(launchArgs));
                var response = tmp;
                MainThreadActions.Add(() =>
                {
                    if (response.status != RPC.Result.Ok)
                    {
                        Log.Write("OptionsTask: Error launch {0}: {1} {2}", cad.import_local.cad_id, cadPath, cad.import_local.cad_file_path);
                    }
                    else
                    {
                        // The reply carries an integer: a negative value is logged as a failed
                        // launch, and any other value is passed to ServiceClient.Singleton.GetApp
                        // to find the launched application before polling starts.
                        int exit_code = MsgArgInt.Deserialize(response.data).val;
                        if (exit_code < 0)
                        {
                            Log.Write("OptionsTask: Error launch {0}: {1} {2}", cad.import_local.cad_id, cadPath, cad.import_local.cad_file_path);
                        }
                        else
                        {
                            appCad = ServiceClient.Singleton.GetApp(exit_code) as AppCadMirrorClient;
                            Log.Write($"OptionsTask: LoadingCad: {DateTime.Now}");
                            tryLoadingCad(DateTime.Now);
                        }
                    }
                });
            }

            public OptionsTask(Cad cad)
            {
                this.cad = cad;
            }

            /// <summary>
            /// True only for strings that parse as an absolute URI with the file scheme, such as
            /// "C:\a.rvt" or a UNC share path; relative or unparseable strings throw and return
            /// false.
            /// </summary>
            private static bool IsLocal(string path)
            {
                try
                {
                    Uri uri = new Uri(path);
                    return uri.Scheme == Uri.UriSchemeFile;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Builds the command line per host application. Revit with a non-local file gets no
            /// file argument but a serialized settings-only environment variable; local Revit and
            /// the default case get the file path; AutoCAD gets the path plus ACAD_TYPE split on
            /// spaces (for example "a b" adds two arguments); Plant3d gets a projectpath= argument
            /// plus the same ACAD_TYPE tokens.
            /// </summary>
            private LaunchArgs CreateLaunchArgs(Cad cad, string cadPath)
            {
                var launchArgs = new LaunchArgs { FullName = cadPath, UseConsole = false };
                switch (cad.import_local.cad_host_app_id)
                {
                    case (int)HostApp.Id.REVIT:
                        if (!IsLocal(cad.import_local.cad_file_path))
                        {
                            var env = cad.import_local.export_params.GetEnvForRevit(cad.import_local.cad_file_path);
                            env.OnlyForSettings = true;
                            var env_str = ExportNightEnvVariable.Serialize(env);
                            launchArgs.EnvVariables = new List<EnvVariablePair> { new EnvVariablePair { Key = "BELDELIN_EXPORT_FILE", Value = env_str } };
                        }
                        else
                        {
                            launchArgs.Args = new List<string> { cad.import_local.cad_file_path };
                        }
                        break;
                    case (int)HostApp.Id.Autocad:
                        launchArgs.Args = new List<string> { cad.import_local.cad_file_path };
                        var acad_type = cad.import_local.export_params.file_descrip?.GetDesc("ACAD_TYPE");
                        if (acad_type != null)
                            launchArgs.Args.AddRange(acad_type.Split(' '));
                        break;
                    case (int)HostApp.Id.Plant3d:
                        // A missing PLAN3D_PROJECT_PATH concatenates as empty, leaving just
                        // "projectpath=".
                        string arg0 = "projectpath=" + cad.import_local.export_params.file_descrip?.GetDesc("PLAN3D_PROJECT_PATH");
                        Log.Write("OptionsTask: change export settins for Plant3D project " + arg0);
                        launchArgs.Args = new List<string>(new[] { arg0 });
                        var plant3d_type = cad.import_local.export_params.file_descrip?.GetDesc("ACAD_TYPE");
                        if (plant3d_type != null)
                            launchArgs.Args.AddRange(plant3d_type.Split(' '));
                        break;
                    default:
                        launchArgs.Args = new List<string> { cad.import_local.cad_file_path };
                        break;
                }

                return launchArgs;
            }
        }

        /// <summary>
        /// Re-runs selectTask so the Cad is reopened fresh, checks it again, then starts
        /// OptionsTask on the thread pool without awaiting it.
        /// </summary>
        private void buttonOptions_Click(object sender, RoutedEventArgs e)
        {
            selectTask(SelectedTask);
            if (CadOfSelectedTask == null)
                return;
            if (!check_cur_cad())
                return;
            OptionsTask task = new OptionsTask(CadOfSelectedTask);
            var r = System.Threading.Tasks.Task.Run(() => task.Run());
        }

        /// <summary>
        /// Starts an immediate import only when no scheduler task is running and the selected CAD
        /// is still valid.
        /// </summary>
        private void buttonRun_Click(object sender, RoutedEventArgs e)
        {
            if (CadOfSelectedTask == null || App.ShareGUI.importSheduler.CurrentTask != null)
                return;
            if (check_cur_cad())
            {
                var task = new ImportTaskDefine(DateTime.Now, CadOfSelectedTask);
                App.ShareGUI.importSheduler.Run(task);
            }
        }

        /// <summary>
        /// For the running task, Skip cancels its progress instead of excluding a day. Otherwise it
        /// toggles the day's exclusion, saves it, reactivates the scheduler and rebuilds the list.
        /// </summary>
        private void buttonSkip_Click(object sender, RoutedEventArgs e)
        {
            if (CadOfSelectedTask == null)
                return;
            if (SelectedTask == CurrentlyRunningTask)
            {
                this.skip_progress_Click();
                updateProgressButtonSkipState();
                return;
            }
            if (!check_cur_cad())
                return;
            SkipTask(SelectedTask, CadOfSelectedTask);
            App.ShareGUI.importSheduler.Activate();
            fill_tasks();
        }

        /// <summary>
        /// Toggles the task's day in days_exclude: removes the first matching entry if present,
        /// setting the list to null once it is empty, or adds the day's ticks, creating the list if
        /// needed. The result is then persisted through ImportLocalUpdate.
        /// </summary>
        private void SkipTask(UITask task, Cad cadOfTask)
        {
            DateTime date = task.date_day;
            if (cadOfTask.import_local.days_exclude?.Contains(date.Ticks) == true)
            {
                for (int n = cadOfTask.import_local.days_exclude.Count, i = 0; i < n; ++i)
                {
                    if (new DateTime(cadOfTask.import_local.days_exclude[i]) == date)
                    {
                        cadOfTask.import_local.days_exclude.RemoveAt(i);
                        break;
                    }
                }
                if (cadOfTask.import_local.days_exclude.Count == 0)
                    cadOfTask.import_local.days_exclude = null;
            }
            else
            {
                cadOfTask.import_local.days_exclude ??= new List<long>();
                cadOfTask.import_local.days_exclude.Add(date.Ticks);
            }
            cadOfTask.ImportLocalUpdate(cadOfTask.import_local, true);
        }

        /// <summary>
        /// Clears the schedule, saves it, reloads the editor from the saved values, and then
        /// reactivates the scheduler and rebuilds the list.
        /// </summary>
        private void buttonUnschedule_Click(object sender, RoutedEventArgs e)
        {
            if (CadOfSelectedTask == null)
                return;
            if (!check_cur_cad())
                return;
            CadOfSelectedTask.import_local.Unschedule();
            CadOfSelectedTask.ImportLocalUpdate(CadOfSelectedTask.import_local, true);
            schedule_cancel_Click(null, null);
            App.ShareGUI.importSheduler.Activate();
            fill_tasks();
        }

        /// <summary>
        /// Opens Explorer on a temporary copy of the session logs around the selected task's date
        /// and import date, or on the .logs folder under the working folder when no copy path comes
        /// back. The path is quoted so spaces survive.
        /// </summary>
        private void log_Click(object sender, RoutedEventArgs e)
        {
            string path = null;
            if (SelectedTask != null)
            {
                path = AppShareGUIMaster.copySessionLogFilesToTmp(SelectedTask.date, SelectedTask.import.date);
            }
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(GlobalConfig.WorkingFolder, ".logs");
            }
            Process.Start("explorer.exe", "\"" + path + "\"");
        }

        #region progress

        /// <summary>
        /// Start of the current export, used for the elapsed-time text.
        /// </summary>
        DateTime time_start;
        /// <summary>
        /// Progress source currently subscribed; null when nothing is attached or after a skip.
        /// </summary>
        ProgressAsyncBase progressa;
        /// <summary>
        /// progress_offset and progress_scale map the source's 0–1 value into the overall bar; both
        /// stay 0 until set_progress is called, so the bar stays at 0.
        /// </summary>
        float progress_offset;
        float progress_scale;
        /// <summary>
        /// Last whole percent written to the log, so the log gets one line per percent change
        /// rather than per update.
        /// </summary>
        int curr_ival;

        /// <summary>
        /// Resets the label, elapsed time, bar and percent text for a new export.
        /// </summary>
        public void onStartProgress(AppShareGUIMaster.ImportTask task)
        {
            time_start = DateTime.Now;
            this.export_label.Text = "";
            this.export_time.Text = "";
            this.progress_progress.Value = 0;
            this.progress_percent.Text = string.Format(PellaTia.Resources.Export_Progress, 0);
        }

        /// <summary>
        /// Checks progressa both before dispatching and inside the dispatched action, since it can
        /// be detached in between. The raw value is clamped to 0–1 and mapped; for example offset
        /// 0.5, scale 0.5 and raw 0.4 give 0.7, shown as 70.
        /// </summary>
        void onUpdateProgress(ProgressAsyncInterface _progressa)
        {
            if (this.progressa == null)
                return;
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (this.progressa == null)
                    return;
                var progress = progressa.Get(out string m);
                if (progress < 0)
                    progress = 0;
                if (progress > 1)
                    progress = 1;
                progress = progress_offset + progress * progress_scale;
                this.progress_progress.Value = progress;
                this.export_label.Text = m;
                int ival = (int)(progress * 100);
                if (curr_ival != ival)
                {
                    curr_ival = ival;
                    Log.Write($"progress: {ival} ({m})");
                }
                this.progress_percent.Text = string.Format(PellaTia.Resources.Export_Progress, ival);
                TimeSpan sp = DateTime.Now - time_start;
                // TotalMinutes is positive as soon as any time has passed, so during the first
                // minute the minutes-only text shows 0.
                if (sp.TotalMinutes > 0)
                {
                    if (sp.Hours > 0)
                    {
                        this.export_time.Text = string.Format(PellaTia.Resources.ElapsedTimeHoursMinutes, sp.Hours, sp.Minutes);
                    }
                    else
                    {
                        this.export_time.Text = string.Format(PellaTia.Resources.ElapsedTimeMinutesOnly, sp.Minutes);
                    }
                }
            }));
        }

        /// <summary>
        /// Replaces the subscribed progress source; passing null only detaches the old one. The
        /// Skip buttons are then refreshed, since they depend on a source being attached.
        /// </summary>
        public void show_progress(ProgressAsyncBase progressa)
        {
            if (this.progressa != null)
            {
                this.progressa.update -= onUpdateProgress;
                this.progressa = null;
            }
            if (progressa != null)
            {
                this.progressa = progressa;
                progressa.update += onUpdateProgress;
            }
            updateProgressButtonSkipState();
        }

        public void set_progress(float offset, float scale)
        {
            progress_offset = offset;
            progress_scale = scale;
        }

        /// <summary>
        /// Requests cancellation and detaches, so no further updates reach the window for that
        /// source.
        /// </summary>
        private void skip_progress_Click()
        {
            if (this.progressa != null)
            {
                this.progressa.CancelRequest();
                this.progressa.update -= onUpdateProgress;
                this.progressa = null;
            }
        }

        /// <summary>
        /// Skip is shown only when the selected task is the running one and a progress source is
        /// attached; Unskip never applies to the running task.
        /// </summary>
        private void updateProgressButtonSkipState()
        {
            if (SelectedTask == CurrentlyRunningTask)
            {
                if (this.progressa != null)
                {
                    buttonSkip.Visibility = Visibility.Visible;
                    buttonUnSkip.Visibility = Visibility.Collapsed;
                }
                else
                {
                    buttonSkip.Visibility = Visibility.Collapsed;
                    buttonUnSkip.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                buttonSkip.Visibility = Visibility.Collapsed;
                buttonUnSkip.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region editor

        /// <summary>
        /// Set while night_put fills the editor, so the check and text handlers skip the changes it
        /// makes.
        /// </summary>
        bool night_ignore_event = false;

        private void night_day_Checked(object sender, RoutedEventArgs e)
        {
            if (this.night_ignore_event)
                return;
            schedule_check();
        }

        private void night_day_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.night_ignore_event)
                return;
            schedule_check();
        }

        /// <summary>
        /// Accepts hours 1–12; an invalid edit has its inserted characters removed. For example
        /// typing "1" then "5" gives "15", which is out of range, so the "5" is removed and "1"
        /// remains. Empty text is let through, and LostFocus replaces it.
        /// </summary>
        private void night_h_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.night_ignore_event)
                return;
            if (string.IsNullOrWhiteSpace((sender as TextBox)?.Text))
                return;
            bool p = int.TryParse((sender as TextBox).Text, out int val);
            if (p && (val < 1 || val > 12))
                p = false;
            if (!p)
            {
                var t = e.Changes.ElementAt(0);
                int InsLength = t.AddedLength;
                int InsStart = t.Offset;
                (sender as TextBox).Text = (sender as TextBox).Text.Remove(InsStart, InsLength);
            }
            schedule_check();
        }

        /// <summary>
        /// On leaving the field, anything that is not an hour from 1 to 12 becomes 12.
        /// </summary>
        private void night_h_LostFocus(object sender, RoutedEventArgs e)
        {
            bool p = int.TryParse(this.night_h.Text, out int val);
            if (p)
            {
                if (val < 1 || val > 12)
                    p = false;
            }
            if (!p)
                this.night_h.Text = "12";
            schedule_check();
        }

        /// <summary>
        /// Same inserted-text rollback as the hour field with a 0–59 range; for example "6" then
        /// "7" gives "67", which is rolled back to "6".
        /// </summary>
        private void night_m_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.night_ignore_event)
                return;
            if (string.IsNullOrWhiteSpace((sender as TextBox)?.Text))
                return;
            bool p = int.TryParse((sender as TextBox).Text, out int val);
            if (p)
            {
                if (val < 0 || val > 59)
                    p = false;
            }
            if (!p)
            {
                var t = e.Changes.ElementAt(0);
                int InsLength = t.AddedLength;
                int InsStart = t.Offset;
                (sender as TextBox).Text = (sender as TextBox).Text.Remove(InsStart, InsLength);
            }
            schedule_check();
        }

        /// <summary>
        /// On leaving the field, anything that is not a minute from 0 to 59 becomes 0.
        /// </summary>
        private void night_m_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = -1;
            bool p = int.TryParse(this.night_m.Text, out val);
            if (p)
            {
                if (val < 0 || val > 59)
                    p = false;
            }
            if (!p)
                this.night_m.Text = "0";
            schedule_check();
        }

        /// <summary>
        /// Clicking the shown AM label swaps it for PM, and the PM handler swaps back; which label
        /// is visible is what night_get reads.
        /// </summary>
        private void night_am_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.night_am.Visibility = Visibility.Hidden;
            this.night_pm.Visibility = Visibility.Visible;
            schedule_check();
        }

        private void night_pm_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.night_am.Visibility = Visibility.Visible;
            this.night_pm.Visibility = Visibility.Hidden;
            schedule_check();
        }

        /// <summary>
        /// Builds a fresh settings object from the editor. The weekday checkboxes set or clear
        /// their bits, the DAY_USER bit is always set, and only days_of_week and time_of_day are
        /// filled.
        /// </summary>
        private ImportLocalLocation night_get()
        {
            ImportLocalLocation night_params = new ImportLocalLocation();
            night_params.days_of_week |= ImportLocalLocation.DAY_USER; // always!
            if (this.night_mon.IsChecked.GetValueOrDefault())
                night_params.days_of_week |= ImportLocalLocation.DAY_MON;
            else
                night_params.days_of_week &= ~ImportLocalLocation.DAY_MON;
            if (this.night_tue.IsChecked.GetValueOrDefault())
                night_params.days_of_week |= ImportLocalLocation.DAY_TUE;
            else
                night_params.days_of_week &= ~ImportLocalLocation.DAY_TUE;
            if (this.night_wed.IsChecked.GetValueOrDefault())
                night_params.days_of_week |= ImportLocalLocation.DAY_WED;
            else
                night_params.days_of_week &= ~ImportLocalLocation.DAY_WED;
            if (this.night_thu.IsChecked.GetValueOrDefault())
                night_params.days_of_week |= ImportLocalLocation.DAY_THU;
            else
                night_params.days_of_week &= ~ImportLocalLocation.DAY_THU;
            if (this.night_fri.IsChecked.GetValueOrDefault())
                night_params.days_of_week |= ImportLocalLocation.DAY_FRI;
            else
                night_params.days_of_week &= ~ImportLocalLocation.DAY_FRI;
            if (this.night_sat.IsChecked.GetValueOrDefault())
                night_params.days_of_week |= ImportLocalLocation.DAY_SAT;
            else
                night_params.days_of_week &= ~ImportLocalLocation.DAY_SAT;
            if (this.night_sun.IsChecked.GetValueOrDefault())
                night_params.days_of_week |= ImportLocalLocation.DAY_SUN;
            else
                night_params.days_of_week &= ~ImportLocalLocation.DAY_SUN;

            // time_of_day
            int h;
            // Converts the 12-hour entry to 24 hours after clamping: 12 AM becomes 0, 12 PM stays
            // 12, 3 PM becomes 15. Unparseable text leaves 0, which is clamped to 1.
            int.TryParse(this.night_h.Text, out h);
            if (h < 1)
                h = 1;
            if (h > 12)
                h = 12;
            if (h == 12)
                h = 0;
            if (this.night_pm.Visibility == Visibility.Visible)
                h += 12;
            int m;
            int.TryParse(this.night_m.Text, out m);
            if (m < 0)
                m = 0;
            if (m > 59)
                m = 59;
            TimeSpan time_of_day = new TimeSpan(h, m, 0);
            night_params.time_of_day = time_of_day.Ticks;

            return night_params;
        }

        /// <summary>
        /// Loads weekdays and time into the editor with handlers suppressed. If DAY_USER is not
        /// set, days_of_week on the passed object itself is replaced with DAY_NONE; here that
        /// object is the selected Cad's import_local.
        /// </summary>
        private void night_put(ImportLocalLocation night_params)
        {
            this.night_ignore_event = true;
            if ((night_params.days_of_week & ImportLocalLocation.DAY_USER) == 0)
                night_params.days_of_week = ImportLocalLocation.DAY_NONE;
            this.night_mon.IsChecked = (night_params.days_of_week & ImportLocalLocation.DAY_MON) != 0;
            this.night_tue.IsChecked = (night_params.days_of_week & ImportLocalLocation.DAY_TUE) != 0;
            this.night_wed.IsChecked = (night_params.days_of_week & ImportLocalLocation.DAY_WED) != 0;
            this.night_thu.IsChecked = (night_params.days_of_week & ImportLocalLocation.DAY_THU) != 0;
            this.night_fri.IsChecked = (night_params.days_of_week & ImportLocalLocation.DAY_FRI) != 0;
            this.night_sat.IsChecked = (night_params.days_of_week & ImportLocalLocation.DAY_SAT) != 0;
            this.night_sun.IsChecked = (night_params.days_of_week & ImportLocalLocation.DAY_SUN) != 0;

            TimeSpan time_of_day = new TimeSpan(night_params.time_of_day);
            this.night_m.Text = time_of_day.Minutes.ToString();
            // Converts 24-hour back to 12-hour: 0 shows 12 AM, 12 shows 12 PM, 13 shows 1 PM.
            int h = time_of_day.Hours;
            if (h < 12)
            {
                this.night_am.Visibility = Visibility.Visible;
                this.night_pm.Visibility = Visibility.Hidden;
            }
            else
            {
                this.night_am.Visibility = Visibility.Hidden;
                this.night_pm.Visibility = Visibility.Visible;
                h -= 12;
            }
            if (h == 0)
                h = 12;
            this.night_h.Text = h.ToString();
            this.buttons_scheduler.Visibility = Visibility.Collapsed;

            this.night_ignore_event = false;
        }

        /// <summary>
        /// Deferred through MainThreadActions; shows OK and Cancel only when the edited weekdays or
        /// time differ from the stored settings of a still-valid CAD.
        /// </summary>
        private void schedule_check()
        {
            MainThreadActions.Add(() =>
            {
                if (CadOfSelectedTask == null)
                {
                    this.buttons_scheduler.Visibility = Visibility.Collapsed;
                    return;
                }
                if (check_cur_cad())
                {
                    ImportLocalLocation night = night_get();
                    if (night.days_of_week != CadOfSelectedTask.import_local.days_of_week
                        || night.time_of_day != CadOfSelectedTask.import_local.time_of_day)
                        this.buttons_scheduler.Visibility = Visibility.Visible;
                    else
                        this.buttons_scheduler.Visibility = Visibility.Collapsed;
                }
                else
                    this.buttons_scheduler.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Copies only the time and weekdays into the stored settings, saves them, hides the
        /// buttons, reactivates the scheduler and rebuilds the list.
        /// </summary>
        private void schedule_ok_Click(object sender, RoutedEventArgs e)
        {
            if (CadOfSelectedTask == null)
                return;
            if (check_cur_cad())
            {
                ImportLocalLocation night = night_get();
                CadOfSelectedTask.import_local.time_of_day = night.time_of_day;
                CadOfSelectedTask.import_local.days_of_week = night.days_of_week;
                CadOfSelectedTask.ImportLocalUpdate(CadOfSelectedTask.import_local, true);
                this.buttons_scheduler.Visibility = Visibility.Collapsed;
                App.ShareGUI.importSheduler.Activate();
                fill_tasks();
            }
        }

        /// <summary>
        /// Discards edits by reloading the editor from the stored settings.
        /// </summary>
        private void schedule_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (CadOfSelectedTask == null)
                return;
            if (check_cur_cad())
                night_put(CadOfSelectedTask.import_local);
        }

        #endregion

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            Topmost = false;
        }

        /// <summary>
        /// Excludes the day of every delayed task, opening each task's CAD separately and disposing
        /// its project afterwards. Delayed tasks come only from planned ones, which fill_tasks
        /// never marks as excluded, so SkipTask adds rather than removes the day here.
        /// </summary>
        private void buttonSkipAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (UITask task in ui_tasks)
            {
                if (!task.isDelayed)
                    continue;

                Cad cad = GetCadForTask(task);
                if (cad != null)
                {
                    SkipTask(task, cad);
                    cad.project.Dispose();
                }
            }
            App.ShareGUI.importSheduler.Activate();
            fill_tasks();
        }

        #region User options

        /// <summary>
        /// Moves the running task from Progress to ViewerWarning and shows the message; the status
        /// panel is refreshed only when that task is the selected one.
        /// </summary>
        public void show_warning(string message)
        {
            if (CurrentlyRunningTask == null)
                return;
            if (CurrentlyRunningTask.status == UITask.Status.Progress)
            {
                CurrentlyRunningTask.status = UITask.Status.ViewerWarning;
                WarningLabel.Text = message;

                if (CurrentlyRunningTask == SelectedTask)
                    UpdateControlsVisibilityByTaskStatus(CurrentlyRunningTask);
            }
        }

        /// <summary>
        /// Returns the running task from ViewerWarning to Progress, refreshing the status panel
        /// when it is selected.
        /// </summary>
        public void continue_progress()
        {
            if (CurrentlyRunningTask == null)
                return;

            if (CurrentlyRunningTask.status == UITask.Status.ViewerWarning)
            {
                CurrentlyRunningTask.status = UITask.Status.Progress;
                if (CurrentlyRunningTask == SelectedTask)
                    UpdateControlsVisibilityByTaskStatus(CurrentlyRunningTask);
            }
        }

        #endregion
    }
}
