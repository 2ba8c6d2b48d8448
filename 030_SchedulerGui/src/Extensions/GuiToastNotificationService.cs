/*
 * Lets GUI code raise a toast directly through the base service's NotifyImplementation.
 */
using Scheduler.Library.Services;
using Scheduler.Proto;

namespace Scheduler.Gui.Extensions;

public class GuiToastNotificationService : ToastNotificationService
{
    public void NotifyLocal(ToastNotificationArgs args)
    {
        NotifyImplementation(args);
    }
}
