/*
 * Implements IMode by toggling one panel. Activate marks the panel controller active, refreshes
 * its caption and shows its GameObject, while Close clears the flag and hides it. Window state
 * changes are ignored.
 */
using System.Linq;
using ClashDetection.IssueAutomation;

namespace ClashDetection
{
    public class NoEvvirelPlusMode : IMode
    {
        public struct Context
        {
            public NoEvvirelPlusPanelController PanelController;
        }

        public void Activate()
        {
            context.PanelController.SetIsActive(true);
            context.PanelController.RefreshCaption();
            context.PanelController.gameObject.SetActive(true);
        }

        public void Close()
        {
            context.PanelController.SetIsActive(false);
            context.PanelController.gameObject.SetActive(false);
        }

        public void WindowChangedStateHandler(ClashDetectionWindowController.eWindowState from, ClashDetectionWindowController.eWindowState to)
        {
        }

        /// <summary>
        /// Copied in at construction; PanelController must be set before Activate or Close is
        /// called.
        /// </summary>
        NoEvvirelPlusMode.Context context;
        public NoEvvirelPlusMode(NoEvvirelPlusMode.Context context)
        {
            this.context = context;
        }
    }
}
