/*
 * Waits until the launched CAD app reports the model's file as its active document. It polls once
 * a second and records loading start and end times in the run stats.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using ralveto;

namespace Scheduler.Library.Tasks.Export.Steps
{
    public static class Step25_LoadingCadStep
    {
        public static async Task Execute(ITaskRunContext context, DorviLin.AppCadMirrorClient appCad, RuntimeResources runtime, ralveto.DataModels.Model model)
        {
            context.Stats.CadLoadingPhaseStart = DateTime.Now;
            var startLoading = DateTime.Now;
            Log.Write($"PublishTask: LoadingCad: {startLoading}");
            var timeout = context.TimeoutLoadingCad;
            Log.Write($"LoadingCad timeout = {context.TimeoutLoadingCad.TotalMinutes}min");

            // Each pass checks abort, success, timeout and then disconnect, in that order, so a
            // document that becomes active is accepted even at the timeout boundary.
            while (true)
            {
                if (context.IsAborted)
                {
                    throw new TaskAbortedException();
                }
                // The path comparison ignores case, so C:\Models\A.dwg matches c:\models\a.DWG.
                if (string.Equals(appCad.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase))
                {
                    break;
                }
                // With a 10-minute timeout and a 1-second delay, about 600 polls run before
                // LoadingCadException is thrown.
                if (DateTime.Now - startLoading > timeout)
                {
                    throw new LoadingCadException(Resources.Scheduler_LodingCadError_Timeout, Resources.Scheduler_LodingCadError_Timeout_Description);
                }
                if (!appCad.IsConnected)
                {
                    throw new LoadingCadException(Resources.Scheduler_LodingCadError_OpenScene, Resources.Scheduler_LodingCadError_OpenScene_Description);
                }
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
		    }
            context.Stats.CadLoadingPhaseEnd = DateTime.Now;
        }

    }
}
