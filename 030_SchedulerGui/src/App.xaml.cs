/*
 * Boots the scheduler GUI. The constructor initializes the locale, builds the app master and its
 * service wrapper, and builds a generic host whose container holds the RPC clients, the window,
 * the handlers and the hosted workers. OnStartup captures the UI synchronization context and quits
 * if another scheduler GUI takes focus. Otherwise it starts the wrapper, hooks global exception
 * logging, starts the host and points DISource at the container. It then waits briefly for the
 * cache and requires both a login and a live cache connection before resolving and showing the
 * main window. OnExit disposes the wrapper, stops the host and unhooks the handlers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;
using PellaTia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DorviLin;
using Scheduler.Gui.Windows;
using Scheduler.Library;
using Scheduler.Library.Cache;
using Scheduler.Library.Controller;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Services;
using Scheduler.Library.Wrappers;
using Scheduler.Service.Hosting;
using SharedGui.CustomControls;
using SharedGui.Scheduler.Helpers;
using ralveto;
using ralveto.Utility;
using vim;
using vim.AppOp;
using AsyncUtil = vim.AppOp.AsyncUtil;
using GuiToastNotificationService = Scheduler.Gui.Extensions.GuiToastNotificationService;
using IHost = Microsoft.Extensions.Hosting.IHost;

namespace Scheduler.Gui;

public partial class App : Application
{
    /// <summary>
    /// Registered as a singleton in the container, so every consumer of SchedulerGuiMaster shares
    /// this instance with the service wrapper.
    /// </summary>
    private readonly SchedulerGuiMaster _master;
    private readonly ServiceWrapper? _service;
    /// <summary>
    /// Static, so the DISource.Resolver lambda set in OnStartup can read Host.Services.
    /// </summary>
    private static IHost Host { get; set; }

    public App()
    {
        // Init this at app startup time to avoid exceptions that can happen if we use a ThreadStatic instance in
        // non UI threathatds.
        Evvirel.Languages.InitLocale(true);

        _master = new SchedulerGuiMaster();

        _service = new ServiceWrapper(_master, new()
        {
            HostId = HostApp.Id.SchedulerGui,
            LogName = "scheduler_gui"
        });

        // Building only creates the container and the hosted services; nothing runs until
        // Host.StartAsync in OnStartup.
        Host = Microsoft.Extensions.Hosting.Host
            .CreateDefaultBuilder()
            .ConfigureServices((context, services) => { ConfigureServices(services); })
            .Build();
    }

    private void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(_master);
        // These RPC clients are created once here and registered as ready instances, not
        // constructed by the container.
        services.AddSingleton(RPC.GetClient<ISchedulerService>());
        services.AddSingleton(RPC.GetClient<ICacheMaster>());
        services.AddSingleton<SchedulerServiceReporterListener>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<SyncErrorsHandler>();
        services.AddSingleton<CacheClientRpcImplementation>();
        services.BindSingleton<ToastNotificationService, GuiToastNotificationService>();
        // The factory overload makes the host start and stop the same singleton that other
        // services receive, not a second copy; the cache worker below uses the same pattern.
        services.AddSingleton<ISchedulerStateController, SchedulerStateController>()
            .AddHostedService(s => s.GetService<ISchedulerStateController>());
        services.AddSingleton<CacheClientWorker>().AddHostedService(s => s.GetService<CacheClientWorker>());
        services.AddHostedService<MainThreadQueueWorker>();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Captured before the first await, while still on the UI thread, so code using AsyncUtil
        // can post back to it.
        AsyncUtil.SynchronizationContextUI = SynchronizationContext.Current;

        // If another scheduler GUI is found and focused, this instance shuts down without starting
        // the wrapper or the host.
        if (await ServiceDialogs.FocusAnySchedulerGui())
        {
            Current?.Shutdown();
            return;
        }

        await _service!.StartAsync();

        Current.Dispatcher.UnhandledException += DispatcherOnUnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        await Host.StartAsync();

        // Fire-and-forget on the thread pool, so startup does not wait for the projects list to
        // load.
        _ = Task.Run(() => RevisionControl.LoadProjectsListAsync());
        // Set after the host has started and before the main window is resolved and its XAML
        // loaded.
        DISource.Resolver = t => Host.Services.GetRequiredService(t);

        var cache = Host.Services.GetRequiredService<CacheClientWorker>();
        // Polls for up to 5 seconds until the cache reports healthy connections; a timeout is not
        // fatal here because EnsureCacheConnection rechecks and reports the failure.
        await WaitHelper.TryWaitUntil(() => cache.CheckConnections().IsOk, TimeSpan.FromSeconds(5));
        // Short-circuits: the cache check and its error dialog run only if the user is logged in.
        if (!await SharedGui.Scheduler.Helpers.ViewerHelper.EnsureUserLoggedInAsync() || !EnsureCacheConnection(cache))
        {
            Current?.Shutdown();
            return;
        }

        var mainWindow = Host.Services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        mainWindow.Show();

        // The window is always shown; --foreground additionally activates it.
        if (e.Args.Contains("--foreground"))
            mainWindow.Activate();

        Statistic.Init(120);
        base.OnStartup(e);
    }

    /// <summary>
    /// Marks every UI-thread exception as handled so the app keeps running; every exception except
    /// ArgumentNullException is logged and flushed at once.
    /// </summary>
    private static void DispatcherOnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (e.Exception is not ArgumentNullException)
        {
            Log.Write($"{nameof(DispatcherOnUnhandledException)}: {e.Exception}");
            Log.Flush();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Returns true on a healthy connection; otherwise shows the connection info in an error dialog
    /// and returns false, which makes startup shut down.
    /// </summary>
    private static bool EnsureCacheConnection(AbstractCacheWorker cache)
    {
        var conn = cache.CheckConnections();

        if (conn.IsOk)
            return true;

        ModalDialog.ShowError(PellaTia.Resources.Scheduler_ErrorOnAppStartUp, conn.info);
        return false;
    }

    /// <summary>
    /// Only logs and flushes; it does not call SetObserved.
    /// </summary>
    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Write($"{nameof(TaskScheduler_UnobservedTaskException)}: {e.Exception}");
        Log.Flush();
    }
    /// <summary>
    /// Because this is async void, unhooking the handlers and base.OnExit run only after the host
    /// stop completes.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        _service?.Dispose();

        await Host.StopAsync();
        Current.Dispatcher.UnhandledException -= DispatcherOnUnhandledException;
        TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;

        base.OnExit(e);
    }
}
