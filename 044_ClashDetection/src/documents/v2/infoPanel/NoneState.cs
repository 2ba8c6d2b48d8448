/*
 * Switches the info panel to its None view on Start and ignores selection refreshes. State is
 * virtual, so a subclass can select another view.
 */
using System.Collections.Generic;

namespace documents.v2.infoPanel
{
    public class NoneState : StateBase
    {
        public virtual DocumentsInfoPanelView.ViewState State => DocumentsInfoPanelView.ViewState.None;
        
        public NoneState(DocumentsInfoPanelView view) : base(view)
        {
        }

        public override void Start()
        {
            view.SetState(State);
        }

        public override void End()
        {
        }

        public override void Refresh(IReadOnlyList<DocumentNode> nodes)
        {
        }
    }
}
