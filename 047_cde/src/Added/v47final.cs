// Written from its only users, MarkerManager and MarkerKeywordManager (MarkerManager.cs): a marker manager is
// started (Start answers whether it runs), knows whether it was started before, and drops the search results it
// keeps (CleanCache) when the loaded project changes.
using System.Collections.Generic;

namespace amazon.lib
{
    public class MarkerManagerBase
    {
        protected bool isStarted;
        protected readonly Dictionary<string, List<vim.Marker>> cache = new Dictionary<string, List<vim.Marker>>();

        public bool Start()
        {
            isStarted = true;
            return true;
        }

        protected void CleanCache() => cache.Clear();
    }
}
