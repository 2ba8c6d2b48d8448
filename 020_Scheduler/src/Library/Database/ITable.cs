/*
 * Row contract: every table type exposes a settable integer Id.
 */
namespace Scheduler.Library.Database;

public interface ITable
{
    int Id { get; set; }
}
