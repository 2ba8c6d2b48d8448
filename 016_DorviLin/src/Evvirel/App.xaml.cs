/*
 * Starts and stops a standalone WPF process. OnStartup records the UI synchronization context,
 * switches to explicit shutdown, initializes the locale, hooks global exception handlers, sets the
 * host identity and the log, and then creates AppWelraRioMaster from the command-line arguments.
 * OnExit tears these down in reverse. Both exception handlers log and flush at once, then queue an
 * error report, with the full log appended, on the dispatcher.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Threading;
using PellaTia;
using DorviLin;
using amazon.lib;
using System.Threading.Tasks;
using ralveto;
using vim;
using vim.AppOp;
using static ralveto.Utils;

namespace Evvirel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", msg);
            Log.Flush();
            // Marking the exception handled keeps the application running after the failure.
            e.Handled = true;
            // The report goes through the dispatcher queue so that this handler returns quickly;
            // the full log is read when the report is sent.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() => { msg += Log.FullLog(); ExceptionSubmit.Send( ExceptionSubmit.MakeSubjectString( "WelraRio", false ), msg, null, null, null, false ); } )
            );
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            var msg = $"{e.Exception}";
            Log.Write("TaskScheduler_UnobservedTaskException: {0}", msg);
            Log.Flush();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() => { msg += Log.FullLog(); ExceptionSubmit.Send( ExceptionSubmit.MakeSubjectString( "WelraRio", false ), msg, null, null, null, false ); } )
            );
        }
        protected override void OnStartup( StartupEventArgs e )
        {
	        // Runs first so that AsyncUtil has the UI context before anything below can use it.
	        AsyncUtil.SynchronizationContextUI = System.Threading.SynchronizationContext.Current;
			
            // The process does not end when windows close; only an explicit Shutdown call ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Languages.InitLocale();

            Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            
            HostApp.set(HostApp.Runtime.Standalone, HostApp.Id.RVTBuilder);
			
            LogHelper.InitializeLog( "ExportHandler" );
            
            // Created last, after logging and the exception handlers are in place.
            AppWelraRioMaster.Instance = new AppWelraRioMaster( e.Args );
        }


        protected override void OnExit( ExitEventArgs e )
        {
            // The master's exit logic runs before the log is closed, so its messages can still be
            // written.
            AppWelraRioMaster.Instance.OnExit();
            LogHelper.CloseLog();
            
            Dispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
		}
	}
}
