/*
 * Holds a service name and optional leftover arguments, with an empty-options factory.
 */
namespace Scheduler.Service.Hosting;

public class RunOptions
{
    public IEnumerable<string>? RestArgs { get; set; } = null;
    
    public static RunOptions Empty => new();

    public string ServiceName { get; set; } = string.Empty;
}
