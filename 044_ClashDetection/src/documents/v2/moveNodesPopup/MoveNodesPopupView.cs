/*
 * Exposes the popup's OK button, folder tree and create-folder button to MoveNodesPopup.
 */
using ClashDetection.GroupingPopupComponents;
using ui7;
using UnityEngine.UI;

namespace documents.v2.moveNodesPopup
{
    public class MoveNodesPopupView : PopupBaseView
    {
        public StyledButton ButtonOkAsStyled;
        public MoveDocumentsTreeView TreeView;
        public Button CreateFolderButton;
    }
}
