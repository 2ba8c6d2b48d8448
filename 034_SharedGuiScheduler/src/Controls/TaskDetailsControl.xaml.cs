/*
 * Handles two tasks for the task details view. When an export model is being unlinked, it builds a
 * confirmation text from the task, project and model details and shows it in a modal dialog; the
 * source model is unlinked only if the user confirms. BringErrorsIntoView scrolls to the first
 * visible element that has a validation error, but only when the view model reports the details as
 * invalid.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PellaTia;
using SharedGui.Commands;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class TaskDetailsControl : UserControl
{
    public TaskDetailsControl()
    {
        InitializeComponent();
    }

    private TaskDetailsViewModel ViewModel => DataContext as TaskDetailsViewModel;

    private void ExportModelControl_OnUnlinking(object sender, System.EventArgs e)
    {
        if (ViewModel?.ExportModelVm is null)
        {
            return;
        }

        var taskName = ViewModel.TaskHeaderVm.TaskName;
        var projectName = ViewModel.TaskHeaderVm.EvvirelProjectName;
        // The model name falls back to an empty string, while the CAD family may stay null;
        // string.Format renders a null argument as empty text.
        var modelName = ViewModel.ExportModelVm.SourceModel?.ModelName ?? string.Empty;
        var cadFamily = ViewModel.ExportModelVm.SourceModel?.CadFamily;
        // With no project name, the three-argument message is used; otherwise the project name is
        // inserted as the second argument of the four-argument message.
        var confirmationMessage = string.IsNullOrEmpty(projectName)
            ? string.Format(PellaTia.Resources.Scheduler_ExportModel_EmptyProjectUnlink_ApproveMessage, taskName, modelName, cadFamily)
            : string.Format(PellaTia.Resources.Scheduler_ExportModel_Unlink_ApproveMessage, taskName, projectName, modelName, cadFamily);
        
        var window = new ModalDialog(
            proceed: null,
            cancel: null)
        {
            Title = PellaTia.Resources.Scheduler_SourceModels_UnlinkMessageTitle,
            InnerContent = confirmationMessage
        };

        // The dialog returns a nullable result, so only an explicit true unlinks; false or null
        // leaves the model linked.
        if (window.ShowDialogWithOverlay() == true)
        {   
            ViewModel.ExportModelVm.UnlinkSourceModel();
        }
    }

    public void BringErrorsIntoView()
    {
        // A null view model or a valid one both mean there is nothing to scroll to.
        if (ViewModel?.IsValid() ?? true)
        {
            return;
        }
        
        // Takes the first element in visual-tree order that both has a validation error and is
        // visible.
        var error = this.FindVisualChildren<FrameworkElement>()
            .FirstOrDefault(e => Validation.GetHasError(e) && e.IsVisible);

        // For the custom MessageBox control, its visual parent is brought into view instead of the
        // box itself.
        if (error is SharedGui.CustomControls.MessageBox)
        {
            var parentControl = error.FindVisualParent<FrameworkElement>();
            parentControl?.BringIntoView();
            return;
        }
        
        error?.BringIntoView();
    }
}
