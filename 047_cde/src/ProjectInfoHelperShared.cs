/*
 * Loads a project's link presets through an application operation and builds a selection list with
 * the default preset first. It also adds an extension that asks the platform whether the viewer
 * blocker is running for a project reference.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using amazon.lib;
using ui5;
using vim;
using vim.AppOp;
using ralveto;

public static class ProjectInfoHelperShared
{
    public static async Task<(ResultInfo, List<ProjectSelectedLinksPreset>)> RequestLinkPresetsAsync(string projectUUID, CancellationToken cancellationToken)
    {
        // Exceptions become (ResultInfo, null), so links is only read when the result is OK.
        var (result, links) = await Exec.App<(ResultInfo, List<LinkPreset>)>(cancellationToken, "LinkPresetsUpdate", async (ctx) =>
        {
            return await RevisionControl.GetLinkPresetsAsync(ctx, projectUUID);
        }, (ex) =>
        {
            return (RevisionControl.ProcessAsyncExceptionInfo(ex), null);
        });

        // The default all-scenes preset is always first, even when the request fails.
        var presets = new List<ProjectSelectedLinksPreset>() { ProjectSelectedLinksPreset.Default };

        if(result.IsOk)
        {
            // Sorted with natural order on Title, so "Scene 2" comes before "Scene 10"; a preset
            // with an empty GUID sorts under the all-scenes text.
            var selectedProjectLinkPresets = links.Select(preset => new ProjectSelectedLinksPreset(preset.Name, preset.guid))
                                             .OrderBy(presenter => presenter.Title, NaturalOrderComparer.Instance);

            presets.AddRange(selectedProjectLinkPresets);
        }

        return (result, presets);
    }

    public static bool IsBlockerLaunched(this ProjectReference reference)
    {
        return SingletonShared<IPlatformSpecific>.Instance.IsViewerMasterBlockerLaunched(reference);
    }
}
