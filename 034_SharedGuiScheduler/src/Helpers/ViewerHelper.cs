/*
 * Checks that the user is logged in and, if not or if asked to, offers to open the viewer so the
 * user can sign in there.
 */
using System.Threading.Tasks;
using System.Windows;
using Scheduler.Library.Wrappers;
using DorviLin;
using ralveto;
using vim;
using vim.AppOp;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using Library = Scheduler.Library;

namespace SharedGui.Scheduler.Helpers;

public static class ViewerHelper
{
  /// <summary>
  /// Ensures that the user is logged in asynchronously. If the user is not logged in, a dialog is shown to prompt the user to login. 
  /// </summary>
  public static async Task<bool> EnsureUserLoggedInAsync(bool forceAsk = false)
  {
    if (!forceAsk && UserInfo.IsLogin) {
      return true;
    }

    // Switches to the UI synchronization context before showing the dialog.
    await AsyncUtil.SynchronizationContextUI;

    if (!ShowDialogWithOpenViewer()) {
      return false;
    }

    // A string result is treated as an error message and shown; any other result is ignored.
    var openResult = await Library.Wrappers.ViewerHelper.LaunchViewerWithoutProjectAsync(ServiceClient.Singleton.appMaster) as string;
    if (openResult is not null) {
      ModalDialog.ShowError(PellaTia.Resources.Error, openResult);
    }

    // True is returned only on the early path; after the prompt, even a successful launch reports
    // false.
    return false;
  }

  private static bool ShowDialogWithOpenViewer(MessageLevel level = MessageLevel.Info)
  {
    var questionDialog = new ModalDialog();
    questionDialog.Title = PellaTia.Resources.Scheduler_SingToEvvirelTitle;
    questionDialog.InnerContent = PellaTia.Resources.Scheduler_SingToEvvirelBody;
    questionDialog.MessageLevel = level;
    questionDialog.ButtonsType = ModalDialogButtons.OkCancel;
    questionDialog.ProceedButtonContent = PellaTia.Resources.Scheduler_OpenViewerButton;
    return questionDialog.ShowDialogWithOverlay(false).GetValueOrDefault();
  }
}
