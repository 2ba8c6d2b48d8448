/*
 * Keeps the network notifier connection open only while the cache reports task definitions. Each
 * Update call either advances the notifier or closes its connection, and a missing notifier
 * instance makes the call do nothing.
 */
using amazon.lib;
using amazon.lib.Notifier;
using DorviLin;
using Scheduler.Library.Cache;
using vim.AppOp;

namespace Scheduler.Library.Wrappers;

public class NotifierManager
{
    private readonly ICacheWorker _master;

    public NotifierManager(ICacheWorker master)
    {
        _master = master;
    }

    public async Task Update()
    {
        var notifier = NetworkBaseClient.Instance;
        if (notifier is null) {
            return;
        }
        
        var (result, hasTaskDefinitions) = await _master.HasTaskDefinitionsAsync(new("NotifierManager"));
        // A failed query counts the same as having no tasks, so an RPC error also closes a
        // connected notifier.
        if (result.IsOk && hasTaskDefinitions) {
            notifier.Update();
        } else {
            if (notifier.IsConnected) {
                Log.Write($"The notifier stops working because there are no tasks in the {Constants.CurrentRegion} region.");
                notifier.ForceCloseConnection();
            }
        }
    }
}
