/*
 * Adapts the callback-based Asite region request to the loader interface, wrapping the region list
 * and the request's result info into one LoadResult; a null handler is skipped.
 */
using static amazon.lib.CDE.Asite;
using System;
using System.Collections.Generic;
using loader;

namespace integration.asite
{
    public class AsiteRegionsLoader : ILoader<LoadResult<IReadOnlyList<Region>>>
    {
        public void Load(Action<LoadResult<IReadOnlyList<Region>>> loadHandler)
        {
            Action<amazon.lib.ResultInfo, IReadOnlyList<Region>> onRegionsLoaded = (result, regionList) =>
            {
                loadHandler?.Invoke(new LoadResult<IReadOnlyList<Region>>(regionList, result));
            };

            AsiteHelper.RequestRegions(onRegionsLoaded);
        }
    }
}
