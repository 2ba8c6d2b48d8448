/*
 * Declares a contract whose only member is a read-only string Value.
 */
namespace Scheduler.Library
{
    public interface ILocalizedString
    {
        string Value { get; }
    }
}
