using System;
using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Windows.Threading;
using amazon.lib;
using vim;
using static ralveto.Utils;
using Evvirel;
using ralveto;

namespace Import12d;

public class App : System.Windows.Application
{
    public Importer importer;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += Dispatcher_UnhandledException;

        Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

        HostApp.set(HostApp.Runtime.PC, HostApp.Id.Import12d);

        LogHelper.InitializeLog("Import 12d", null, null, System.Windows.Forms.Application.ExecutablePath);

        DorviLin.SLog.Write("Import12d plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

        DorviLin.ServiceClient.Singleton.Init(new DorviLin.AppMaster(), DorviLin.ServiceClient.NewAppMirror);
        DorviLin.ServiceClient.Singleton.Begin(30);

        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            if (DorviLin.ServiceClient.Singleton.WaitConnect())
            {
                importer = new Importer(e.Args);
            }
            else
            {
                DoExit(-1); // Exit without reporting
            }
        }));
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        DorviLin.ServiceClient.Singleton.End();
    }

    void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var msg = e.Exception.ToString();
        Log.Write("Dispatcher_UnhandledException: {0}", msg);
        Log.Flush();

        e.Handled = true;
        vim.MainThreadActions.Add(() =>
        {
            msg += Log.FullLog(0);
            var user = GlobalConfig.DeviceId;
            ExceptionSubmit.Send("Import12XML UnhandledException", msg, "editor", "1.0", user);
        });
    }


    public void DoExit(int exitCode)
    {
        Shutdown(exitCode); // Do not report again
    }

    [System.STAThread]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    public static void Main()
    {
        var app = new App();
        app.Run();
    }
}
