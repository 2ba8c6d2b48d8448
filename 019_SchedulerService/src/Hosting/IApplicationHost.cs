/*
 * Resolves one service by type, or enumerates the services of a given type.
 */
namespace Scheduler.Service.Hosting
{
    public interface IApplicationHost
    {
        T Get<T>();
        IEnumerable<T> EnumerateServices<T>();
    }
}
