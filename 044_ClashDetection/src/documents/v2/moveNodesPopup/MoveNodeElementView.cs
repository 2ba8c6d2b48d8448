/*
 * Row view for a folder in the move tree, holding the rename field and both folder icons; passive
 * rows are made non-interactable.
 */
using documents.v2.common;
using ui6.treeView;
using UnityEngine;

namespace documents.v2.moveNodesPopup
{
    public class MoveNodeElementView : ElementView
    {
        public NodeRenameField RenameField;
        public Sprite DefaultFolderIcon;
        public Sprite EmptyFolderIcon;

        public void SetIsPassive(bool value)
        {
            interactableBehaviour.SetInteractable(!value);
        }
    }
}
