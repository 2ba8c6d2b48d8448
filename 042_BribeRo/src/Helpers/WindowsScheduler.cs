/*
 * Keeps one Windows Task Scheduler task per Windows user, which starts the service executable at a
 * requested time. setNextWakeup looks the task up by a per-user name and creates it if it is
 * absent. If the first trigger already starts at the requested time, the task is left alone;
 * otherwise its triggers are replaced and its executable path is refreshed. A failure while
 * updating leads to deleting and recreating the task, and exceptions are logged rather than
 * thrown.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using amazon.lib;
using vim;
using DorviLin;

namespace BribeRo.Helpers
{
    public static class WindowsScheduler
    {
        private static string nameTaskImportScheduler;

        private static string NameTaskImportScheduler()
        {
            // Built once and then cached. The hash of the current account name makes the task name
            // differ between users on the same machine.
            if (string.IsNullOrEmpty(nameTaskImportScheduler))
            {
                nameTaskImportScheduler =
                    "Beldelin Import Sheduler (" +
                    Hash.Long(WindowsIdentity.GetCurrent().Name, 0UL).ToString() + ")";
            }

            return nameTaskImportScheduler;
        }

        private static void registerNewTask(TaskService ts, Trigger unboundTrigger)
        {
            var task = ts.NewTask();
            task.RegistrationInfo.Description = NameTaskImportScheduler();
            task.Actions.Add(new ExecAction(RouterClient.getServiceLocation(), null, null));
            task.Triggers.Add(unboundTrigger);
            // WakeToRun lets Task Scheduler wake the computer from sleep to run the task.
            task.Settings.WakeToRun = true;
            ts.RootFolder.RegisterTaskDefinition(NameTaskImportScheduler(), task);
        }

        private static Trigger newTrigger(DateTime dateTime)
        {
            var timeTrigger = new TimeTrigger();
            timeTrigger.StartBoundary = dateTime;
            // For a start at 08:00, the trigger fires at 08:00, 09:00 and on every hour after
            // that, and stops once 30 days have passed. A zero repetition duration means the
            // hourly repeat has no cap of its own inside that window.
            timeTrigger.EndBoundary = dateTime + TimeSpan.FromDays(30);
            timeTrigger.Repetition = new RepetitionPattern(TimeSpan.FromHours(1), TimeSpan.Zero);

            return timeTrigger;
        }

        public static void setNextWakeup(DateTime dateTime)
        {
            try
            {
                Log.Write($"ImportSheduler.setNextWakeup {dateTime}");
                using (var ts = new TaskService())
                {
                    var task = ts.GetTask(NameTaskImportScheduler());
                    if (task == null)
                    {
                        registerNewTask(ts, newTrigger(dateTime));
                        return;
                    }

                    try
                    {
                        // Only the first trigger's start is compared, so repeating the same
                        // request skips re-registration.
                        if (task.Definition.Triggers.Count > 0 &&
                            task.Definition.Triggers[0].StartBoundary == dateTime)
                        {
                            return;
                        }
                        while (task.Definition.Triggers.Count > 0)
                        {
                            task.Definition.Triggers.RemoveAt(0);
                        }
                        task.Definition.Triggers.Add(newTrigger(dateTime));
                        var execAction = task.Definition.Actions[0] as ExecAction;
                        string location = RouterClient.getServiceLocation();
                        if (!string.Equals(execAction.Path, location))
                        {
                            execAction.Path = location;
                        }
                        task.RegisterChanges();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        task.Dispose();
                        Log.Write("ImportSheduler: try delete and create new task");
                        // Passing false keeps DeleteTask from throwing if the task is already
                        // gone, so the new task is still registered.
                        ts.RootFolder.DeleteTask(NameTaskImportScheduler(), false);
                        registerNewTask(ts, newTrigger(dateTime));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }
    }
}
