/*
 * Runs the popup for picking a destination folder when moving documents. Open rebuilds the tree,
 * marks the moved folders and their subtrees passive, and resets selection and filter. OK passes
 * the selected folder to the callback; cancel passes null. Creating a folder raises a request that
 * a listener must complete with SetCreatedFolder; the new folder is then inserted, selected and
 * put into rename mode. Confirming a rename raises OnChangeFolderNameRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ClashDetection.GroupingPopupComponents;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace documents.v2.moveNodesPopup
{
    public class MoveNodesPopup : PopupBase
    {
        [SerializeField]
        private MoveNodesPopupView view;
        
        [SerializeField]
        private PathToFolderController pathToFolderView;

        protected override PopupBaseView baseView => view;

        private List<DocumentNode> nodes;
        
        /// <summary>
        /// Mirrors the tree selection; PathToFolderController and the OK button react to it.
        /// </summary>
        private EventedProperty<DocumentFolderNode> selectedNode = new EventedProperty<DocumentFolderNode>();

        private MoveDocumentsTreeView.Presenter renamedNode;
        
        public event System.Action<CreateFolderRequest> OnCreateFolderRequested;
        public event System.Action<DocumentFolderNode, string> OnChangeFolderNameRequest;

        /// <summary>
        /// Receives the chosen folder on OK, or null on cancel and Close.
        /// </summary>
        private Action<DocumentFolderNode> callback;
        
        protected override void Awake()
        {
            base.Awake();
            
            view.TreeView.OnSelectionChanged += _ => selectedNode.Value = view.TreeView.SelectedItem?.Folder;
            // OK is enabled only while a folder is selected.
            selectedNode.SetHandlerAndCall(value => { view.ButtonOkAsStyled.IsInteractable = value != null; });
            VisibleProp.SetHandlerAndCall(value => { view.TreeView.IsActive = value; });
            view.CreateFolderButton.onClick.AddListener(CreateFolderButtonClickHandler);
            pathToFolderView.Init(selectedNode);
        }
        
        public void Open(IReadOnlyCollection<DocumentNode> nodes, DocumentFolderNode rootFolder,  Action<DocumentFolderNode> callback)
        {
            this.callback = callback;
            view.TreeView.RebuildHierarchy(rootFolder);
            // The root has no parent and is never passive. Any other presenter is passive if it is
            // one of the moved nodes or its parent is passive. This relies on parents being
            // visited before their children.
            view.TreeView.RefreshIsPassive(presenter => presenter.Parent != null && (presenter.Parent.IsPassive || nodes.Contains(presenter.Folder)));
            view.TreeView.ScrollToTop();
            view.TreeView.ClearFilter();
            // Cleared after the rebuild, so the OK button starts disabled.
            selectedNode.Value = null;
            SetIsActive(true);
        }
        
        public void Close()
        {
            OnCloseWithCancelHandler();
        }

        public override void Consume(input2.IReusableData inputData)
        {
            view.TreeView.Consume(inputData);
            // The rename field gets input only while it is active, after the tree has seen it.
            if (renamedNode != null && renamedNode.RenameField != null && renamedNode.RenameField.IsActive)
                renamedNode.RenameField.Consume(inputData);
            
            base.Consume(inputData);
        }
        
        protected override void OnCloseWithOkHandler()
        {
            SetIsActive(false);
            callback?.Invoke(selectedNode.Value);
        }

        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
            // Null tells the caller no folder was chosen.
            callback?.Invoke(null);
        }

        private void CreateFolderButtonClickHandler()
        {
            // Clears the search first, so the tree is back in nested mode before the new folder is
            // added.
            view.TreeView.ClearFilter();

            var selectedPresenter = view.TreeView.SelectedItem;
            // With nothing selected, the folder is created under the root.
            if (selectedPresenter == null)
                selectedPresenter = view.TreeView.RootFolder;
            
            var req = new CreateFolderRequest(selectedPresenter.Folder);
            // Runs only when a listener calls SetCreatedFolder; without a listener nothing is
            // created.
            req.onDone += () =>
            {
                var newPresenter = view.TreeView.AddNode(req.CreatedNode, selectedPresenter);
                view.TreeView.SelectAndExpandPathToPresenter(newPresenter);
                view.TreeView.FocusOnPresenter(newPresenter);
                SetRenamedNode(newPresenter);
            };
            
            OnCreateFolderRequested?.Invoke(req);
        }
        
        private void SetRenamedNode(MoveDocumentsTreeView.Presenter node)
        {
            // Only one presenter is renamed at a time. The previous one loses its handlers and its
            // rename view.
            if (renamedNode != null)
            {
                renamedNode.OnEditNameConfirmed -= ChangeNodeNameHandler;
                renamedNode.OnEditNameCanceled -= CancelNodeRenamingHandler;
                renamedNode.SetIsRenameViewEnabled(false);
            }

            renamedNode = node;

            if (node != null)
            {
                node.OnEditNameConfirmed += ChangeNodeNameHandler;
                node.OnEditNameCanceled += CancelNodeRenamingHandler;
                node.SetIsRenameViewEnabled(true);
            }
        }
        
        private void ChangeNodeNameHandler()
        {
            var newName = renamedNode.RenameField.Value.FormatStringFromInputField();
            var parent = renamedNode.Parent;
            // Compares against every sibling, including the renamed node itself, so confirming the
            // unchanged name sends no request.
            var noneChildrenWithSameName = parent.Children.All(f => f.Name != newName);
            
            // Blank or duplicate names leave the name unchanged; renaming ends either way.
            if (!string.IsNullOrWhiteSpace(newName) && noneChildrenWithSameName)
            {
                renamedNode.SetName(newName);
                OnChangeFolderNameRequest?.Invoke(renamedNode.Folder, newName);
            }
            
            SetRenamedNode(null);
        }
        
        private void CancelNodeRenamingHandler()
        {
            SetRenamedNode(null);
        }

        public class CreateFolderRequest
        {
            public DocumentFolderNode Parent { get; private set; }
            public DocumentFolderNode CreatedNode { get; private set; }

            public event System.Action onDone;
            
            public CreateFolderRequest(DocumentFolderNode parent)
            {
                this.Parent = parent;
            }
            
            public void SetCreatedFolder(DocumentFolderNode folder)
            {
                // A request completes once. Later calls log an error and are ignored, so onDone
                // fires at most once.
                if (CreatedNode != null)
                {
                    Debug.LogError("This request has already been done");
                    return;
                }
                
                CreatedNode = folder;
                onDone?.Invoke();
            }
        }
        
        [Serializable]
        public class PathToFolderController
        {
            [SerializeField]
            private GameObject container;
            
            [SerializeField]
            private ui6.pathView.PathView pathView;
            
            [SerializeField]
            private SimpleFilterViewImpl7 searchField;

            private EventedProperty<DocumentFolderNode> selectedNode;

            /// <summary>
            /// The path shows only while search text is present and the selected folder is not
            /// filtered, because the flat search list hides the hierarchy.
            /// </summary>
            private bool isPathVisible => selectedNode != null && selectedNode.Value != null && !selectedNode.Value.isFiltered && !searchField.Value.IsNullOrEmpty();

            public void Init(EventedProperty<DocumentFolderNode> selectedNode)
            {
                this.selectedNode = selectedNode;
                searchField.OnFilterValueChanged += RefreshView;
                selectedNode.SetHandlerAndCall(_ => RefreshView());
            }

            private void RefreshView()
            {
                container.SetActive(isPathVisible);
                if (!isPathVisible)
                    return;
                
                using var _ = ListPool<ui6.pathView.ElementPresenter>.Get(out var list);
                BuildPathToSelectedFolder(list);
                pathView.Refresh(list);
            }
            
            private void BuildPathToSelectedFolder(List<ui6.pathView.ElementPresenter> list)
            {
                // Walks from the selected folder's parent up to the root, leaving out the folder
                // itself. Reversing the list puts the root first.
                for (var folder = selectedNode.Value.Parent; folder != null; folder = folder.Parent)
                {
                    list.Add(new ui6.pathView.ElementPresenter(folder.Name, ui6.pathView.ElementPresenter.DefaultIconType.Folder, null));
                }
                list.Reverse();
            }
        }
    }
}
