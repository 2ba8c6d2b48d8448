/*
 * Lets an ICloudListener register to receive cloud notification callbacks.
 */
namespace Scheduler.Library.Cloud;

public interface ICloudObserver
{
    void RegisterListener(ICloudListener listener);
}
