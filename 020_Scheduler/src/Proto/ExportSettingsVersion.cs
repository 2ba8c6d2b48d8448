/*
 * The only version is 1, so a default zero value is unnamed.
 */
namespace Scheduler.Proto;

public enum ExportSettingsVersion
{
    Initial = 1,
}
