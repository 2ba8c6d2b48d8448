/*
 * Abstract base for rows of the documents tree table. It is a presenter that holds display state
 * (name, descriptions, issue counts, selection, passive flag) plus parent and child links, and it
 * owns a pooled DocumentNodeView only between CreateView and ReleaseView. Tree-wide operations
 * (RunAction, DeleteBy, GetSheets, GetSheetsCount, the rights check) recurse through Children,
 * which stays null on file nodes and on folders that have never had a child. View events are
 * re-raised as the node's own events, so listeners subscribe to the node and keep working while
 * pooled views come and go. Setters that change visible state touch the view only while one
 * exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using ui6.tableView;

namespace documents.v2
{
    public abstract class DocumentNode : TableView<DocumentNode, DocumentNodeView>.TableViewBasePresenter, IDocumentNode, ui6.IHasToggleState
    {
        public string Name { get; protected set; }
        public string Description { get; protected set; }
        public string Revision { get; protected set; }
        public bool HasNew { get; protected set; }
        public int IssuesCount { get; protected set; }
        public int CurrentUserIssuesCount { get; protected set; }
        public bool DoesCurrentUserHasNewIssues { get; protected set; }
        /// <summary>
        /// Changed only through SetIsSelected, which also updates the view.
        /// </summary>
        public bool IsSelected { get; private set; } = false;
        public Dictionary<string, string> Descriptions { get; protected set; }

        public bool IsDeleted { get; private set; } = false;
        public bool IsPassive { get; private set; } = false;

        /// <summary>
        /// These getter-only virtuals keep their default values unless a subclass overrides them,
        /// so folders report null, default or zero.
        /// </summary>
        public virtual DateViewData DateFieldModel { get; }
        public virtual string SyncDateFieldCaption { get; }
        public virtual SheetCDEDate.Date? CDEDate { get; }
        public virtual string FirstAuthor { get; }
        public virtual string LastUpdateAuthor { get; }

        public virtual int ViewportsCount { get; }

        /// <summary>
        /// These interface members map onto the public properties above.
        /// </summary>
        bool ui6.IHasToggleState.IsToggled => IsSelected;

        string IDocumentNode.name => Name;

        bool IDocumentNode.isFolder => IsFolder;

        Dictionary<string, string> IDocumentNode.description => Descriptions;

        public abstract bool IsFolder { get; }

        public abstract ralveto.Project.Sheet Sheet { get; }

        public abstract DocumentFileNode FindByUUID(ralveto.Project.Document doc);

        /// <summary>
        /// Заполняет полями IssueCount, HasNewIssues, CurrentUserIssueCount, CurUserHasNewIssu
        /// </summary>
        public abstract void UpdateNotifications(IReadOnlyDictionary<string, Sheet2IssuesCountCache.SheetData> sheet2IssueCount);

        public abstract void RecalculateFilesPath();

        /// <summary>
        /// Set only through SetParent; a null Parent marks the root, which Delete and GetPath treat
        /// specially.
        /// </summary>
        public DocumentFolderNode Parent { get; private set; }

        public bool InPlace = false;
        /// <summary>
        /// Null until a folder adds its first child; every recursive method checks for null before
        /// iterating.
        /// </summary>
        public List<DocumentNode> Children = null;


        public event Action OnTitleClicked;
        public event Action OnClicked;
        public event Action OnRightClicked;
        public event Action OnCheckboxClicked;
        public event Action OnOpenButtonClicked;
        public event Action OnHasOverlayClicked;

        private DocumentNodeView view;
        private DocumentNodeView prefab;

        /// <summary>
        /// Lazily cached value. It starts dirty so the first GetData runs the function, and
        /// SetDirty only defers the recompute to the next read.
        /// </summary>
        protected class DataContainer<DATA>
        {
            private DATA data;
            private bool isDirty;
            private Func<DATA> refreshDataFunc;

            public DataContainer(Func<DATA> refreshDataFunc)
            {
                this.refreshDataFunc = refreshDataFunc;
                isDirty = true;
            }

            public void SetDirty() => isDirty = true;

            public DATA GetData()
            {
                if(isDirty)
                {
                    // The flag is cleared before the function runs, so if the function throws,
                    // later reads return the previously stored data without calling it again until
                    // the next SetDirty.
                    isDirty = false;
                    data = refreshDataFunc();
                }

                return data;
            }
        }

        public struct DateViewData
        {
            public SheetsHelper.CompleteDateInfoType DateInfoType;
            public string RegularCaption;
            public string ErrorCaption;

            /// <summary>
            /// Compares the three fields by value.
            /// </summary>
            public bool Equals(DateViewData date)
            {
                return DateInfoType == date.DateInfoType &&
                       RegularCaption == date.RegularCaption &&
                       ErrorCaption == date.ErrorCaption;
            }
        }

        public DocumentNode(DocumentNodeView prefab)
        {
            this.prefab = prefab;
        }

        /// <summary>
        /// File nodes show the sheet's full name joined with " • ", and folders show only their
        /// name.
        /// </summary>
        public string GetNameAndDescription() => Sheet == null ? 
            Name : 
            Sheet.GetFullName(" • ");

        public override bool IsViewExist => view != null;

        /// <summary>
        /// Every row has a fixed height of 48.
        /// </summary>
        public override float height => 48;

        /// <summary>
        /// Requires a view; there is no IsViewExist check here.
        /// </summary>
        public override void SetPosition(float x, float y)
        {
            view.SetPosition(x, y);
        }

        /// <summary>
        /// Does nothing if a view already exists. A new pooled view gets the current selection
        /// before its events are wired.
        /// </summary>
        protected override void CreateView(Transform parent)
        {
            if (!IsViewExist)
            {
                view = ElementsPool.Spawn<DocumentNodeView>(prefab, parent);
                view.AfterSpawn();
                view.SetIsSelected(IsSelected);
                SubscribeForEvents();
            }
        }

        protected override void ReleaseView()
        {
            if (IsViewExist)
            {
                // Handlers are removed before the view returns to the pool, so a view reused by
                // another node cannot raise this node's events.
                UnsubscribeFromEvents();
                view.BeforeRelease();
                ElementsPool.Release(view);
                // Clearing the field makes IsViewExist false, so later setters skip the view.
                view = null;
            }
        }

        public void RefreshView()
        {
            RefreshColumnsView();

            if (IsViewExist)
            {
                view.SetIsSelected(this.IsSelected);
                view.SetIsInteractable(!IsPassive);
            }
        }

        /// <summary>
        /// Invalidates the cached date values, then redraws the row so the new values are read.
        /// </summary>
        public void CdeDataChanged()
        {
            RefreshDateData();
            RefreshView();
        }

        protected override void RefreshColumnsView() 
        {
            if (IsViewExist)
                tableViewContext.RefreshRowView(this, view);
        }

        protected override void InitView(Transform leftParent, Transform rightParent)
        {
            view.Init(leftParent, rightParent);
        }

        /// <summary>
        /// Both a null dictionary and a missing key give an empty string.
        /// </summary>
        public string GetDescription(string key)
        {
            if (Descriptions == null)
                return string.Empty;

            return Descriptions.TryGetValue(key, out string description) ? description : string.Empty;
        }

        private void SubscribeForEvents()
        {
            view.OnClicked += ClickHandler;
            view.OnTitleClicked += TitleClickHandler;
            view.OnCheckboxClicked += CheckboxClickHandler;
            view.OnOpenButtonClicked += OpenButtonClickHandler;
            view.OnRightClicked += RightClickHandler;
            view.OnOverlayClicked += HasOverlayClicked;
        }

        private void UnsubscribeFromEvents()
        {
            view.OnClicked -= ClickHandler;
            view.OnTitleClicked -= TitleClickHandler;
            view.OnCheckboxClicked -= CheckboxClickHandler;
            view.OnOpenButtonClicked -= OpenButtonClickHandler;
            view.OnRightClicked -= RightClickHandler;
            view.OnOverlayClicked -= HasOverlayClicked;
        }

        private void HasOverlayClicked()
        {
            OnHasOverlayClicked?.Invoke();
        }

        private void TitleClickHandler()
        {
            OnTitleClicked?.Invoke();
        }

        private void ClickHandler()
        {
            OnClicked?.Invoke();
        }

        private void CheckboxClickHandler()
        {
            OnCheckboxClicked?.Invoke();
        }

        private void OpenButtonClickHandler()
        {
            OnOpenButtonClicked?.Invoke();
        }

        private void RightClickHandler()
        {
            OnRightClicked?.Invoke();
        }

        public void SetName(string newName, bool recalculateFilesPath)
        { 
            Name = newName;

            // On a folder this rewrites the stored paths of every descendant sheet, because the
            // folder's RecalculateFilesPath recurses.
            if (recalculateFilesPath)
                RecalculateFilesPath();

            RefreshView();
        }

        /// <summary>
        /// A folder ANDs the results of all its children with no short-circuit, e.g. children true
        /// and false give false. An empty folder, or a file node with no sheet, gives true. A file
        /// node with a sheet uses SheetsHelper.HasActionRights.
        /// </summary>
        public bool HasRightsForOperationWithSelfAndChildren(SheetsHelper.eSheetActions rights)
        {
            bool rightsVar = true;

            if (IsFolder && Children?.Count>0)
            {
                foreach (var child in Children)
                {
                    rightsVar &= child.HasRightsForOperationWithSelfAndChildren(rights);
                }
            }
            if (!IsFolder && Sheet != null)
            {
                rightsVar = SheetsHelper.HasActionRights(Sheet, rights);
            }
            return rightsVar;
        }

        public void SetIsPassive(bool value)
        {
            IsPassive = value;

            if (IsViewExist)
               view.SetIsInteractable(!IsPassive);
        }

        public RectTransform GetViewContainer()
        {
            return IsViewExist ? view.transform as RectTransform : null;
        }

        public bool ContainsPoint(Vector2 screenPoint)
        {
            return IsViewExist && view.ContainsScreenPoint(screenPoint);
        }

        public Sprite GetSprite()
        {
            if (IsFolder)
            {
                // The folder icon depends only on whether it has children.
                if(Children.IsNullOrEmpty())
                {
                    return prefab.EmptyFolderIcon;
                } else
                {
                    return prefab.FolderIcon;
                }
            }
            else
            {
                // A file without a body gets the unknown icon, and a file with no CDE type gets
                // the prefab's plain file icon.
                if (SheetsHelper.IsExistBody(Sheet))
                {

                    var cdeType = Sheet.GetCdeType();
                    return cdeType == null ?
                        prefab.FileIcon :
                        cdeType.GetGallery2DSprite24();
                }
                else
                    return SerializedDataHolder.Instance.Gallery2DUnknownIcon24;
            }
        }

        public void SetIsSelected(bool value)
        {
            IsSelected = value;

            if(IsViewExist) view.SetIsSelected(value);
        }

        public void SetParent(DocumentFolderNode folder)
        {
            Parent = folder;
        }

        public virtual void ResortChildrenRecursively(IComparer<DocumentNode> comparer) { }

        public virtual void RefreshData() { }

        public void RunAction(Action<DocumentNode> action)
        {
            // Pre-order: the action runs on this node before its children, and a null action still
            // walks the tree.
            action?.Invoke(this);

            if(!Children.IsNullOrEmpty())
            {
                foreach (var child in Children)
                {
                    child.RunAction(action);
                }
            }
        }

        /// <summary>
        /// Удаляет документы и папки, которые удовлетворяют выбранному условию
        /// </summary>
        /// <returns>Число успешно удаленных узлов</returns>
        public int DeleteBy(Func<DocumentNode, bool> check2Delete, bool localOnly = true)
        {
            // Children are checked before this node, so the count covers descendants plus this
            // node, e.g. a matching folder holding two matching files returns 3.
            int deleted = 0;

            if (Children != null)
            {
                for (int i = Children.Count - 1; i >= 0 ; i--)
                {
                    deleted += Children[i].DeleteBy(check2Delete, localOnly);
                }
            }

            if( check2Delete(this) )
            {
                deleted++;
                Delete(localOnly);
            }
            return deleted;
        }

        public void Delete(bool localOnly)
        {
            // The root node, which has no parent, is only flagged deleted: it is neither released
            // nor is its sheet removed.
            if (Parent != null)
            {
                Release();

                // With localOnly false the sheet itself is also removed, not just the row.
                if (!localOnly && Sheet != null)
                {
                    Sheet.Remove();
                }
            }
            IsDeleted = true;
        }

        public int GetSheetsCount()
        {
            // Counts file nodes, including those whose Sheet is null; a folder with no children
            // counts 0.
            int deleted = 0;

            if (IsFolder && Children != null)
            {
                foreach (var item in Children)
                {
                    deleted += item.GetSheetsCount();
                }
            }
            else if (!IsFolder)
            {
                deleted++;
            }

            return deleted;
        }

        protected virtual void RefreshDateData() { }

        public List<string> GetPath()
        {
            var path = new List<string>();
            DocumentNode node = this;
            while (node != null)
            {
                path.Add(node.Name);
                node = node.Parent;
            }

            // The last entry is the root's name and is dropped, e.g. Root/A/plan gives [A, plan],
            // and the root itself gives an empty list.
            if (path.Count > 0)
                path.RemoveAt(path.Count - 1);
            path.Reverse();

            return path;
        }

        /// <summary>
        /// Lazy pre-order enumeration; folders yield nothing themselves, only the sheets beneath
        /// them.
        /// </summary>
        public IEnumerable<ralveto.Project.Sheet> GetSheets()
        {
            if (Sheet != null)
            {
                yield return Sheet;
            }

            if (Children != null)
            {
                foreach (var item in Children)
                {
                    foreach (var sheet in item.GetSheets())
                    {
                        yield return sheet;
                    }
                }
            }
        }
    }
}
