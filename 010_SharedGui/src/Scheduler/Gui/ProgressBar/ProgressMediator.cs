using System;
using vim.AppOp;

namespace Scheduler.Gui.ProgressBar
{
    /// <summary>
    /// Public class used for updating properties of the progress bar window
    /// </summary>
    public class ProgressMediator : ProgressMiddleBase
    {
        /// <summary>
        /// Only the fields flagged in report.changed are copied to the window, so unflagged
        /// properties keep whatever the window last showed.
        /// </summary>
        protected override void GuiProgressReport(IProgressPresenter progressPresenter, State report)
        {
            // Updating gui progress bar
            if ((report.changed & State.ChangedEnum.Progress) != 0)
            {
                // Update the gui progress
                progressGui.Progress = report.progress;
            }

            // Filling in the operation name
            if ((report.changed & State.ChangedEnum.OperationName) != 0)
            {
                progressGui.LocalizedOperationName = report.operationName;
            }

            // Filling in the information
            if ((report.changed & State.ChangedEnum.Information) != 0)
            {
                progressGui.LocalizedInformation = report.information;
            }
        }

        public ProgressMediator(IProgressPresenter progressGui, bool useSwitchContext = true) : base(progressGui, useSwitchContext)
        {
        }
    }
}
