/*
 * Keeps a tree of document nodes in step with the project's document events. Added, removed,
 * changed and closed document lists arrive through the handlers registered in Subscribe. Each
 * document is placed, moved or deleted under catalog nodes that are found or created from its
 * path. Subclasses supply the node factories through the Build overloads. Lookups go either by
 * UUID, searching from Root, or by a list of titles along the catalog path. After a batch,
 * affected parents are reordered and OnHierarchyWasChanged fires once, while removed nodes are
 * reported through OnNodesWereDeleted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;

namespace documents
{
    public abstract class DocumentsManager
    {
        private DocumentNode _root;

        /// <summary>
        /// Subclass factory for fake folder nodes from a full title path.
        /// </summary>
        internal abstract FakeCatalogNode CreateFakeFolderNode(List<string> fullPath);

        /// <summary>
        /// Node factories supplied by subclasses: by type alone for the root, by type and title for
        /// new catalogs in FindOrCreateCatalog, and by type and document in Add, where the result
        /// may be a FakeCatalogNode.
        /// </summary>
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type);
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type, string title);
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type, IDocument rawData);

        public DocumentNode Root
        {
            get => _root;
            // Raises OnHierarchyWasChanged only when a different root instance is assigned.
            private set
            {
                if (_root != value)
                {
                    _root = value;
                    FireOnWasChanged();
                }
            }
        }

        public event Action OnHierarchyWasChanged;
        /// <summary>
        /// Receives the collection of nodes removed, as returned by DeleteChild or OptimizeTree.
        /// </summary>
        public event Action<ICollection<DocumentNode>> OnNodesWereDeleted;
        protected void FireOnWasChanged() { OnHierarchyWasChanged?.Invoke(); }

        protected void FireOnWasDeleted(ICollection<DocumentNode> nodes) { OnNodesWereDeleted?.Invoke(nodes); }


        /// <summary>
        /// Reset calls the abstract Build here, so a subclass's Build runs before the subclass
        /// constructor body and must not rely on fields that body sets.
        /// </summary>
        public DocumentsManager() => Reset();

        /// <summary>
        /// Does nothing if no ProjectManager instance exists yet, so the tree then gets no events;
        /// calling it twice registers each handler twice.
        /// </summary>
        public virtual void Subscribe()
        {
            if (ProjectManager.Instance == null) return;
            ProjectManager.Instance.Prj4_AddedDocuments += AddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments += RemoveDocuments;
            ProjectManager.Instance.Prj4_ChangedDocuments += ChangeDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments += CloseDocuments;
        }

        public virtual void Unsubscribe()
        {
            if (ProjectManager.Instance == null) return;
            ProjectManager.Instance.Prj4_AddedDocuments -= AddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments -= RemoveDocuments;
            ProjectManager.Instance.Prj4_ChangedDocuments -= ChangeDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments -= CloseDocuments;
        }

        /// <summary>
        /// Clears only the hierarchy-change subscribers; OnNodesWereDeleted listeners stay
        /// attached.
        /// </summary>
        public virtual void ResetEvents()
        {
            OnHierarchyWasChanged = null;
        }

        /// <summary>
        /// Replaces the whole tree with a fresh, empty root node.
        /// </summary>
        public virtual void Reset()
        {
            Root = Build(DocumentNodeTypeEnum.Root);
        }

        /// <summary>
        /// Depth-first search by document UUID. Catalog and Item nodes match only on their
        /// document's UUID and their children are never visited. Other node types, such as the
        /// root, match on Id, and then their children are searched in order and the first hit is
        /// returned.
        /// </summary>
        protected DocumentNode Find(string id, INode root)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!(root is DocumentNode node)) return null;

            switch (node.NodeType)
            {
                case DocumentNodeTypeEnum.Catalog:
                case DocumentNodeTypeEnum.Item:
                    return node.Document == null || node.Document.UUID != id ? null : node;
            }

            if (node.Id == id) return node;
            if (node.ChildrenCount == 0) return null;
            for (int i = 0; i < node.ChildrenCount; i++)
            {
                var child = root.GetChild(i);
                var find = Find(id, child);
                if (find != null) return find;
            }

            return null;
        }

        /// <summary>
        /// Resolves the catalog for fullPath and creates any missing trailing catalogs.
        /// FindExistCatalog reports in index the first title with no match, or -1 when all exist or
        /// the path is empty. From there one new catalog is built per title and chained. For
        /// example, path [A, B, C] with only A existing gives index 1, so B is created under A and
        /// C under B.
        /// </summary>
        protected virtual CatalogNode FindOrCreateCatalog(List<string> fullPath, FakeCatalogNode fakeCatalog)
        {
            var index = -1;
            var catalog = FindExistCatalog(fullPath, out index);
            if (index == -1) return catalog;
            while (index < fullPath.Count)
            {
                var title = fullPath[index];
                var newCatalog = Build(DocumentNodeTypeEnum.Catalog, title) as CatalogNode;
                // Only the deepest new catalog receives fakeCatalog and is inserted at its order,
                // with -1 when there is none. Intermediate catalogs are appended, and then their
                // parent is reordered.
                if (index == fullPath.Count-1)
                {
                    if(fakeCatalog != null)
                        newCatalog.AddChild(fakeCatalog, -1);
                    catalog.AddChild(newCatalog, fakeCatalog?.Order ?? -1);
                }
                else
                {
                    catalog.AddChild(newCatalog, -1);
                    catalog.ReorderChildrenContainer();
                }
                

                catalog = newCatalog;
                index++;
            }

            return catalog;
        }

        /// <summary>
        /// Walks down from Root, matching each title against direct CatalogNode children, where the
        /// first match wins. Returns the deepest catalog reached, with index set to the first title
        /// not found, or -1 if all matched. Example: for [A, X], where A has no X child, it returns
        /// A with index 1.
        /// </summary>
        protected CatalogNode FindExistCatalog(List<string> fullPath, out int index)
        {
            var catalog = Root as CatalogNode;
            index = (fullPath == null || fullPath.Count == 0) ? -1 : 0;
            if (catalog == null || index == -1) return catalog;
            while (index < fullPath.Count)
            {
                var title = fullPath[index];
                CatalogNode nextCatalog = null;
                for (int i = 0; i < catalog.ChildrenCount; i++)
                {
                    if (!(catalog.GetChild(i) is CatalogNode child)) continue;
                    if (child.Title != title) continue;
                    nextCatalog = child;
                    break;
                }

                if (nextCatalog == null) return catalog;
                catalog = nextCatalog;
                index++;
            }

            index = -1;
            return catalog;
        }

        /// <summary>
        /// Finds a node by its title path, starting among the root's children; the last title may
        /// name a catalog or an item.
        /// </summary>
        protected DocumentNode Find(IReadOnlyList<string> fullPath)
        {
            return Find(fullPath, Root as CatalogNode, 0);
        }

        /// <summary>
        /// A child matching fullPath[index] is returned if it is the last title, searched into if
        /// it is a catalog, and otherwise gives null.
        /// </summary>
        protected DocumentNode Find(IReadOnlyList<string> fullPath, CatalogNode parent, int index)
        {
            if (parent == null || index >= fullPath?.Count) return null;

            var title = fullPath[index];
            var isLast = index == fullPath.Count - 1;

            for (var i = 0; i < parent.ChildrenCount; i++)
            {
                var child = parent.GetChild(i) as DocumentNode;
                if (!string.Equals(child?.Title, title)) continue;

                if (isLast) return child;

                if (!(child is CatalogNode catalog)) return null;

                return Find(fullPath, catalog, index + 1);
            }

            // If the title is not found, later titles are tried against the same parent. For
            // example, with [A, B] and no A but a B under parent, B is returned.
            index++;
            while (index < fullPath.Count)
            {
                title = fullPath[index];
                isLast = index == fullPath.Count - 1;
                for (var i = 0; i < parent.ChildrenCount; i++)
                {
                    var child = parent.GetChild(i) as DocumentNode;
                    if (!string.Equals(child?.Title, title)) continue;
                    if (isLast) return child;

                    if (!(child is CatalogNode catalog)) return null;

                    return Find(fullPath, catalog, index + 1);
                }

                index++;
            }

            return null;
        }

        /// <summary>
        /// Skips documents whose UUID is already in the tree, so repeated add events do not
        /// duplicate nodes. Reordering waits until all nodes are inserted.
        /// </summary>
        private void AddDocuments(List<IDocument> documents)
        {
            if (documents == null) return;
            List<DocumentNode> addedNodes = new List<DocumentNode>();
            foreach (var doc in documents)
            {
                if (doc == null) continue;
                var find = Find(doc.UUID, Root);
                if (find != null) continue;
                var newNode = Add(doc);
                if(newNode != null)
                    addedNodes.Add(newNode);
            }

            if (addedNodes.Count > 0)
            {
                foreach (var addedNode in addedNodes)
                {
                    var parentCatalog = addedNode.Parent as CatalogNode;
                    parentCatalog.ReorderChildrenContainer();
                    // For a fake catalog, the grandparent is reordered too, because the catalog
                    // that holds it sits there.
                    if (addedNode.NodeType == DocumentNodeTypeEnum.FakeCatalog)
                    {
                        var parent = parentCatalog.Parent as CatalogNode;
                        parent.ReorderChildrenContainer();
                    }
                }
                // Fires once per batch, not once per document.
                FireOnWasChanged();
            }
        }

        /// <summary>
        /// Fires one hierarchy change if anything was removed; each removal has already reported
        /// its own deleted nodes.
        /// </summary>
        private void RemoveDocuments(List<IDocument> documents)
        {
            bool wasChanged = false;
            foreach (var doc in documents)
            {
                if(Remove(doc))
                    wasChanged = true;
            }
            if (wasChanged)
                FireOnWasChanged();
        }

        /// <summary>
        /// Follows the same batch pattern as AddDocuments: apply every change, reorder the affected
        /// parents, then fire one change event.
        /// </summary>
        protected virtual void ChangeDocuments(List<DocumentChange> changes)
        {
            List<DocumentNode> changedNodes = new List<DocumentNode>();
            foreach (var change in changes)
            {
                var changedNode = Change(change.doc, change.fields);
                if(changedNode != null)
                    changedNodes.Add(changedNode);
            }

            if (changedNodes.Count > 0)
            {
                foreach (var changedNode in changedNodes)
                {
                    var parentCatalog = changedNode.Parent as CatalogNode;
                    parentCatalog.ReorderChildrenContainer();
                    if (changedNode.NodeType == DocumentNodeTypeEnum.FakeCatalog)
                    {
                        var parent = parentCatalog.Parent as CatalogNode;
                        parent.ReorderChildrenContainer();
                    }
                }
                
                FireOnWasChanged();
            }
        }

        /// <summary>
        /// Any close event discards the whole tree, whichever documents are listed.
        /// </summary>
        protected virtual void CloseDocuments(List<IDocument> documents)
        {
            Reset();
        }


        /// <summary>
        /// Folders become Catalog nodes and everything else becomes an Item. The last path element
        /// is the document's own title, so the parent is the path without it. For example, [Plans,
        /// Level1, Door] goes into catalog Plans/Level1, which is created if missing. Exceptions
        /// are logged and give null, so one bad document does not stop the batch.
        /// </summary>
        protected virtual DocumentNode Add(IDocument item)
        {
            if (item == null) return null;
            try
            {
                var path = item.path;
                var type = item is Folder
                    ? DocumentNodeTypeEnum.Catalog
                    : DocumentNodeTypeEnum.Item;
                var node = Build(type, item);
                
                var newPath = new List<string>(path);
                // An empty path throws here, and the catch below handles it.
                newPath.RemoveAt(newPath.Count - 1);
                var fakeCatalog = node as FakeCatalogNode;
                var parent = FindOrCreateCatalog(newPath, fakeCatalog);
                if (parent == null) return null;
                parent.AddChild(node, node.Order);
                return node;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Deletes the node holding this document's UUID and reports every node DeleteChild
        /// returned. Returns false if the node is not found or an exception occurs.
        /// </summary>
        protected virtual bool Remove(IDocument item)
        {
            if (item == null) return false;
            try
            {
                var uuid = item.UUID;
                DocumentNode find = null;
                find = Find(uuid, Root);

                if (find == null) return false;
                var parent = find.Parent as CatalogNode;
                var deletedNodes = parent.DeleteChild(find);
                FireOnWasDeleted(deletedNodes);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Refreshes the node from its document. If Path is among the changed fields, the node
        /// moves to the catalog for its new parent path, which is created if needed.
        /// </summary>
        protected virtual DocumentNode Change(IDocument item, DocumentChange.Field chageType)
        {
            if (item == null) return null;
            try
            {
                var uuid = item.UUID;
                var node = Find(uuid, Root);
                if (node == null) return null;
                node.UpdateDataFromDocument();

                if (chageType.HasInt(DocumentChange.Field.Path))
                {
                    var parent = node.Parent as CatalogNode;
                    var newFolderPath = new List<string>(item.path);
                    newFolderPath.RemoveAt(newFolderPath.Count - 1);
                    
                    var fakeCatalog = node as FakeCatalogNode;
                    var newParent = FindOrCreateCatalog(newFolderPath, fakeCatalog);
                    if (newParent != parent)
                    {
                        parent.RemoveChild(node);
                        newParent.AddChild(node, node.Order);
                        // After a move, the old parent may prune itself, and any nodes it drops
                        // are reported as deleted.
                        var optimized = parent.OptimizeTree();
                        if (optimized != null)
                            FireOnWasDeleted(optimized);
                    }
                }
                return node;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Nodes without a catalog parent are skipped. Everything the DeleteChild calls removed is
        /// reported in one event and returned.
        /// </summary>
        public virtual IList<DocumentNode> DeleteNodes(IList<DocumentNode> nodes)
        {
            List<DocumentNode> deletedNodes = new List<DocumentNode>(nodes.Count);
            foreach (var node in nodes)
            {
                if (node.Parent is CatalogNode parentCatalog)
                {
                    var deleted = parentCatalog.DeleteChild(node);
                    deletedNodes.AddRange(deleted);
                }
            }

            if (deletedNodes.Count > 0)
                FireOnWasDeleted(deletedNodes);

            return deletedNodes;
        }

        /// <summary>
        /// Rewrites an Item or Catalog document's path as folderPath split on '/', dropping empty
        /// segments, then appending the node's title. For example, "/A//B/" with title Door gives
        /// [A, B, Door]. The Id is then reset and the document saved; a failed save is only logged.
        /// </summary>
        public static void ChangePath(DocumentNode node, string folderPath)
        {
            if (node.NodeType is DocumentNodeTypeEnum.Item or DocumentNodeTypeEnum.Catalog)
            {
                var path = node.Document.path;
                var title = node.Title;
                path.Clear();
                foreach (var line in folderPath.Split('/'))
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    path.Add(line);
                }

                path.Add(title);
                node.ResetId();
                if (!node.Document.SaveChanges())
                {
                    Debug.LogErrorFormat("can't save changes (new path: {0}) for: {1}", folderPath, node.Id);
                }
            }
            else if(node.NodeType == DocumentNodeTypeEnum.Catalog)
            {
                node.ResetId();
                for (int i = 0; i < node.ChildrenCount; i++)
                {
                    ChangePath(node.GetChild(i) as DocumentNode, node.Id);
                }
            }
        }
    }
}
