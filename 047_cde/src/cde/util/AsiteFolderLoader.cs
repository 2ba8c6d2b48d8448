/*
 * Decides whether Asite root-folder and folder-content requests may be served from cache. It
 * tracks, per folder, when data was last fetched fresh and treats it as current for one minute.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using aux;
using ralveto;
using static ralveto.CDE.Asite;
using static amazon.lib.CDE.Asite;
using amazon.lib;

namespace cde.util
{
    public sealed class AsiteFolderLoader
    {
        private static readonly TimeSpan CacheUpdateTimeout = TimeSpan.FromMinutes(1);
        private readonly Dictionary<Id, DateTime> _lastFolderVisitTime = new Dictionary<Id, DateTime>();
        private DateTime _lastRootFolderVisitTime;

        public static AsiteFolderLoader Instance => LSingleton<AsiteFolderLoader>.Instance;

        public AsiteFolderLoader()
        {
            _lastRootFolderVisitTime = DateTime.Now;
        }

        public async Task<(Project proj, ResultInfo result, AnswerFolders answer)> GetRootFolders(bool reloadCache = false)
        {
            // The root timestamp starts at construction, so calls within the first minute already
            // ask for cached data.
            var isCacheActual = !reloadCache && DateTime.Now - _lastRootFolderVisitTime < CacheUpdateTimeout;

            var ret = await AsiteHelper.RequestRootFoldersAsync(isCacheActual);

            if (!isCacheActual)
                _lastRootFolderVisitTime = DateTime.Now;

            return ret;
        }


        public async Task<(Project proj, ResultInfo result, AnswerFolderContent answer)>
            GetFolderContent(Id folderId, bool reloadCache = false)
        {
            // A folder seen for the first time gets the current time, so its first request is
            // flagged as cached.
            if (!_lastFolderVisitTime.ContainsKey(folderId))
                _lastFolderVisitTime.Add(folderId, DateTime.Now);

            var isCacheActual = !reloadCache && DateTime.Now - _lastFolderVisitTime[folderId] < CacheUpdateTimeout;

            var ret = await AsiteHelper.RequestFolderContentAsync(folderId, isCacheActual);

            // The mark moves only after a real fetch, so a folder fetched at time t is served
            // cached until t plus one minute, however often it is visited.
            if (!isCacheActual)
                _lastFolderVisitTime[folderId] = DateTime.Now;

            return ret;
        }
    }
}
