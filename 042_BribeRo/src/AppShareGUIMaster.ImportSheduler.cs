/*
 * Runs unattended scheduled imports as a small state machine. Begin waits for the online check and
 * login, then Exec acts on CurrentState. doStart scans every project CAD for its next run time.
 * doBeginTask starts an ImportTask whose completion callback re-enters Exec and so reaches
 * doEndTask, which either picks the next due task or returns to doStart. A single marker row in
 * the working-folder database is the lower bound of the search, _importEnd is the upper bound of
 * the current window, and startedTaskSet stops a CAD from running twice in one window. doEnd
 * releases the database and hands an optional serialized wakeup time to the constructor's
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;
using DorviLin;
using BribeRo.Helpers;
using SharedGui.CustomControls;
using ralveto;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using db = ralveto.db;
using File = System.IO.File;
using ImportRecordType = ralveto.db.ImportRecordType;
using Task = System.Threading.Tasks.Task;

namespace BribeRo;

public partial class AppShareGUIMaster
{
    /// <summary>
    /// Begin, Activate, Run and the ImportTask callback all funnel into Exec, which moves the state
    /// forward.
    /// </summary>
    public class ImportSheduler
    {
        /// <summary>
        /// Timeout is used when the next task is under 15 minutes away. Sleep is used for longer
        /// waits or when only the GUI keeps the scheduler alive. Ended is set by doEnd.
        /// </summary>
        public enum State
        {
            Start,
            Task,
            Timeout,
            Sleep,
            Ended
        }

        private readonly AppShareGUIMaster THIS;
        /// <summary>
        /// Starting as Ended does not make a new scheduler ended, because IsEnded tests _onEnd
        /// instead. Begin sets Start.
        /// </summary>
        private State CurrentState = State.Ended;
        /// <summary>
        /// Keys are the project folder name joined to the CAD UUID. A CAD in this set only counts
        /// as due when its time is after _importEnd, so a finished task does not rerun in the same
        /// window.
        /// </summary>
        private readonly HashSet<string> startedTaskSet = new();

        public ImportSheduler(AppShareGUIMaster _THIS, Action<byte[]> onEnd)
        {
            THIS = _THIS;
            _onEnd = onEnd;
        }

        /// <summary>
        /// Null unless a task is running, even though importTask still holds the last task object
        /// after it finishes.
        /// </summary>
        public ImportTask CurrentTask => CurrentState != State.Task ? null : importTask;

        /// <summary>
        /// Returns the login flag. When logged out and a marker row exists, it also writes an ended
        /// row with NotLogin; with no marker the transaction returns Fail and nothing is written.
        /// </summary>
        private bool checkLogin()
        {
            bool logIn = UserInfo.IsLogin;
            if (!logIn)
            {
                wfDB.try_transaction_commit_retry(
                    dbc =>
                    {
                        var r = dbc.Table<db.Import>().FirstOrDefault(row => row.type == ImportRecordType.marker);
                        if (r == null)
                            return new ResultInfo(Result.Fail);
                        var resInfo = new db.Import { type = ImportRecordType.ended, date = DateTime.Now, result = (int)amazon.lib.Result.NotLogin, result_info = ("Not login") };
                        dbc.Insert(resInfo);
                            
                        return ResultInfo.Ok;
                    }
                    , 3
                );
            }
                
            return logIn;
        }

        /// <summary>
        /// Created in Begin and disposed in doEnd. Every database helper here uses it without a
        /// null check, so they can only run between those two calls.
        /// </summary>
        private WorkingFolderDB wfDB;
            
        /// <summary>
        /// The end callback. Being null is what IsEnded tests, so it also serves as the alive flag.
        /// </summary>
        private Action<byte[]> _onEnd;

        /// <summary>
        /// In-memory copy of the marker row; its date is where the next run-time search starts.
        /// </summary>
        private db.Import importMarker;
        /// <summary>
        /// Set by loadMarker to whether the marker was read from the database rather than newly
        /// created.
        /// </summary>
        private bool isExistDBMarker;
        /// <summary>
        /// Set only in Begin and cleared by the first loadMarker that finds a stored marker, so the
        /// long-offline check runs at most once per Begin.
        /// </summary>
        private bool checkLongMarker;
        /// <summary>
        /// Upper bound of the current window. Only doStart sets it to DateTime.Now, so doEndTask
        /// still compares against the time of the last doStart.
        /// </summary>
        private DateTime _importEnd;
        private ImportTask importTask;

        /// <summary>
        /// Reads the marker inside a rollback transaction, so the read writes nothing. With no
        /// stored marker, a new one dated _importEnd is kept only in memory, so nothing earlier
        /// than now counts as due.
        /// </summary>
        private void loadMarker()
        {
            wfDB.try_transaction_rollback(dbc =>
            {
                importMarker = dbc.Table<db.Import>().FirstOrDefault(i => i.type == ImportRecordType.marker);
                return ResultInfo.Ok;
            });
            isExistDBMarker = importMarker != null;
            if (importMarker == null)
            {
                importMarker = new db.Import { type = ImportRecordType.marker, date = _importEnd };
            }
            else
            {
                if (checkLongMarker)
                {
                    checkLongMarker = false;
                    // Example: _importEnd 08:00 and a marker at 01:00 give a limit of 07:30. Since
                    // 01:00 is earlier, an EOfflineCancel ended row is written and the marker
                    // moves to 07:30, so only runs from 07:30 on are considered.
                    var limitOffline = _importEnd - TimeSpan.FromMinutes(30);
                    if (importMarker.date < limitOffline)
                    {
                        Log.Write($"ImportSheduler: skip long offline period {importMarker.date} -> {limitOffline}");
                        var resInfo = new db.Import { type = ImportRecordType.ended, date = _importEnd, result = (int)amazon.lib.Result.EOfflineCancel, result_info = ($"Skip long offline to {limitOffline}") };
                        wfDB.try_transaction_commit_retry(
                            dbc =>
                            {
                                dbc.Insert(resInfo);
                                return ResultInfo.Ok;
                            }
                            , 3
                        );
                        _saveMarker(limitOffline);
                    }
                }
            }
        }

        private void saveMarker()
        {
            _saveMarker(_importEnd);
        }
            
        /// <summary>
        /// Sets the in-memory date, then in one transaction deletes the first stored marker row and
        /// inserts the in-memory one, which keeps a single marker row.
        /// </summary>
        private void _saveMarker(DateTime date)
        {
            importMarker.date = date;
            Log.Write($"ImportSheduler.saveMarker: {importMarker.date}");
            wfDB.try_transaction_commit_retry(
                dbc =>
                {
                    var r = dbc.Table<db.Import>().FirstOrDefault(row => row.type == ImportRecordType.marker);
                    if ( r != null)
                        dbc.Delete(r.id);
                    dbc.Insert(importMarker);
                    return ResultInfo.Ok;
                }
                , 3
            );
        }

        /// <summary>
        /// Returns the first run time at or after importMarkerDate that falls on an included
        /// weekday, or DateTime.MinValue if there is none. It checks eight daily candidates at
        /// time_of_day, starting on the marker's date. With skipInPeriod, a candidate must also be
        /// later than importEnd. Excluded dates are passed over unless showExcludedTasks is set; in
        /// that case the date is returned with exclude true.
        /// </summary>
        public static DateTime NextImportDateTime(ImportLocalLocation import_local, DateTime importMarkerDate, bool skipInPeriod, DateTime importEnd, bool showExcludedTasks, out bool exclude)
        {
            exclude = false;
            if ( import_local == null || import_local.IsNotScheduled() )
                return DateTime.MinValue;

            DateTime t0= importMarkerDate;
            // time_of_day is stored as ticks. Example: a marker at Monday 10:00 and time_of_day
            // 02:00 give Monday 02:00, which fails t0 <= t, so Tuesday 02:00 is the first
            // candidate if Tuesday is included.
            var time_of_day = new TimeSpan(import_local.time_of_day);
            var importDate = t0.Date + time_of_day;
            var importDateBoundary = importDate + TimeSpan.FromDays(7);
            // The inclusive bound gives eight candidates. A schedule whose only day is the
            // marker's weekday, with that day's time already passed, still finds next week's run.
            for (DateTime t = importDate; t <= importDateBoundary; t += TimeSpan.FromHours(24))
            {
                if ( import_local.IsDayIncluded(t.DayOfWeek) == true && t0 <= t && ( !skipInPeriod || importEnd < t ) )
                {
                    if ( import_local.days_exclude == null || !import_local.days_exclude.Any() )
                        return t;
                    if ( import_local.days_exclude.Select(ex => new DateTime(ex)).Any(excludedDate => t.Date == excludedDate) )
                        exclude = true;
                    if ( !exclude || showExcludedTasks )
                        return t;

                    // Reset so that the out value is false when the loop moves on or ends without
                    // a result.
                    exclude = false;
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Uses the same key as findNextTasks, so callers can reproduce the scheduler's skip
        /// decision. Returns false once ended.
        /// </summary>
        public bool isSkipInPeriod(Project.Cad cad)
        {
            if ( IsEnded )
                return false;
            return startedTaskSet.Contains(cad.project.GetProjectReference().FolderName + cad.UUID);
        }

        public DateTime ImportMarkerDate()
        {
            if (IsEnded) return DateTime.MinValue;
            if (importMarker == null) return DateTime.MinValue;
            return importMarker.date;
        }
        
        public DateTime ImportEnd()
        {
            return _importEnd;
        }

        /// <summary>
        /// First removes excluded dates whose run time (date plus time_of_day) is already before
        /// the marker, and saves the CAD's schedule if any were removed. It passes
        /// showExcludedTasks as false, so an excluded run is never returned.
        /// </summary>
        private DateTime nextImportDateTime(Project.Cad cad, bool skipInPeriod)
        {
            if ( cad.import_local?.days_exclude?.Any() == true )
            {
                DateTime m = importMarker.date;
                bool isChanged = false;
                TimeSpan span = new TimeSpan(cad.import_local.time_of_day);
                // Walks backwards so that RemoveAt does not shift entries not yet visited.
                for (int i = cad.import_local.days_exclude.Count - 1; i >= 0; i--)
                {
                    var ex = new DateTime(cad.import_local.days_exclude[i]) + span;
                    if (ex < m)
                    {
                        cad.import_local.days_exclude.RemoveAt(i);
                        isChanged = true;
                    }
                }
                if (isChanged)
                    cad.ImportLocalUpdate(cad.import_local, true);
            }
            return NextImportDateTime(cad.import_local, importMarker.date, skipInPeriod, _importEnd, false, out var _);
        }

        /// <summary>
        /// Opens each non-skipped project folder under the cloud projects path. It returns the
        /// earliest CAD due at or before _importEnd in inPeriod and the earliest later one in
        /// outPeriod; either can be null. A folder that throws is logged and the scan goes on.
        /// </summary>
        private void findNextTasks(out ImportTaskDefine inPeriod, out ImportTaskDefine outPeriod)
        {
            inPeriod = null;
            outPeriod = null;

            // Initializes the scheduler state synchronously, which blocks the calling thread. When
            // the new scheduler is active, both outputs stay null and callers see no tasks.
            new Scheduler.Library.Controller.SchedulerStateController(null).InitializeAsync().Wait();
            if (Utils.UseNewScheduler())
            {
                Log.Write("New scheduler is active");
                return;
            }

            try
            {
                using (Utils.LogStopwatch.New("findNextTasks at projects:", null, true, true, 10))
                {
                    var workDir = new DirectoryInfo(RevisionControl.cloudProjectsPath);
                    if (workDir.Exists)
                    {
                        foreach (var d in workDir.GetDirectories())
                        {
                            try
                            {
                                if (Project.SkipFolder(d.Name))
                                    continue;
                                string folderName = d.FullName.TrimEnd(Path.PathSeparator);
                                using (Utils.LogStopwatch.New($"'{d.Name}'", null, true, true, -1))
                                using (var project = Project.TryOpen(folderName))
                                {
                                    if (project == null || project.CanLoadOldTasks() == false)
                                        continue;
                                    project.Prj4_selectViewerRevision();

                                    foreach (var cad in project.Prj4_GetCads())
                                    {
                                        DateTime date = nextImportDateTime(cad, startedTaskSet.Contains(cad.project.GetProjectReference().FolderName + cad.UUID));
                                        if (date == DateTime.MinValue)
                                            continue;
                                        // On a tie the first CAD found is kept, because only a
                                        // strictly earlier date replaces the current pick.
                                        if (date <= _importEnd)
                                        {
                                            if (inPeriod != null)
                                            {
                                                if (date < inPeriod.date)
                                                    inPeriod.set(date, cad);
                                            }
                                            else
                                                inPeriod = new ImportTaskDefine(date, cad);
                                        }
                                        else
                                        {
                                            if (outPeriod != null)
                                            {
                                                if (date < outPeriod.date)
                                                    outPeriod.set(date, cad);
                                            }
                                            else
                                                outPeriod = new ImportTaskDefine(date, cad);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write($"ImportSheduler.updateDirs exception: {ex}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write($"ImportSheduler.findNextTasks exception: {ex}");
            }
            Log.Write($"ImportSheduler.findNextTasks marker:{importMarker.date} end:{_importEnd}");
            Log.Write("ImportSheduler.findNextTasks in:{0}  out:{1}", inPeriod != null ? inPeriod.folderName + " " + inPeriod.date : null, outPeriod != null ? outPeriod.folderName + " " + outPeriod.date : null);
        }

        /// <summary>
        /// Writes a started row, marks the CAD as started in this window, switches to Task and
        /// begins the ImportTask, whose completion calls Exec and so doEndTask. The night window is
        /// created or shown later on the dispatcher.
        /// </summary>
        private void doBeginTask(ImportTaskDefine taskDefine)
        {
            Log.Write($"ImportSheduler.{nameof(doBeginTask)} {DateTime.Now} -> {taskDefine.date} {taskDefine.folderName}:{taskDefine.cad_uuid}");

            var started = new db.Import { type = ImportRecordType.started, date = DateTime.Now,
                    folderName = taskDefine.folderName, cad_uuid = taskDefine.cad_uuid, cad_file_path = taskDefine.cad_file_path, model_name = taskDefine.modelName, project_title = taskDefine.project_title, };
            wfDB.try_transaction_commit_retry(
                dbc =>
                {
                    dbc.Insert(started);
                    return ResultInfo.Ok;
                }
                , 3
            );
            // Must come before the next findNextTasks, so the same CAD is not picked again in this
            // window.
            startedTaskSet.Add(taskDefine.key);

            CurrentState = State.Task;
            importTask = new ImportTask(THIS, () => Exec());
            THIS.DirectImportState = DirectImportState.ScheduledExport;
            importTask.Begin(taskDefine);

            Application.Current.Dispatcher?.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                    {
                        if (App.THIS.nightWindow == null)
                            new NightWindow();
                        bool isNew = false;
                        if (App.THIS.nightWindow.IsVisible == false)
                        {
                            isNew = true;
                            App.THIS.nightWindow.Show();
                        }
                        App.THIS.nightWindow.OnExportStarted(isNew);
                    })
            );
        }

        /// <summary>
        /// After a task ends, the next due task runs at once if there is one. Otherwise the marker
        /// is saved at _importEnd and the started set is cleared. Then the search restarts with a
        /// fresh window if a later task exists; if not, the scheduler tries to end.
        /// </summary>
        private void doEndTask()
        {
            Log.Write($"ImportSheduler.doEndTask {DateTime.Now}");
            Application.Current.Dispatcher?.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                    {
                        App.THIS.nightWindow?.OnExportEnded();
                    })
            );
            
            findNextTasks(out var inPeriod, out var outPeriod);
            if (inPeriod != null)
            {
                // A due task later than the finished one starts a new time slot, so older started
                // keys are dropped. Example: finished at 02:00 and next at 03:00 clears the set;
                // another CAD also at 02:00 keeps it.
                if (importTask.TaskDefinition.date < inPeriod.date)
                    startedTaskSet.Clear();
                // The marker moves to the task's date before the task begins, so a later restart
                // resumes from there.
                _saveMarker(inPeriod.date);
                doBeginTask(inPeriod);
                return;
            }
            saveMarker();
            startedTaskSet.Clear();

            if (outPeriod != null)
            {
                CurrentState = State.Start;
                doStart(false);
                return;
            }
            tryEnd();
        }

        /// <summary>
        /// Opens a window that ends now, loads the marker and then chooses one path: run a due
        /// task, wait for the next task, stay in Sleep for the GUI, or end.
        /// </summary>
        private void doStart(bool activateGUI)
        {
            _importEnd = DateTime.Now;
            loadMarker();

            // A stored marker whose result is 4 stops scheduling before any search.
            if (importMarker.result == 4)
            {
                tryEnd();
                return;
            }
            
            findNextTasks(out var inPeriod, out var outPeriod);
            if (inPeriod != null)
            {
                _saveMarker(inPeriod.date);
                doBeginTask(inPeriod);
            }
            else if (outPeriod != null)
            {
                // The system wakeup for the next task is set before the way of waiting is chosen.
                Helpers.WindowsScheduler.SetNextWakeup(outPeriod.date);
                saveMarker();
                TimeSpan span = outPeriod.date - _importEnd;
                // The delay is the span's total seconds plus one. Example: a task 10 minutes away
                // gives 601 and, being under 15 minutes, leads to Timeout. A task 2 hours away
                // waits in Sleep only when the GUI was requested or the night window is visible;
                // otherwise the scheduler ends and returns the wakeup time.
                double ms = span.TotalSeconds + 1;
                // Removes any earlier pending callback so that only one ActivateOnTimeout is
                // queued.
                MainThreadActions.Rem(ActivateOnTimeout);
                if ( span.TotalMinutes < 15 )
                {
                    CurrentState = State.Timeout;
                    Log.Write($"ImportSheduler.doSleep {ms}sec {outPeriod.folderName}:{outPeriod.cad_uuid}");
                    MainThreadActions.Add(ms, ActivateOnTimeout);
                }
                else if ( activateGUI || ( App.THIS.nightWindow?.IsVisible ?? false ) )
                {
                    CurrentState = State.Sleep;
                    Log.Write($"ImportSheduler.doLongSleep {ms}sec {outPeriod.folderName}:{outPeriod.cad_uuid}");
                    MainThreadActions.Add(ms, ActivateOnTimeout);
                }
                else
                {
                    Log.Write($"ImportSheduler.EndAndSleepInService {ms}sec");
                    tryEnd(outPeriod.date);
                    return;
                }
            }
            else if ( activateGUI ) // to show query or error
                CurrentState = State.Sleep;
            else
            {
                saveMarker();
                tryEnd();
                return;
            }

            // Reached only when the scheduler stays alive. The night window is always created if
            // missing, but shown only when the GUI was requested.
            if (App.THIS.nightWindow == null)
                new NightWindow();
            if (activateGUI && App.THIS.nightWindow.IsVisible == false)
                App.THIS.nightWindow.Show();
        }

        /// <summary>
        /// Returns if ended and ends if not logged in; otherwise it moves the state forward.
        /// Timeout and Sleep reset to Start and search again without activating the GUI.
        /// </summary>
        private void Exec(bool activateGUI = false)
        {
            if (IsEnded)
                return;
            
            if ( checkLogin() == false)
            {
                doEnd();
                return;
            }

            switch (CurrentState)
            {
                case State.Start:
                    doStart(activateGUI);
                    break;
                case State.Task:
                    doEndTask();
                    break;
                case State.Timeout:
                case State.Sleep:
                    CurrentState = State.Start;
                    doStart(false);
                    break;
            }
        }

        private void ActivateOnTimeout()
        {
            Activate();
        }

        /// <summary>
        /// Wakes a waiting scheduler early. In Start or Task it only removes the pending callback.
        /// </summary>
        public void Activate()
        {
            Log.Write($"ImportSheduler.Activate {DateTime.Now}");
            if (IsEnded)
                return;

            MainThreadActions.Rem(ActivateOnTimeout);
            switch (CurrentState)
            {
                case State.Timeout:
                case State.Sleep:
                    Exec();
                    break;
            }
        }

        /// <summary>
        /// Starts the given task at once, but only while waiting in Timeout or Sleep; in any other
        /// state the call is ignored.
        /// </summary>
        public void Run(ImportTaskDefine taskDefine)
        {
            Log.Write($"ImportSheduler.Run {DateTime.Now}");
            if (IsEnded)
                return;

            switch (CurrentState)
            {
                case State.Start:
                case State.Task:
                case State.Ended:
                    return;
                case State.Timeout:
                case State.Sleep:
                    MainThreadActions.Rem(ActivateOnTimeout);
                    doBeginTask(taskDefine);
                    break;
            }
        }

        /// <summary>
        /// Shows the login view and closes the markers window when login finishes, then continues
        /// with GUI activation. On LoginTemporaryByLimit a viewer is launched first and Exec runs
        /// from its callback.
        /// </summary>
        void login()
        {
            Log.Write($"ImportSheduler.Stage: login");
            THIS.showMarkersWindow();
            App.THIS.markersWindow.show_login((res_login) =>
                    {
                        if (App.THIS.markersWindow != null)
                        {
                            App.THIS.markersWindow.Close();
                            App.THIS.markersWindow = null;
                        }
                        if (res_login.resInfo.res == amazon.lib.Result.LoginTemporaryByLimit)
                        {
                            App.ShareGUI.launchViewer(new ProjectReference(String.Empty), String.Empty, (_, _) => Exec(true) );
                        }
                        else
                            Exec(true);
                    }
            );
        }

        /// <summary>
        /// Must be the first call, because it creates the database and arms the long-offline check.
        /// Without GUI activation the scheduler goes ahead even when logged out, and Exec's login
        /// check then ends it. With GUI activation, a temporary login launches a viewer and then
        /// ends, and no login shows the login view.
        /// </summary>
        public void Begin(bool activateGUI)
        {
            wfDB = new WorkingFolderDB();
            CurrentState = State.Start;
            checkLongMarker = true;
            Log.Write($"ImportSheduler.Stage: wait login");
            THIS.webShareOnlineRequestState( () =>
                    {
                        if (UserInfo.IsLogin || !activateGUI)
                        {
                            Exec(activateGUI);
                        }
                        else if (UserInfo.IsLoginTemporaty)
                        {
                            THIS.launchViewer(new ProjectReference(String.Empty),
                                null,
                                (res, viewer) =>
                                {
                                    checkLogin();
                                    doEnd();
                                }
                            );
                        }
                        else
                            login();
                    }
            );
        }

        bool IsEnded => _onEnd == null;

        /// <summary>
        /// Clears _onEnd before anything else, so IsEnded is already true while the callback runs
        /// and later calls to Exec, Activate or Run return early.
        /// </summary>
        void doEnd(byte[] responce = null)
        {
            var onEnd = _onEnd;
            _onEnd = null;
            if (wfDB != null)
            {
                wfDB.Dispose();
                wfDB = null;
            }
            CurrentState = State.Ended;

            onEnd(responce);
        }

        /// <summary>
        /// Ends and passes the wakeup time's ticks, serialized as a MsgArg, to the end callback.
        /// </summary>
        private void tryEnd(DateTime tWakeup)
        {
            var ret = MsgArg.SerializeToBytes(new MsgArg
            {
                asUInt64 = new MsgArgUInt64
                {
                    val = (UInt64)tWakeup.Ticks
                }
            });
            doEnd(ret);
        }

        /// <summary>
        /// Ends only when the night window is missing or hidden; a visible window keeps the
        /// scheduler alive in Sleep.
        /// </summary>
        private void tryEnd()
        {
            if (App.THIS.nightWindow == null || App.THIS.nightWindow.IsVisible == false)
                doEnd();
            else
                CurrentState = State.Sleep;
        }
    }

    /// <summary>
    /// Sequential layout with 2-byte packing puts the fields at offsets 0, 2, 6, 8 and 10, giving a
    /// 14-byte struct with no padding before the int fields.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
    private struct BITMAPFILEHEADER
    {
        public static readonly short BM = 0x4D42;

        public short bfType;
        public int bfSize;
        public short bfReserved1;
        public short bfReserved2;
        public int bfOffBits;
    }
        
    /// <summary>
    /// Both methods copy through a temporary unmanaged buffer of Marshal.SizeOf(T) bytes, which is
    /// freed in finally even if marshalling throws.
    /// </summary>
    public static class BinaryStructConverter
    {
        public static T FromByteArray<T>(byte[] bytes) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
                ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                // Copies exactly SizeOf(T) bytes from the start of the array. A shorter array
                // makes Marshal.Copy throw, and any extra bytes are ignored.
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, ptr, size);
                object obj = System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(T));
                return (T)obj;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            }
        }

        public static byte[] ToByteArray<T>(T obj) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
                ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                System.Runtime.InteropServices.Marshal.StructureToPtr(obj, ptr, true);
                byte[] bytes = new byte[size];
                System.Runtime.InteropServices.Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
