/*
 * Callbacks for cloud notifier readiness and for cloud-side changes to definitions or runs.
 */
namespace Scheduler.Library.Cloud;

public interface ICloudListener
{
    void OnNotifierReady(bool isReady);
    void OnTaskDefinitionsCloudChanged();
    void OnTaskRunsCloudChanged();
}
