/*
 * Builds the scene merge data for an export and records its phase timing. For the Viewer host it
 * derives models from the scene's link root. For other hosts it asks the CAD plugin for merge data
 * when links merge is supported, or else uses a single empty model entry, and then matches that
 * data against the scene.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using Scheduler.Library.Tasks.RunContext;
using ralveto;
using vim;

namespace Scheduler.Library.Tasks.Export.Steps
{
    public static class Step30_MergeScenesStep
    {
	    public static async Task Execute(ITaskRunContext context, RuntimeResources runtime, HostApp.Id cadId)
	    {
		    context.Stats.MergeScenesPhaseStart = DateTime.Now;
		    await MergeScenes(cadId, context, runtime);
		    context.Stats.MergeScenesPhaseEnd = DateTime.Now;
	    }

	    static async Task MergeScenes(HostApp.Id cadId, ITaskRunContext context, RuntimeResources runtime)
        {
            if (cadId == HostApp.Id.Viewer)
            {
	            // A Viewer scene with no link root sets models to null instead of keeping earlier
	            // data.
	            context.CadMergeData.models = runtime.CadScene.link?.root != null
		            ? vim.ScenesMerger.GetDataForScheduledRevitMerge(runtime.CadScene.link.root)
		            : null;
                return;
            }
            var hostAppId = cadId;
            CadMergeData immediateCadMergeData = null;
            if (HostApp.IsPluginSupportLinksMerge(hostAppId))
            {
                var res = await context.AppCad.rpc.requestAsync("rpcRequestGetMergeData");
                var resData = res.data;
                // Deserialization errors are logged and swallowed, which leaves
                // immediateCadMergeData null.
                try
                {
                    if (resData != null)
                    {
                        immediateCadMergeData = CadMergeData.Deserialize(resData);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            }
            else
            {
                immediateCadMergeData = new CadMergeData()
                {
                    models = new()
                    {
                        new (),
                    }
                };
            }

            // If either the link root or the merge data is missing, context.CadMergeData.models
            // keeps the value set in the open-scene step.
            if (runtime.CadScene.link?.root != null && immediateCadMergeData is not null)
            {
	            ScenesMerger.FindMatches(runtime.CadScene, immediateCadMergeData, cadId);
	            context.CadMergeData.models = immediateCadMergeData.models;
            }
        }
    }
}
