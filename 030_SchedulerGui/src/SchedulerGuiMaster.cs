/*
 * App master client named SchedulerGui at version 5.0, which also calls webShareOnlineOnConnected
 * after the base connection handling.
 */
using DorviLin;

namespace Scheduler.Gui;

public sealed class SchedulerGuiMaster()
    : AppMasterClient(new("SchedulerGui")
    {
        type = AppType.SchedulerGui,
        major_version = 5,
        minor_version = 0
    })
{
    public override void OnConnected(AppClient app)
    {
        base.OnConnected(app);
        webShareOnlineOnConnected();
    }
}
