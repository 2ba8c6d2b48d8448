/*
 * Announces this scheduler host to the web connector app about once per PingWorkPeriod. The WebApp
 * property finds that app among the service client's apps and hides it while it is disconnected.
 * Work then sends a Ping carrying the service master's Name through the RPC web simulator client.
 * It skips the send when no connected app is found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using amazon.lib;
using DorviLin;
using Scheduler.Library;
using Scheduler.Proto.Web;

namespace Scheduler.Service.Workers
{
    public class PingWorker : BackgroundService
    {
        private readonly ILogger<PingWorker> _logger;
        private readonly SchedulerWorkersConfig _config;
        private readonly SchedulerServiceMaster _appMaster;
        private readonly ISchedulerWebSimulator _webSimulator;
        private AppCommon _webApp;

        public PingWorker(ILogger<PingWorker> logger, SchedulerWorkersConfig config, SchedulerServiceMaster appMaster)
        {
            _logger = logger;
            _config = config;
            _appMaster = appMaster;

            // The RPC client is obtained once here and reused for every ping.
            _webSimulator = RPC.GetClient<ISchedulerWebSimulator>();
        }

        private AppCommon WebApp
        {
            get
            {
                // The lookup repeats only while nothing has been found. Once found, the app is
                // kept, and the next line returns null until it is connected again.
                _webApp ??= ServiceClient.Singleton.FindApp(client => client.config.type == AppType.SchedulerWebConnector);

                return (_webApp?.IsConnected ?? false) ? _webApp : null;
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogDebug("Чё-то делаем");

            // Sends a ping about every PingWorkPeriod; a failed ping is logged and the loop keeps
            // going after the same wait.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Work();
                }
                catch( Exception e )
                {
                    Log.WriteException("EnqueueWorker", e);
                }
                await Task.Delay(_config.PingWorkPeriod, stoppingToken);
            }
        }

        private async Task Work()
        {
            var connected = WebApp is not null;
            _logger.LogDebug("WebApp connected: {Connected}", connected);
            if( connected )
            {
                await _webSimulator.SayImAliveAction(_appMaster.appShare, WebApp, new Ping
                {
                    HostName = _appMaster.Name
                });
            }
        }
    }
}
