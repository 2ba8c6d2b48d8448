/*
 * Folder row that keeps its child nodes in the order given by childrenComparer. AddChild inserts
 * each child at its binary-search position so the list stays sorted without a full sort, and
 * ResortChildrenRecursively swaps in a new comparer and re-sorts the whole subtree. UUID lookup,
 * notification totals and path recalculation all recurse depth-first through Children, and issue
 * counts are summed upward from the file nodes.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6.tableView;
using static ralveto.Project;
using ralveto;

namespace documents.v2
{
    public class DocumentFolderNode : DocumentNode
    {
        public bool IsExpandedInTreeView = false;

        public override bool IsFolder => true;

        public override Sheet Sheet => null;

        private IComparer<DocumentNode> childrenComparer;

        public DocumentFolderNode(
            string folderName,
            IComparer<DocumentNode> childrenComparer,
            DocumentNodeView prefab
            ) : base (prefab)
        {
            Name = folderName;
            this.childrenComparer = childrenComparer;
        }

        /// <summary>
        /// A folder with no children returns before storing the new comparer, so a later AddChild
        /// on it still uses the comparer it was created with.
        /// </summary>
        public override void ResortChildrenRecursively(IComparer<DocumentNode> comparer)
        {
            base.ResortChildrenRecursively(comparer);

            if (Children == null) { return; }

            this.childrenComparer = comparer;

            Children.Sort(comparer);

            foreach (var child in Children)
            {
                child.ResortChildrenRecursively(comparer);
            }
        }

        public void AddChild(DocumentNode node)
        {
            if (Children == null) { Children = new List<DocumentNode>(); }

            node.SetParent(this);

            // BinarySearch gives the index of an equal element, or the bitwise complement of the
            // insertion point, e.g. -3 becomes ~(-3) = 2. The list stays ordered only if it was
            // already sorted by this same comparer.
            int binarySearch = Children.BinarySearch(node, childrenComparer);
            if (binarySearch < 0)
            {
                binarySearch = ~binarySearch;
                Children.Insert(binarySearch, node);
            }
            else
            {
                // An equal element is found, so the new node goes in at that index, just before
                // the match.
                Children.Insert(binarySearch, node);
            }
        }

        public override DocumentFileNode FindByUUID(Document doc)
        {
            if (Children == null) { return null; }

            // Children are searched in list order and depth-first; the first match is returned.
            for (int i = 0; i < Children.Count; i++)
            {
                var foundedDocNode = Children[i].FindByUUID(doc);
                if (foundedDocNode != null)
                {
                    return foundedDocNode;
                }
            }

            return null;
        }

        public override void UpdateNotifications(IReadOnlyDictionary<string, Sheet2IssuesCountCache.SheetData> sheet2IssueCount)
        {
            // Totals are reset first, so repeated calls do not accumulate, and a folder with no
            // children reports zero and false.
            IssuesCount = 0;
            CurrentUserIssuesCount = 0;
            DoesCurrentUserHasNewIssues = false;
            HasNew = false;

            if (Children == null) { return; }

            for (int i = 0; i < Children.Count; i++)
            {
                DocumentNode child = Children[i];
                child.UpdateNotifications(sheet2IssueCount);

                // Each child is updated before it is read, e.g. children with 2 and 3 issues give
                // this folder 5.
                IssuesCount += child.IssuesCount;
                HasNew |= child.HasNew;
                CurrentUserIssuesCount += child.CurrentUserIssuesCount;
                DoesCurrentUserHasNewIssues |= child.DoesCurrentUserHasNewIssues;
            }
        }

        public override void RecalculateFilesPath()
        {
            // A folder has no sheet of its own; only file nodes rewrite their sheet paths.
            if(Children == null) { return; }

            foreach (var node in Children)
            {
                node.RecalculateFilesPath();
            }
        }
    }
}
