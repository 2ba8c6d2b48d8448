/*
 * Builds and runs the scheduler's generic host. Build assembles the service container, and every
 * other entry point except UseRebinds and Migrate requires Build to have run first. Run and Start
 * both start a ServiceWrapper from the registered master and wrapper config before starting the
 * host; Run blocks inside an AsyncContext, while Start returns once the host has started. Stop
 * disposes the wrapper and the host and then restarts the application.
 */
using System.CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Nito.AsyncEx;
using Nito.Disposables;
using Scheduler.Library;
using Scheduler.Library.Cache;
using Scheduler.Library.Cloud;
using Scheduler.Library.Controller;
using Scheduler.Library.Database;
using Scheduler.Library.Tasks;
using Scheduler.Library.Wrappers;
using Scheduler.Service.Cache;
using Scheduler.Service.Cloud;
using Scheduler.Service.Hosting.Logging;
using Scheduler.Service.RpcServices;
using Scheduler.Service.Workers;
using vim;
using vim.AppOp;
using LogHelper = Scheduler.Service.Hosting.Logging.LogHelper;

namespace Scheduler.Service.Hosting;

public class SchedulerServiceHost : IApplicationHost
{
    /// <summary>
    /// Extra registrations applied after the defaults in Build, so they only take effect if set
    /// before Build. Because they come last, they win whenever a single service is resolved.
    /// </summary>
    private Action<IServiceCollection> _rebind;
    private IHost _host;
    /// <summary>
    /// Created anew by ConnectToDorviLin on each Run or Start; Stop disposes it only if one exists.
    /// </summary>
    private ServiceWrapper _wrapper;
    private readonly ILogger _logger;
    private readonly string _logName;

    public SchedulerServiceHost(string logName = null)
    {
        _logName = logName ?? "scheduler_service";
        _logger = LogHelper.GetLogger<SchedulerServiceHost>();
    }

    public void UseRebinds(Action<IServiceCollection> rebind)
    {
        _rebind = rebind;
    }

    public T Get<T>()
    {
        ThrowIfNotInitialized();
        return _host.Services.GetRequiredService<T>();
    }

    public IEnumerable<T> EnumerateServices<T>()
    {
        ThrowIfNotInitialized();
        return _host.Services.GetServices<T>();
    }

    public async Task Build(RunOptions options)
    {
        var master = new SchedulerServiceMaster(options.ServiceName);
        // The hosting environment name becomes the dotted EnvHelper value, such as
        // Development.Local. The host's own IsDevelopment check compares the whole name and will
        // not match; EnvHelper's checks look only at the group.
        var builder = Host.CreateDefaultBuilder(options.RestArgs?.ToArray())
            .ConfigureContainer(
                (Action<HostBuilderContext, IServiceCollection>)((ctx, _) =>
                        ctx.HostingEnvironment.EnvironmentName = EnvHelper.GetEnv().ToString())
            ).ConfigureServices(
                (IServiceCollection services) =>
                {
                    services.Configure<HostOptions>(opt =>
                    {
                        // All hosted services together get up to 30 seconds to stop before the
                        // host stops waiting.
                        opt.ShutdownTimeout = TimeSpan.FromSeconds(30);
                    });

                    // The empty callback adds no providers, so host loggers keep what
                    // CreateDefaultBuilder configured, separate from LogHelper's factory.
                    services.AddLogging(logBuilder =>
                    {
                    });

                    services.Config<ServiceWrapperConfig>(_ => new ServiceWrapperConfig
                    {
                        HostId = HostApp.Id.SchedulerService,
                        LogName = _logName
                    });
                    services.Config<SchedulerWorkersConfig>(_ =>
                        new SchedulerWorkersConfig());
                    
                    // Hands out this same object, so services can reach the host that built them.
                    services.AddSingleton<IApplicationHost>(_ => this);
                    services.AddSingleton(master);

                    services.AddSingleton<Scheduler.Library.Tasks.RunContext.ProgressHub>();
                    services.AddSingleton(_ => new TasksDatabase(false));

                    // Cache
                    services.AddSingleton<CacheMasterRpcImplementation>();
                    // Every binding here resolves the one CacheMasterWorker singleton, so the same
                    // instance serves both cache interfaces and runs as a hosted service.
                    services
                        .Config<CacheMasterWorkerConfig>(_ => new CacheMasterWorkerConfig())
                        .AddSingleton<CacheMasterWorker>()
                        .BindSingleton<ICacheWorker>(pr => pr.GetService<CacheMasterWorker>())
                        .BindSingleton<ICacheMasterWorker>(pr => pr.GetService<CacheMasterWorker>())
                        .AddHostedService(s => s.GetService<CacheMasterWorker>()!);

                    // SCHEDULER
                    services.BindSingleton<DorviLin.ISchedulerService, SchedulerImplementation>()
                        .AddHostedService(s => s.GetService<SchedulerImplementation>()!);


                    // SchedulerController
                    services.BindSingleton<ISchedulerStateController, SchedulerStateController>()
                        .AddHostedService(s => s.GetService<ISchedulerStateController>()!);

                    // TASKS
                    services.AddSingleton<TaskRunner>()
                        .AddSingleton<EnqueueWorker>().AddHostedService(s => s.GetService<EnqueueWorker>())
                        .AddSingleton<RunWorker>().AddHostedService(s => s.GetService<RunWorker>());


                    // LTC
                    services.AddHostedService<LocalToCloudImplementation>();

                    // A non-empty service name selects the control-panel setup, with an RPC cloud
                    // client and a ping worker. Otherwise the notifier-based cloud client and
                    // observer are registered, so ICloudClient is bound in either case.
                    if (!string.IsNullOrEmpty(options.ServiceName))
                    {
                        _logger.LogInformation("Запуск в режиме ControlPanel");
                        services.AddSingleton<ICloudClient, RpcCloudClient>();
                        services.AddHostedService<SchedulerWebSimulatorListenerImplementation>(); 
                        services.AddHostedService<PingWorker>();
                        
                        // Воркер обработки событий в основном потоке
                        services.AddHostedService<MainThreadQueueWorker>();
                    }
                    else
                    {
                        // Нотификации
                        services.AddSingleton<NotifierClient>();
                        services.AddSingleton<NotifierManager>();
                        services.BindSingleton<ICloudClient, CloudClient>()
                            .BindSingleton<ICloudObserver, CloudObserver>();
                        services.AddHostedService<MainThreadQueueWorkerWithNotifier>();
                    }

                    services.AddHostedService<StatisticWrapperService>();
                }
            );

        if (_rebind != null)
        {
            builder = builder.ConfigureServices(_rebind);
        }

        // Only builds the host; Run or Start actually starts it.
        _host = builder.Build();

        await ValueTask.CompletedTask;
    }

    public Task ResetData()
    {
        ThrowIfNotInitialized();
        EnvHelper.IsDevelopment();
        return Task.CompletedTask;
    }

    public Task Migrate()
    {
        return Task.CompletedTask;
    }

    public Task Run()
    {
        ThrowIfNotInitialized();

        // AsyncContext.Run blocks the calling thread until the host shuts down, so the returned
        // task is already complete. Continuations inside it run on that single thread.
        AsyncContext.Run(async () =>
        {
            // Publishes the AsyncContext's synchronization context as AsyncUtil's UI context
            // before the wrapper and the host start.
            AsyncUtil.SynchronizationContextUI = SynchronizationContext.Current;
            await ConnectToDorviLin();
            await _host.RunAsync();
        });
        return Task.CompletedTask;
    }

    public async Task Start()
    {
        ThrowIfNotInitialized();
        // Unlike Run this does not block, and ConfigureAwait(false) lets the rest continue off the
        // caller's context.
        await ConnectToDorviLin().ConfigureAwait(false);
        await _host.StartAsync().ConfigureAwait(false);
    }

    public async Task Stop()
    {
        ThrowIfNotInitialized();

        // Teardown order is wrapper first, then host stop and dispose, and only after both the
        // application restart.
        if (_wrapper is not null)
            await _wrapper.ToAsyncDisposable().DisposeAsync();
        await _host.StopAsync();
        await _host.ToAsyncDisposable().DisposeAsync();
        await ResourceGuard.RestartApp();
        HostApp.Restart();
    }

    private void ThrowIfNotInitialized()
    {
        if (_host == null)
            throw new Exception("IHost is not initialized");
    }


    /// <summary>
    /// Resolves the master and config from the built container, so it works only after Build; each
    /// call replaces _wrapper with a new instance.
    /// </summary>
    private async Task ConnectToDorviLin()
    {
        var master = Get<SchedulerServiceMaster>();
        var cfg = Get<ServiceWrapperConfig>();
        _wrapper = new ServiceWrapper(master, cfg);

        await _wrapper.StartAsync();
    }
}
