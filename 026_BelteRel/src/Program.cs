/*
 * Runs the console program on a single-threaded async context. It connects to the background
 * service, starts a 50 ms pump of WorkersQueue, checks that a user is logged in, hands the
 * arguments to the command parser and then shuts the runtime down. The volatile _executed flag
 * ties the pump's lifetime to MainAsync: it is set before connecting and cleared in finally, which
 * ends the TimerTick loop. Failures at each stage set a distinct Environment.ExitCode.
 */
using System;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Nito.AsyncEx;
using BelteRel.CommandPrompt;
using BelteRel.CommandPrompt.Commands;
using DorviLin;
using ralveto;
using vim;
using Web = amazon.lib.Web;

namespace BelteRel
{
    public static class Program
    {
        /// <summary>
        /// Read by the TimerTick loop and written by MainAsync; clearing it stops the loop after
        /// its current delay.
        /// </summary>
        private static volatile bool _executed;

        public static void Main(string[] args)
        {
            // AsyncContext.Run runs MainAsync on one thread, and that context is the one captured
            // into SynchronizationContextUI during connection.
            AsyncContext.Run(() => MainAsync(args));
        }

        private static async void MainAsync(string[] args)
        {
            try
            {
                _executed = true;
                Log.Write("Evvirel ver.{0}", Utils.ProductVer);
                if (!await ConnectToService(HostApp.Id.Viewer))
                {
                    Log.Write("Evvirel Service not connected");
                    Environment.ExitCode = (int) ExitCode.ServiceNotConnected;
                    return;
                }
                if (!await IsLoggedIn())
                {
                    Log.Write("No login");
                    Environment.ExitCode = (int) ExitCode.NotLoggedIntoEvvirel;
                    return;
                }
                Parser commandParser = EvvirelCommandHandlerBase.GetCommandParser();
                // With no arguments the parser is still invoked, but its result is discarded and
                // the exit code is set to CommandRequired.
                if (!args.Any())
                {
                    await commandParser.InvokeAsync(args);
                    Environment.ExitCode = (int) ExitCode.CommandRequired;
                    return;
                }
                Environment.ExitCode = await commandParser.InvokeAsync(args);
                // The runtime is terminated only after a command has run; the early returns and
                // the exception path skip it.
                TerminateRuntime();
            }
            catch (Exception e)
            {
                Log.WriteError("MainAsync", e);
                Environment.ExitCode = (int) ExitCode.UnknownException;
            }
            finally
            {
                _executed = false;
            }
        }

        private static Task<bool> ConnectToService(HostApp.Id id)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            ralveto.Utils.LogHelper.InitializeLog("console");
            HostApp.set(HostApp.Runtime.Console, id);
            vim.AppOp.AsyncUtil.SynchronizationContextUI = SynchronizationContext.Current;

            RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);

            Win.Configure();
            vim.Marker.api.SetWebAPI(new MarkerWebAPI());
            Web.CheckConnectStart(true);
            ServiceClient.Singleton.Init(new AppViewerMaster("console"), AppViewerMaster.newAppMirror);
            // The callback settles the returned task with the connection result; TrySetResult
            // ignores any later callbacks.
            ServiceClient.Singleton.Begin(30, true, isConnected => { tcs.TrySetResult(isConnected); });
            TimerTick();
            return tcs.Task;
        }

        private static async void TimerTick()
        {
            while (_executed)
            {
                try
                {
                    WorkersQueue.update();
                }
                catch (Exception e)
                {
                    Log.WriteError("TimerTick", e);
                    // The first exception from the queue update is logged and ends the pump for
                    // the rest of the run.
                    break;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(50));
            }
        }

        private static async Task<bool> IsLoggedIn()
        {
            // The && short-circuits, so UserInfo.IsLogin is read only when the online state
            // request returns true.
            return await ServiceClient.Singleton.appMaster.webShareOnlineRequestStateAsync() && UserInfo.IsLogin;
        }

        private static void TerminateRuntime()
        {
            RevisionControl.Terminate();
            ralveto.Utils.LogHelper.CloseLog();
        }
    }
}
