/*
 * Opens the scheduler GUI, or brings an already running one to the front. OpenNewScheduler first
 * moves onto the UI synchronization context and checks the service client's known apps for a
 * running scheduler GUI. Otherwise it resolves the executable path, launches it through the shared
 * service RPC with a foreground argument and then focuses it. A missing file or a failed launch
 * status ends in a log entry and an error dialog.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using DorviLin;
using Scheduler.Library;
using SharedGui.CustomControls;
using ralveto;
using vim;
using vim.AppOp;
using Wrappers = Scheduler.Library.Wrappers;
using AppOp = vim.AppOp;

namespace BribeRo.Helpers
{
    public static class CommonActions
    {
        public static async Task OpenNewScheduler()
        {
            await AsyncUtil.SynchronizationContextUI;

            // An existing instance is reused, so this method does not start a second scheduler GUI
            // while one is known to be running.
            if (ServiceClient.Singleton.FindApp(app => app.config.type == AppType.SchedulerGui) != null)
            {
                await Wrappers.ServiceDialogs.FocusAnySchedulerGui(false);
                return;
            }

            string schedulerLocation = Utils.GetSchedulerGuiLocation();

            if (!System.IO.File.Exists(schedulerLocation))
            {
                Log.Write("GetSchedulerGuiLocation() returned empty value");
                ModalDialog.ShowError(Resources.UnableToOpenEvvirelScheduler, Resources.UnableToOpenEvvirelScheduler);
                return;
            }

            var launchArgs = new LaunchArgs
            {
                FullName = schedulerLocation,
                Args = new List<string> { "--foreground" },
                UseConsole = false,
                KeepProcessPointer = false
            };

            var appShare = ServiceClient.Singleton.appMaster.appShare;
            // The same appShare is passed as both of the first two arguments. Item1 of the
            // returned tuple carries the RPC status that is checked below.
            var result = await RPC.GetClient<ISharedService>().LaunchCad(appShare, appShare, new AppOp.Context("OpenNewScheduler"), null, launchArgs);

            if (result.Item1 != RPC.Result.Ok)
            {
                Log.Warning($"ISharedService.LaunchCad status is {result.Item1}");

                ModalDialog.ShowError(Resources.UnableToOpenEvvirelScheduler, Resources.UnableToOpenEvvirelScheduler);
                return;
            }

            await Wrappers.ServiceDialogs.FocusAnySchedulerGui(false);
        }
    }
}
