/*
 * Fills the common info view for a selection. One node is shown by name with its sheet count.
 * Several nodes are summarised by a combined state, the item count and the summed sheet count.
 */
using System.Collections.Generic;
using aux;

namespace documents.v2.infoPanel
{
    public class CommonState : StateBase
    {
        public virtual DocumentsInfoPanelView.ViewState State => DocumentsInfoPanelView.ViewState.Common;
        
        public CommonState(DocumentsInfoPanelView view) : base(view)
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
            // Any single node takes the folder layout, whether or not it is a folder.
            if (nodes.Count == 1)
            {
                view.CommonView.RefreshAsFolder(nodes[0].Name, nodes[0].GetSheetsCount());
                return;
            }
            
            bool hasFile = false;
            // Stays true when no folder has children, including when the selection holds no
            // folders at all.
            bool allFoldersEmpty = true;
            var sheetsCount = 0;

            foreach (var node in nodes)
            {
                sheetsCount += node.GetSheetsCount();
                if (!node.IsFolder)
                {
                    hasFile = true;
                    continue;
                }

                if (!node.Children.IsNullOrEmpty())
                    allFoldersEmpty = false;
            }
            
            
            // Example: two files and no folders give hasFile true and allFoldersEmpty true, so the
            // state is EmptyFoldersAndFiles. An empty list gives OnlyEmptyFolders with both counts
            // 0.
            view.CommonView.RefreshAsMulti(GetState(hasFile, allFoldersEmpty), nodes.Count, sheetsCount);
        }

        private static CommonView.State GetState(bool hasFile, bool allFoldersEmpty)
        {
            CommonView.State state;
            if (!hasFile)
                state = allFoldersEmpty ? CommonView.State.OnlyEmptyFolders : CommonView.State.OnlyFolders;
            else
                state = allFoldersEmpty ? CommonView.State.EmptyFoldersAndFiles : CommonView.State.FoldersAndFiles;
            return state;
        }
    }
}
