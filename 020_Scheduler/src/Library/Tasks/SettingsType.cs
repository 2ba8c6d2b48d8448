/*
 * Kinds of task settings; Test sits at 100, apart from the rest.
 */
namespace Scheduler.Library.Tasks;

public enum SettingsType
{
    Export         = 0,
    Import         = 1,
    ClashDetection = 2,
    Test           = 100
}
