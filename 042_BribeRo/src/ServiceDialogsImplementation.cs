/*
 * Runs the scheduler's dialog service in this process: a popup with a timeout, and a modal
 * progress window for a running scheduler task. Building the class registers two numeric RPC
 * request handlers. Each handler deserializes its byte payload, calls the matching typed method on
 * the stored static instance and serializes the reply. Both typed methods first mark the GUI
 * master active and run host startup before showing their UI. Once the UI is done, each queues a
 * background task that switches to the UI context and exits the app with code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;

using amazon.lib;

using DorviLin;
using static DorviLin.RPC;

using vim;
using vim.Rpc.ServiceDialogs;
using vim.AppOp;
using ralveto;

using SharedGui;
using SharedGui.CustomControls;

using Scheduler.Gui.ProgressBar;

using ProgressBar = SharedGui.CustomControls.ProgressBar;
using MessageBox = SharedGui.CustomControls.MessageBox;
using Void = amazon.lib.Void;
using Result = DorviLin.RPC.Result;

namespace BribeRo
{
  public class ServiceDialogsImplementation : RpcService, IServiceDialogs
  {
    private const string LogBaseName = "scheduler_popup";
    /// <summary>
    /// Holds the first instance that called Register; the RPC handlers reach it through _nninstance
    /// rather than through the object the RPC layer was given.
    /// </summary>
    private static ServiceDialogsImplementation _instance;
    /// <summary>
    /// Registration happens here, so both handlers are live as soon as the first instance is
    /// constructed.
    /// </summary>
    internal ServiceDialogsImplementation(AppShareGUIMaster appShareGUIMaster)
    {
      THIS = appShareGUIMaster;
      this.Register();
    }
    public AppShareGUIMaster THIS { get; set; }

    public async Task<(Result, PopupWithTimeoutResponse)> RequestPopupWithTimeout(
     AppCommon from,AppCommon to,
     Context context,OpenPopupWithTimeoutArgs request)
    {
      this.InitializeServiceGUI(ExportType.SchedulerPopup);
      // Waits until the popup reports its status; the caller's cancellation token is passed along
      // so a cancelled request can end the wait.
      PopupWithTimeoutStatus popupWithTimeoutStatus = await AppShareGUIMaster.showPopupWithTimeout(request, context.CancellationToken);
      // Not awaited: the response below is returned at once, while the exit runs on the UI context
      // only after a 10-second delay.
      _ = Task.Run(async () =>
      {
        await Task.Delay(TimeSpan.FromSeconds(10));
        Log.Write("Process was cancelled after popup result");
        await AsyncUtil.SynchronizationContextUI;
        App.OpAppExit(0);
      });
      return (Result.Success, new PopupWithTimeoutResponse { Status = popupWithTimeoutStatus});
    }

    private void InitializeServiceGUI(ExportType schedulerPopup)
    {
        THIS.active = true;
        App.THIS.HostStartup(LogBaseName, true, true);
    }

    public async Task<(Result, Void)> RequestSchedulerTaskProgress(AppCommon from,AppCommon to,Context context,IProgressReporter progressReporter, TaskRunInfo taskRunInfo)
    {
      this.InitializeServiceGUI(ExportType.SchedulerProgress);
      // A reporter from the mediator is attached to the task, so scheduler progress updates reach
      // the view model that the window subscribes to. The mediator is disposed when this method
      // returns.
      var scheduler = RPC.GetClient<ISchedulerService>();
      var progress = new ProgressPresenterViewModel();
      using var m = new ProgressMediator(progress);
      var reporter = m.CreateReporter();
      scheduler.RequestAttachToTask(to,to,context,reporter,null);
      // Completes only when the progress window closes. The cancel action asks the scheduler to
      // cancel the same task, using the same reporter.
      await ShowProgressAssync(progress, taskRunInfo, context.CancellationToken, obj => { RPC.GetClient<ISchedulerService>().RequestCancelTask(to,to,context,reporter,String.Empty); });
      // Unlike the popup path, the exit is queued with no delay once the window has closed.
      _ = Task.Run(async () =>
      {
        Log.Write("Progress was closed");
        await AsyncUtil.SynchronizationContextUI;
        App.OpAppExit(0);
      });
      return (Result.Success, new Void());
    }

    internal static async Task ShowProgressAssync(ProgressPresenterViewModel progress, TaskRunInfo taskRunInfo, System.Threading.CancellationToken cancellationToken, Action<object> cancelTaskAction)
    {
      // An already cancelled request shows nothing; otherwise the returned task completes only
      // when the modal window closes.
      if (cancellationToken.IsCancellationRequested)
        return;

      // Measures from the moment the window is prepared until the user confirms cancellation; the
      // elapsed seconds are sent as the TaskDuration statistic.
      Stopwatch durationStopWatch = new Stopwatch();
      durationStopWatch.Start();

      await AsyncUtil.SynchronizationContextUI;
      string str;
      // Export messages include the CAD public id. Any task type not listed gets an empty warning
      // message.
      switch (taskRunInfo.TaskType)
      {
        case "Export":
          str = string.Format(PellaTia.Resources.Scheduler_ProgressPopup_ExportMessage, taskRunInfo.CadPublicId);
          break;
        case "Import":
          str = PellaTia.Resources.Scheduler_ProgressPopup_ImportMessage;
          break;
        case "ClashDetection":
          str = PellaTia.Resources.Scheduler_ProgressPopup_ClashDetectionMessage;
          break;
        default:
          str = string.Empty;
          break;
      }
      MessageBox messageBox = new MessageBox {
                            Content = str,
                            Level = MessageLevel.Warning
      };

      // The starting value and message come from the view model's current state; later changes
      // arrive through the two handlers below.
      ProgressBar progressBar = new ProgressBar
      {
        Style = System.Windows.Application.Current.FindResource("ProgressBar.Standalone") as System.Windows.Style,
        Value = progress.Progress,
        Message = progress.LocalizedInformation
      };
      StackPanel innerContent = new StackPanel();
      innerContent.Children.Add(progressBar);
      innerContent.Children.Add(messageBox);
      progress.ProgressChanged += async delegate(float f)
      {
        await AsyncUtil.SynchronizationContextUI;
        // Progress arrives as a fraction and is shown as a percentage, e.g. 0.5 becomes 50.
        progressBar.Value = (int) (f * 100f);
      };
      progress.MessageChanged += async delegate(string m)
      {
        await AsyncUtil.SynchronizationContextUI;
        progressBar.Message = m;
      };

      System.Windows.Media.Imaging.BitmapImage windowIcon = System.Windows.Application.Current.FindResource("EvvirelSchedulerIcon") as System.Windows.Media.Imaging.BitmapImage;
      var window = new ModalDialog {
        Title = PellaTia.Resources.Scheduler_ProgressPopup_Title,
        InnerContent = (object) innerContent,
        Width = 600.0,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
        MessageLevel = MessageLevel.Success,
        ButtonsType = ModalDialogButtons.Proceed,
        ProceedButtonContent = PellaTia.Resources.Scheduler_ProgressPopup_CancelTask,
        KeepingDialog = true,
        Topmost = ralveto.Utils.Debug.Topmost,
        ShowInTaskbar = true,
        CanMinimize = true,
        Icon = windowIcon,
      };

      // The proceed button is labelled as "cancel task". Clicking it opens a confirmation dialog
      // owned by the progress window, and that dialog's proceed command runs cancelTaskAction.
      window.ProceedCommand.Executing += async (a, b) =>
      {
        await AsyncUtil.SynchronizationContextUI;
        var confirmed = new ModalDialog(
              new SharedGui.Commands.Command(cancelTaskAction),
              null) {
              Title = PellaTia.Resources.Scheduler_CancellationTaskDialog_Title,
              InnerContent = string.Format(PellaTia.Resources.Scheduler_CancellationTaskDialog_Message, taskRunInfo.TaskName, taskRunInfo.ProjectName),
              ProceedButtonContent = PellaTia.Resources.Scheduler_CancellationTaskDialog_CancelTaskButton,
              CancelButtonContent = PellaTia.Resources.Scheduler_CancellationTaskDialog_KeepTaskButton,
              ButtonsType = ModalDialogButtons.OkCancel,
              ShowInTaskbar = true,
              Owner = window,
              Icon = windowIcon,
          }.ShowDialog();

        // ShowDialog returns a nullable bool, so both false and null (dialog dismissed) take the
        // else branch. The progress window then stays open and ClosePopup is recorded.
        if (confirmed is true)
        {
          amazon.lib.Statistic.Add(StatActionType.CancelTask, builder => builder.WithProperty("userOption", "CancelTask"));
          durationStopWatch.Stop();
          amazon.lib.Statistic.Add(StatActionType.TaskDuration, builder =>
              builder
              .WithProperty("taskType", taskRunInfo.TaskType)
              .WithProperty("taskDuration", durationStopWatch.Elapsed.TotalSeconds)
              .WithProperty("source", "SchedulerPopup")
            );
          window.Close();
        }
        else
        {
          amazon.lib.Statistic.Add(StatActionType.CancelTask, builder => builder.WithProperty("userOption", "ClosePopup"));
          return;
        }
      };
      // The callback may run on any thread, so the close is marshalled to the dispatcher. Closing
      // ends ShowDialog, which lets this method finish.
      cancellationToken.Register(() => System.Windows.Application.Current.Dispatcher.Invoke(window.Close));
      window.ShowDialog();
    }

    /// <summary>
    /// A null payload is passed on as null arguments. A null response is returned as null bytes.
    /// </summary>
    public async Task<(Result, byte[])> Request5578927607628725619(AppCommon app,AppCommon source,Context ctx,IProgressReporter pr,byte[] bytes_arg,IAsyncEnumerable<byte[]> bytes_enumerable)
    {
      OpenPopupWithTimeoutArgs arg_arg = null;
      if(bytes_arg != null)
      {
        arg_arg = OpenPopupWithTimeoutArgs.Deserialize(bytes_arg);
      }
      // Dispatches through the registered instance, which is not necessarily this object.
      var result = await (_nninstance as IServiceDialogs).RequestPopupWithTimeout(app,source,ctx,arg_arg).ConfigureAwait(false);
      byte[] res_bytes = null;
      if(result.Item2 != null) res_bytes = PopupWithTimeoutResponse.SerializeToBytes(result.Item2);
      return (result.Item1,res_bytes);
    }

    public async Task<(Result, byte[])> Request15170877406314354393(AppCommon app,AppCommon source,Context ctx,IProgressReporter pr,byte[] bytes_arg,IAsyncEnumerable<byte[]> bytes_enumerable)
    {
      // Without a payload the task info stays default. The caller's reporter pr is forwarded as
      // the progress reporter.
      TaskRunInfo arg_arg = default;
      if(bytes_arg != null)
      {
        arg_arg = TaskRunInfo.Deserialize(bytes_arg);
      }
      var result = await (_nninstance as IServiceDialogs).RequestSchedulerTaskProgress(app,source,ctx,pr,arg_arg).ConfigureAwait(false);
      return (result.Item1,Void.SerializeToBytes(result.Item2));
    }

    public void Register()
    {
      // Returns without taking the lock once an instance exists, so later instances never replace
      // the first or register again.
      if (_instance is not null)
        return;
      lock (Mutex)
      {
        _instance = this;
        RPC.RegisterRequestService(5578927607628725619, new RpcRequest(_instance.Request5578927607628725619));
        RPC.RegisterRequestService(15170877406314354393, new RpcRequest(_instance.Request15170877406314354393));
      }
    }

    /// <summary>
    /// Throws if any handler runs before an instance has been registered.
    /// </summary>
    private static ServiceDialogsImplementation _nninstance => _instance ?? throw new NullReferenceException();
  }
}
