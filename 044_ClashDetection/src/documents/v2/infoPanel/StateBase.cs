using System.Collections.Generic;

namespace documents.v2.infoPanel
{
    /// <summary>
    /// Base for info panel states; each state redraws the shared panel view for the current set of
    /// document nodes.
    /// </summary>
    public abstract class StateBase : StateMachineStateBase
    {
        protected DocumentsInfoPanelView view;

        public abstract void Refresh(IReadOnlyList<DocumentNode> nodes);

        // the panel view state the state shows (SheetsState overrides it; None and Common declare their own)
        public virtual DocumentsInfoPanelView.ViewState State => DocumentsInfoPanelView.ViewState.None;

        public StateBase(DocumentsInfoPanelView view)
        {
            this.view = view;
        }
    }
}
