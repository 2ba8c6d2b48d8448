using static amazon.lib.Box;
using System;
using System.Collections.Generic;

namespace cde.treetrace
{
    /// <summary>
    /// Путь дерева для биндингов Box
    /// </summary>
    public class ConnectBoxPathBuilder : ITreeTracePathBuilder
    {
        /// <summary>
        /// Never raised to outside listeners: the constructor invokes it before anyone can
        /// subscribe.
        /// </summary>
        public event Action OnRefresh;
        private Folder currentFolder;
        private BoxRootElement boxElement;
        private List<BoxFolderElement> folderElements;
        public ConnectBoxPathBuilder(Folder currentFolder)
        {
            this.currentFolder = currentFolder;
            // A root without a shortcut gets an empty title, the navigation form.
            this.boxElement = new BoxRootElement(null);
            folderElements = new List<BoxFolderElement>();
            OnRefresh?.Invoke();
        }

        /// <remarks>
        /// В случае биндинга Box мы имеем полный список папок от корня в некоторых случаях, поэтому мы имеем возможность не только отобразить историю,
        /// а отобразить полный, но сильно свернутый путь вместе с корнем.
        /// </remarks>
        private void BuildNaiveFoldersList()
        {
            BoxFolderElement folderElement;

            // Entry i is added with entry i-1 as its parent, so entry 0 only serves as the parent
            // of entry 1 and is never added itself, e.g. entries [0, A, B] give A(parent 0) and
            // B(parent A).
            if (currentFolder.path_collection != null && currentFolder.path_collection.entries.Count > 0)
            {
                for (int i = 1; i < currentFolder.path_collection.entries.Count; i++)
                {
                    var item = currentFolder.path_collection.entries[i - 1];
                    folderElement =
                        new BoxFolderElement(currentFolder.path_collection.entries[i], item.id);
                    folderElements.Add(folderElement);
                }
            }

            // Id "0" is treated as the root, which boxElement already represents, so it is not
            // added a second time.
            if (currentFolder.id != "0")
            {
                folderElement = new BoxFolderElement (currentFolder, currentFolder.parent?.id);
                folderElements.Add(folderElement);
            }
        }

        public void Clear()
        {
            folderElements.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
        
        public PathBuilderElements GetElements()
        {
            // The list is rebuilt from scratch on every call; without the Clear, repeated calls
            // would duplicate folders.
            Clear();
            BuildNaiveFoldersList();
            return new PathBuilderElements(
                null,
                boxElement, 
                folderElements);
        }
    }
}
