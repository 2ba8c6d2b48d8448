/*
 * Gives the current IANA zone id, an Actualize refresh call, and a change event.
 */
namespace Scheduler.Library.Wrappers
{
    public interface ITimeZoneHelper
    {
        event Action TimeZoneChanged;

        void Actualize();

        string GetCurrentIanaId();
    }
}
