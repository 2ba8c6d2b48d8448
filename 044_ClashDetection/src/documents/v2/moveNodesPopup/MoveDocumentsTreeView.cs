/*
 * Builds a folder-only tree of presenters from a DocumentFolderNode hierarchy, used to choose a
 * move destination. RebuildHierarchy creates presenters recursively under a root named
 * UserText.All, and AddNode inserts a new folder at its sibling position. A name filter bound to
 * the search field flattens the tree while active and restores nesting when cleared. Presenters
 * carry passive, flat and rename flags that feed their element views, and passive presenters
 * cannot be selected.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using documents.v2.common;
using ui6;
using ui6.treeView;
using ui7;
using UnityEngine;
using UnityEngine.Pool;

namespace documents.v2.moveNodesPopup
{
    public class MoveDocumentsTreeView : TreeView<MoveDocumentsTreeView.Presenter, MoveNodeElementView>
    {
        [SerializeField]
        private SimpleFilterViewImpl7 searchField;
        [SerializeField]
        private GameObject noMathesFoundContainer;
        
        public Presenter RootFolder;
        
        private bool flatHierarchyMode = false;

        private static string RootFolderName => UserText.All;
        
        /// <summary>
        /// Created in Awake; its change event drives OnFilterChanged.
        /// </summary>
        private FilterImpl<Presenter> filter;
        
        protected override void Awake()
        {
            base.Awake();
            filter = new FilterImpl<Presenter>();
            filter.OnFilterChanged += OnFilterChanged;
            // Name matching reads its query from the same search field that ClearFilter empties.
            filter.ConnectRequest(new FilterByName(searchField));
        }
        
        /// <summary>
        /// Applies the predicate to every presenter in the tree; the result also blocks selection
        /// through IsSelectable.
        /// </summary>
        public void RefreshIsPassive(System.Func<Presenter, bool> isPassive)
        {
            foreach (var presenter in presenters)
            {
                presenter.SetIsPassive(isPassive.Invoke(presenter));
            }
        }

        public void ClearFilter()
        {
            searchField.Clear();
        }

        public void ScrollToTop()
        {
            listBuilder.ScrollToTop();
        }
        
        public void RebuildHierarchy(DocumentFolderNode rootFolder)
        {
            // Drops the previous presenters before building, so earlier presenter references no
            // longer belong to the tree.
            Clear();
            RootFolder = CreatePresenterAndChildren(rootFolder, RootFolderName, null);
            // The root is expanded so its direct subfolders are visible after every rebuild.
            SetIsPresenterExpanded(RootFolder, true);
            RefreshPresenters();
        }

        /// <summary>
        /// Expands every ancestor from the parent up to the root before selecting, so the
        /// presenter's row can be shown.
        /// </summary>
        public void SelectAndExpandPathToPresenter(Presenter presenter)
        {
            for (var folder = presenter.Parent; folder != null; folder = folder.Parent)
            {
                SetIsPresenterExpanded(folder, true);
            }
            SelectItem(presenter, TreeViewActionSource.Auto);
        }
        
        public Presenter CreatePresenterAndChildren(DocumentFolderNode node, string name, Presenter parent)
        {
            var presenter = new Presenter(node);
            presenter.SetName(name);
            presenter.SetParent(parent);
            // Clicks select only when IsSelectable allows it, so passive folders ignore clicks.
            presenter.OnClicked += () =>
            {
                if (presenter.IsSelectable())
                {
                    SelectItem(presenter, TreeViewActionSource.User);
                }
            };
            
            // The child is appended to its parent here. The root has no parent and is only kept by
            // the caller.
            parent?.AddChild(presenter, false);

            if (node.Children != null)
            {
                foreach (var childNode in node.Children)
                {
                    // Only folder children get presenters; files in Children are skipped.
                    if (childNode.IsFolder)
                        CreatePresenterAndChildren((DocumentFolderNode)childNode, childNode.Name, presenter);
                }
            }
            
            return presenter;
        }
        
        /// <summary>
        /// Adds a freshly created folder under parent, placed among its sibling folders in the
        /// order of the parent folder's Children list.
        /// </summary>
        public Presenter AddNode(DocumentFolderNode node, Presenter parent)
        {
            Presenter presenter = CreatePresenterAndChildren(node, node.Name, parent);
            // Children can mix files and folders, while the presenter's children are folders only,
            // so the index is converted to a position among folders.
            int index = parent.Folder.Children.IndexOf(node);
            // If the node is not in its parent's Children, the presenter stays where AddChild
            // appended it.
            if (index > -1)
            {
                // Example: Children = [file, folderA, node] gives index 2. One folder comes before
                // it, so the presenter moves from the end to position 1.
                index = parent.Folder.Children.Take(index).Count(child => child.IsFolder);
                parent.Children.Remove(presenter);
                parent.Children.Insert(index, presenter);
            }
            
            RefreshPresenters();

            return presenter;
        }
        
        private void RefreshPresenters()
        {
            // The pooled list goes back to the pool when the scope ends; only the root is passed
            // to Refresh.
            using var _ = ListPool<Presenter>.Get(out var list);
            list.Add(RootFolder);
            Refresh(list);
        }
        
        
        private void OnFilterChanged()
        {
            if (filter.IsActive)
            {
                // Set once any presenter passes, and decides whether the no-matches container
                // shows.
                bool someFound = false;
                foreach (var presenter in presenters)
                {
                    presenter.isFiltered = !filter.PassFilter(presenter);
                    someFound |= !presenter.isFiltered;
                    
                    // While filtering, every presenter is flattened to level 0 and unhidden, so
                    // matches appear as a flat list even under collapsed ancestors.
                    presenter.SetIsFlatHierarchy(true);
                    presenter.SetIsHidden(false);
                }
                noMathesFoundContainer.SetActive(!someFound);
            }
            else
            {
                RestoreDefaultView();
                noMathesFoundContainer.SetActive(false);
            }

            // Marks the list for rebuild after the flags changed.
            listBuilder.SetDirty();
        }
        
        private void RestoreDefaultView()
        {
            // Clears filter flags and nesting. A child is hidden again when its parent is
            // collapsed or still marked filtered. The root has no parent, and its hidden flag is
            // left as is.
            foreach (var presenter in presenters)
            {
                presenter.isFiltered = false;
                presenter.SetIsFlatHierarchy(false);
                if (presenter.Parent != null)
                    presenter.SetIsHidden(presenter.Parent.isFiltered || !presenter.Parent.IsExpanded);
            }
        }

        private class FilterByName : SearchRequest6<Presenter>
        {
            public FilterByName(IFilterView view, int orderId = 0, bool castStringToLower = false) : base(view, orderId, castStringToLower)
            {
            }
            
            public override bool MatchFilter(Presenter item)
            {
                // An empty query matches every presenter.
                if (string.IsNullOrEmpty(StringRequest))
                    return true;

                string line = item.Name;
                return wildcardRegex.IsMatch(line);
            }
        }
        
        public class Presenter : TreeView<Presenter, MoveNodeElementView>.PresenterBase
        {
            public DocumentFolderNode Folder { get; }
            
            public override string Name => Folder.Name;

            /// <summary>
            /// Set through SetIsPassive. A passive presenter is not selectable, and its view is
            /// made non-interactable.
            /// </summary>
            public bool IsPassive { get; private set; }
            
            private bool flatHierarchyMode = false;

            private bool renameViewEnabled = false;
            
            public event System.Action OnEditNameConfirmed;
            public event System.Action OnEditNameCanceled;

            public NodeRenameField RenameField => view?.RenameField;

            public Presenter(DocumentFolderNode folder) : base(folder.Name)
            {
                Folder = folder;
            }
            
            /// <summary>
            /// The setters return early on unchanged values, so RefreshView runs only on a real
            /// change.
            /// </summary>
            public void SetIsFlatHierarchy(bool value)
            {
                if (flatHierarchyMode == value)
                    return;

                flatHierarchyMode = value;
                RefreshView();
            }
            
            public void SetIsRenameViewEnabled(bool value)
            {
                if (renameViewEnabled == value)
                    return;

                renameViewEnabled = value;
                RefreshView();
            }
            
            public void SetIsPassive(bool value)
            {
                if (IsPassive == value)
                    return;

                IsPassive = value;
                RefreshView();
            }
            
            protected override int GetHierarchyLevel()
            {
                // Level 0 while flat removes the row's nesting depth.
                if (flatHierarchyMode)
                    return 0;

                return base.GetHierarchyLevel();
            }

            public override void RefreshView()
            {
                base.RefreshView();
                
                if (IsViewExist)
                {
                    view.SetIsPassive(IsPassive);
                    // Every refresh while rename is enabled calls StartEdit again with the current
                    // Name.
                    if (renameViewEnabled)
                        view.RenameField.StartEdit(Name);
                    else
                        view.RenameField.Hide();

                    // The expand button is hidden in flat mode, matching canBeExpanded.
                    view.SetIsExpandButtonContainerActive(!flatHierarchyMode);
                }
            }

            public override bool IsSelectable() => base.IsSelectable() && !IsPassive;

            
            protected override Sprite Icon
            {
                get
                {
                    // Any child, file or folder, counts as non-empty.
                    if (Folder.Children.IsNullOrEmpty())
                        return prefab.EmptyFolderIcon;

                    return prefab.DefaultFolderIcon;
                }
            }

            protected override bool canBeExpanded => !flatHierarchyMode && base.canBeExpanded;

                
            /// <summary>
            /// Rename events are forwarded through the presenter's own events, so listeners never
            /// subscribe to the view directly. UnsubscribeFromView removes the same handlers.
            /// </summary>
            protected override void SubscribeForView()
            {
                base.SubscribeForView();
                view.RenameField.OnConfirm += EditNameConfirmHandler;
                view.RenameField.OnCancel += EditNameCancelHandler;
            }
            
            protected override void UnsubscribeFromView()
            {
                base.UnsubscribeFromView();
                view.RenameField.OnConfirm -= EditNameConfirmHandler;
                view.RenameField.OnCancel -= EditNameCancelHandler;
            }

            private void EditNameConfirmHandler()
            {
                OnEditNameConfirmed?.Invoke();
            }

            private void EditNameCancelHandler()
            {
                OnEditNameCanceled?.Invoke();
            }
            
        }
    }
}
