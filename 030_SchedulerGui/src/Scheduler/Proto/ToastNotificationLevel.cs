// Written for the build: the levels the scheduler app (MasterTableViewModel) puts in ToastNotificationArgs.Level,
// which the proto carries as a number and the notification centre reads back as a ralveto.MessageLevel.
namespace Scheduler.Proto;

public static class ToastNotificationLevel
{
    public const int Information = (int)ralveto.MessageLevel.Info;
}
