/*
 * Fetches the server region list once and logs an error naming every region that has no
 * localization entry, and another naming every region with no stamp priority mapping. If the
 * request fails or returns no data, neither check runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using Localization;
using vim;
using UnityEngine;

public static class ResourceHelper
{
    public static async Task ValidateResourcesAsync()
    {
        var (res, regions) = await RequestRegionsAsync();
        if (!res.IsOk || regions == null)
            return;

        //check localization regions
        ValidateRegionsLocalization(regions);

        ValidateStampPresetPriority(regions);
    }

    static void ValidateRegionsLocalization(ServerNodes regions)
    {
        // Each failing region is collected as "id: name", and the error is logged only when at
        // least one region failed.
        using var _ = new aux.SharedStringBuilder(out var text);
        foreach (ServerNode node in regions.nodes)
        {
            if (!LocalizationImpl.Instance.CanLocalize(node.id))
                text.AppendLine($"{node.id}: {node.name}");
        }

        if (text.Length > 0)
            Debug.LogError($"can't localize regions:\n{text}");
    }

    static void ValidateStampPresetPriority(ServerNodes regions)
    {
        using var _ = new aux.SharedStringBuilder(out var text);
        foreach (ServerNode node in regions.nodes)
        {
            if (StampTemplateDescriptor.Comparer.serverId2stampRegion(node.id) == null)
                text.AppendLine($"{node.id}: {node.name}");
        }

        if (text.Length > 0)
            Debug.LogError($"don't have stamp priority:\n{text}");
    }

    /// <summary>
    /// A failed request is logged but its result is still returned, so the caller decides to stop.
    /// </summary>
    static async Task<(ResultInfo res, ServerNodes)> RequestRegionsAsync()
    {
        var (res, data) = await LoginScreenModel.RequestRegionsAsync();
        if (!res.IsOk)
            Debug.LogError($"can't get region list: {res.res}");
        return (res, data);
    }
}
