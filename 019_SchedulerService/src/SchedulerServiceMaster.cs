/*
 * Registers this process with the app master as a SchedulerService client, version 5.0, identified
 * by the given name, which PingWorker sends as the host name.
 */
using amazon.lib;
using DorviLin;

namespace Scheduler.Service
{
    public sealed class SchedulerServiceMaster : AppMasterClient
    {
        public SchedulerServiceMaster(string thisName) : base(new AppConfig("SchedulerService")
        {
            type             = AppType.SchedulerService,
            custom_id        = thisName,
            major_version    = 5,
            minor_version    = 0,
        })
        {
            Name = thisName;
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);

            // After the base connect handling, this also signals that web sharing is online.
            base.webShareOnlineOnConnected();
        }

        public string Name { get; }
    }

}
