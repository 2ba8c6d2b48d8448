/*
 * Shows a tree as a flat, scrollable list. Refresh walks the given root presenters depth-first
 * into one flat list that the list builder shares, and the list builder spawns row views on
 * demand. Collapsing a node does not take its descendants out of the list; it flags them as
 * hidden, and hidden presenters count as filtered. Expanding or collapsing rebuilds the list and
 * recomputes the content width, which grows past the viewport when captions are wider. Selection
 * is a single presenter. Arrow keys move it through the flat list, skipping presenters that cannot
 * be selected; left collapses or goes to the parent, and right expands or goes to the first child.
 * Awake must run before Refresh, because it creates the presenters list.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using ui7;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ui6.treeView
{
    /// <summary>
    /// PRESENTER is constrained to this class's own PresenterBase, so presenters can hold typed
    /// Parent and Children links back to the same type.
    /// </summary>
    public abstract class TreeView<PRESENTER, PREFAB> : MonoBehaviour, IToggleConsumer
        where PRESENTER : TreeView<PRESENTER, PREFAB>.PresenterBase
        where PREFAB : ElementView
    {

        [SerializeField] protected CustomHeightListBuilder5 listBuilder;
        [SerializeField] private PREFAB elementPrefab;
        [SerializeField] private Sprite baseIcon;
        /// <summary>
        /// When false, RefreshElementsMaxWidth does nothing, and the content width follows only the
        /// viewport width tracked in Update.
        /// </summary>
        [SerializeField] private bool canChangeContentWidth;

        public event System.Action<TreeViewActionSource> OnSelectionChanged;

        public PRESENTER SelectedItem => selectedItem;
        
        public IReadOnlyList<PRESENTER> Presenters => presenters;

        /// <summary>
        /// Depth-first order of every node, hidden ones included; index order is display order, and
        /// arrow navigation relies on it.
        /// </summary>
        protected List<PRESENTER> presenters;
        protected PRESENTER selectedItem;

        private bool isActive;
        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                listBuilder.IsActive = isActive;
            }
        }

        /// <summary>
        /// Widest visible row, never less than the viewport width at the time it was computed.
        /// </summary>
        private float elementMaxWidth;
        private float lastViewportWidth;


        protected virtual void Awake()
        {
            presenters = new List<PRESENTER>();
            // The same list instance is handed to the holder, so later Add and Clear calls are
            // seen by the list builder after SetDirty; presenters must not be reassigned.
            listBuilder.LinkList(new ElementsHolderCustom<PRESENTER>(presenters));

            InitHotkeys();
        }

        protected virtual void Update()
        {
            // Polls every frame and recomputes only when the viewport width moves by more than
            // 0.1, which ignores float noise.
            if (System.Math.Abs(lastViewportWidth - listBuilder.scrollView.viewport.rect.width) > 0.1f)
            {
                lastViewportWidth = listBuilder.scrollView.viewport.rect.width;
                CalcContentWidth();
            }
        }

        /// <summary>
        /// Items are roots. Example: root A with children B (which has child C) and D becomes A, B,
        /// C, D in presenters.
        /// </summary>
        public void Refresh(List<PRESENTER> items)
        {
            // Clear releases the old views and deselects, so a stale selection cannot point into
            // the new tree.
            Clear();

            foreach (var item in items)
                presenters.AddRange(Unpack(item));

            foreach (var presenter in presenters)
            {
                // Each iteration captures its own presenter, so every expand callback toggles the
                // presenter it was made for.
                presenter.Init(elementPrefab, baseIcon, () => ExpandClickHandler(presenter));

                OnPresenterInited(presenter);
            }

            listBuilder.SetDirty();

            RefreshElementsMaxWidth();
        }


        public void TogglePresenterExpand(PRESENTER presenter)
        {
            SetIsPresenterExpanded(presenter, !presenter.IsExpanded);
        }

        /// <summary>
        /// Returns early when the state is unchanged, which avoids a list rebuild and a width pass.
        /// </summary>
        public virtual void SetIsPresenterExpanded(PRESENTER presenter, bool value)
        {
            if (presenter.IsExpanded != value)
            {
                presenter.SetIsExpanded(value);
                listBuilder.SetDirty();

                RefreshElementsMaxWidth();
            }
        }

        public void FocusOnPresenter(PRESENTER presenter, bool tryExecuteThisFrame = true)
        {
            listBuilder.FocusOnElem(presenter, 0, false, tryExecuteThisFrame, false);
        }


        /// <summary>
        /// Views are released before the list is emptied, because afterwards nothing would reach
        /// them.
        /// </summary>
        public void Clear()
        {
            foreach (var item in presenters)
                item.Release();

            presenters.Clear();

            SelectItem(null, TreeViewActionSource.Auto);
        }

        private void ExpandClickHandler(PRESENTER presenter)
        {
            SetIsPresenterExpanded(presenter, !presenter.IsExpanded);
        }

        /// <summary>
        /// Reselecting the current item returns early, so OnSelectionChanged is not raised. Passing
        /// null clears the selection.
        /// </summary>
        public void SelectItem(PRESENTER item, TreeViewActionSource source)
        {
            if(selectedItem == item)
                 return;
            
            (selectedItem as PresenterBase)?.SetIsSelected(false);
            selectedItem = item;
            (item as PresenterBase)?.SetIsSelected(true);
            
            if (item != null)
                listBuilder.FocusOnElem(item, 0, false, true, false);
            
            OnSelectionChanged?.Invoke(source);
        }

        /// <summary>
        /// Expands every ancestor, from the nearest parent up to the root; the item itself is not
        /// expanded.
        /// </summary>
        public void ExpandToItem(PRESENTER item)
        {
            for (var parent = item.Parent; parent != null; parent = parent.Parent)
            {
                SetIsPresenterExpanded(parent, true);
            }
            
            listBuilder.SetDirty();
        }
        
        
        
        
        /// <summary>
        /// Starts from the viewport width so content is never narrower than the viewport. Filtered
        /// presenters are skipped, and hidden ones count as filtered, so rows under collapsed nodes
        /// do not widen the content.
        /// </summary>
        public void RefreshElementsMaxWidth()
        {
            if(!canChangeContentWidth)
                return;
            
            elementMaxWidth = listBuilder.scrollView.viewport.rect.width;
            
            foreach (var view in presenters)
            {
                if (!view.isFiltered)
                    elementMaxWidth = Mathf.Max(view.GetPreferredWidth(), elementMaxWidth);
            }

            CalcContentWidth();
        }

        private void CalcContentWidth()
        {
            // Example: with elementMaxWidth 420 and a viewport of 300, the content is 420 wide and
            // scrolls horizontally.
            var width = Mathf.Max(elementMaxWidth, lastViewportWidth);
            var rect = listBuilder.scrollView.content;
            rect.sizeDelta = rect.sizeDelta.SetX(width);
        }

        protected virtual void OnPresenterInited(PRESENTER presenter)
        {
            
        }
        
        
        

        /// <summary>
        /// Recursive iterator giving the node first and then each child subtree in order
        /// (pre-order). Nodes under collapsed parents are included.
        /// </summary>
        internal static IEnumerable<PRESENTER> Unpack(PRESENTER _presenter)
        {
            yield return _presenter;

            if (_presenter.Children != null)
            {
                foreach (PRESENTER item in _presenter.Children)
                {
                    var allChildren = Unpack(item);
                    foreach (var item2 in allChildren)
                        yield return item2;
                }
            }
        }

        #region Hotkeys

        private UpDownArrowsConsumer arrowsConsumer;
        
        private List<TriggerData> triggers;
        
        private void InitHotkeys()
        {
            arrowsConsumer = new UpDownArrowsConsumer();
            // The second argument of the arrow event is ignored; only the direction is used.
            arrowsConsumer.HandleArrow += (isDown, _) => ConsumeArrow(isDown);
            
            triggers = new List<TriggerData>()
            {
                new TriggerData("Arrow left", ConsumeLeftArrow, 
                    new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.Default)),
                    
                new TriggerData("Arrow right", ConsumeRightArrow, 
                    new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.Default)),
            };
        }

        /// <summary>
        /// Each input goes both to the up/down arrow consumer and to the left/right triggers.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            arrowsConsumer.Consume(inputData);
            
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Tree view");
        }


        private void ConsumeLeftArrow()
        {
            if(selectedItem == null)
                return;
            
            //collapse
            if (selectedItem.Children?.Count > 0 && selectedItem.IsExpanded)
            {
                SetIsPresenterExpanded(selectedItem, false);
            }
            //select parent
            else if (selectedItem.Parent != null && selectedItem.Parent.IsSelectable())
            {
                SelectItem(selectedItem.Parent, TreeViewActionSource.User);
            }
        }
        
        private void ConsumeRightArrow()
        {
            if(selectedItem == null)
                return;
            
            //expand
            if (selectedItem.Children?.Count > 0 && !selectedItem.IsExpanded)
            {
                SetIsPresenterExpanded(selectedItem, true);
            }
            //select first child
            else if(!selectedItem.Children.IsNullOrEmpty())
            {
                // Returns the first selectable child, descending into expanded children that
                // cannot themselves be selected.
                var item = GetFirstSelectableInChildren(selectedItem.Children, true);
                if (item != null)
                    SelectItem(item, TreeViewActionSource.User);
            }
        }

        
        private void ConsumeArrow(bool isDown)
        {
            if(presenters.Count == 0)
                return;
            
            
            PRESENTER itemForSelect;
            
            //select first
            if (selectedItem == null || !IsPresenterVisible(selectedItem))
            {
                var first = GetFirstSelectable();
                if(first != null)
                    SelectItem(first, TreeViewActionSource.User);
            }
            //find and select next prev
            else
            {
                itemForSelect = null;
                
                if (isDown)
                {
                    itemForSelect = GetNextPresenter(selectedItem);
                }
                else
                {
                    itemForSelect = GetPrevPresenter(selectedItem);
                }

                if (itemForSelect != null)
                {
                    SelectItem(itemForSelect, TreeViewActionSource.User);
                } 
            }
        }
        
        
        
        
        private PRESENTER GetFirstSelectable()
        {
            return presenters.FirstOrDefault(p => p.IsSelectable());
        }

        /// <summary>
        /// Scans forward in the flat list for the next selectable presenter. Children of collapsed
        /// nodes are hidden and so not selectable, which makes them skipped. Example: with root A
        /// collapsed over B and root E after it, down from A lands on E.
        /// </summary>
        private PRESENTER GetNextPresenter(PRESENTER presenter)
        {
            var idx = Presenters.IndexOf(presenter);
            if (idx == -1)
                return null;
            
            //Trying to get next
            for (var i = idx + 1; i < Presenters.Count; i++)
            {
                if (Presenters[i].IsSelectable())
                {
                    return Presenters[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Mirror of GetNextPresenter, scanning backward. It returns null at the top, and the
        /// selection then stays put.
        /// </summary>
        private PRESENTER GetPrevPresenter(PRESENTER presenter)
        {
            var idx = Presenters.IndexOf(presenter);
            if (idx == -1)
                return null;
            
            //Trying to get prev
            for (var i = idx - 1; i >= 0; i--)
            {
                if (Presenters[i].IsSelectable())
                {
                    return Presenters[i];
                }
            }

            return null;
        }

        private PRESENTER GetFirstSelectableInChildren(List<PRESENTER> children, bool canEnterToChildren)
        {
            foreach (var child in children)
            {
                if (child.IsSelectable())
                    return child;

                if (canEnterToChildren && child.IsExpanded && child.Children != null)
                {
                    var item = GetFirstSelectableInChildren(child.Children, canEnterToChildren);
                    if (item != null)
                        return item;
                }
            }

            return null;
        }


        /// <summary>
        /// A presenter is visible only when every ancestor is expanded; roots are always visible.
        /// </summary>
        private static bool IsPresenterVisible(PRESENTER presenter)
        {
            for (var parent = presenter.Parent; parent != null; parent = parent.Parent)
            {
                if (!parent.IsExpanded)
                {
                    return false;
                }
            }

            return true;
        }

        #endregion




        /// <summary>
        /// Model of one tree node. Its view exists only between Create and Release, while the list
        /// builder shows the row. Expand, selected and hidden state live here, so a freshly spawned
        /// view gets them back through RefreshView.
        /// </summary>
        public class PresenterBase : IDrawableCustomHeight, IFilterable
        {
            public virtual string Name { get; private set; }
            public bool IsExpanded { get; private set; }
            public bool IsSelected { get; private set; }
            /// <summary>
            /// Fixed row height that the list builder uses for every presenter.
            /// </summary>
            public float height => 32;
            public PRESENTER Parent { get; private set; }
            /// <summary>
            /// Public field, but AddChild is what keeps each child's hidden flag, level and the
            /// expand button in sync.
            /// </summary>
            public List<PRESENTER> Children;
            
            private bool filteredByFilter;
            private bool overrideIsFiltered;
            
            /// <summary>
            /// Two sources are ORed: the filter sets filteredByFilter through this setter, and
            /// collapse or hiding sets overrideIsFiltered. Setting this to false does not reveal a
            /// child of a collapsed node.
            /// </summary>
            public bool isFiltered
            {
                get => overrideIsFiltered || filteredByFilter;
                set => filteredByFilter = value;
            }

            public bool IsViewExist => view != null;

            protected virtual Sprite Icon => icon;
            protected virtual bool canBeExpanded => Children != null && Children.Count > 0;
            /// <summary>
            /// Children are hidden when this node is collapsed or itself hidden, so a collapse
            /// spreads down the whole subtree.
            /// </summary>
            private bool isChildrenHidden => overrideIsFiltered || !IsExpanded;

            protected PREFAB prefab;
            protected PREFAB view;

            private int hierarchyLevel;
            private Sprite icon;

            private System.Action onExpandClicked;


            public event System.Action OnClicked;
            public event System.Action OnExpandedStateChanged;

            public PresenterBase(string name)
            {
                Name = name;
            }

            public void SetName(string value)
            {
                Name = value;
                RefreshView();
            }

            public void SetIsSelected(bool value)
            {
                IsSelected = value;
                if (IsViewExist)
                {
                    view.SetIsSelected(value);
                }
            }
            

            /// <summary>
            /// Must run before Create and GetPreferredWidth, because both use prefab;
            /// TreeView.Refresh calls it for every presenter.
            /// </summary>
            public void Init(PREFAB prefab, Sprite defaultIcon, System.Action onExpandClicked)
            {
                this.icon = defaultIcon;
                this.prefab = prefab;
                this.onExpandClicked = onExpandClicked;
            }

            public float GetPreferredWidth()
            {
                // Uses the prefab rather than the view, so width can be computed for rows that
                // have no spawned view.
                return prefab.GetPreferredWidth(Name, hierarchyLevel);
            }



            
            /// <summary>
            /// Does nothing when a view already exists. It spawns the view, pushes state into it,
            /// subscribes, and then runs the OnCreate hook.
            /// </summary>
            public void Create(Transform parent)
            { 
                if (!IsViewExist)
                {
                    view = prefab.Spawn(parent);
                    RefreshView();
                    SubscribeForView();
                    OnCreate();
                }
            }

            public void SetPosition(float x, float y)
            {
                if (IsViewExist)
                    view.SetPosition(x, y);
            }
            
            /// <summary>
            /// Unsubscribes before recycling, so a pooled view does not call back into this
            /// presenter once it is reused.
            /// </summary>
            public void Release()
            {
                if (IsViewExist)
                {
                    UnsubscribeFromView();
                    view.BeforeRelease();
                    view.Recycle(true);
                    view = null;
                }
            }


            public void AddChild(PRESENTER child, bool changeParent = false)
            {
                if (Children == null)
                    Children = new List<PRESENTER>();
                
                Children.Add(child);

                // The child takes this node's hidden state and the next level at add time; levels
                // further down the child's subtree are not recomputed.
                child.SetIsHidden(isChildrenHidden);
                child.hierarchyLevel = hierarchyLevel + 1;

                // Without changeParent, the child's Parent is left unchanged, which is null for a
                // new presenter, so parent navigation and visibility checks do not see this node.
                if (changeParent) {
                    child.Parent?.Children?.Remove(child);
                    child.Parent = (PRESENTER) this;
                }

                RefreshCanBeExpanded();
            }
            
            /// <summary>
            /// Spreads further only when the value actually changes.
            /// </summary>
            public void SetIsHidden(bool value)
            {
                if (overrideIsFiltered != value)
                {
                    overrideIsFiltered = value;
                    RefreshChildrenHidden();
                }
            }
            
            public void SetIsExpanded(bool value)
            {
                if (IsExpanded != value)
                {
                    IsExpanded = value;

                    // Without a view, only the state changes; RefreshView applies it when the view
                    // is created.
                    if (IsViewExist)
                        view.SetIsExpanded(value);

                    RefreshChildrenHidden();
                    OnExpandedStateChanged?.Invoke();
                }
            }
            

            public void SetParent(PRESENTER parent)
            {
                Parent = parent;
            }

            /// <summary>
            /// Example: collapsing A sets B hidden, and B then hides its own children because its
            /// isChildrenHidden is now true.
            /// </summary>
            private void RefreshChildrenHidden()
            {
                if(Children == null)
                    return;
                
                var childrenHidden = isChildrenHidden;
                foreach (var child in Children)
                    child.SetIsHidden(childrenHidden);
            }
            
            protected virtual void OnCreate()
            {
                
            }
            
            /// <summary>
            /// Also called from SetName, so a rename shows on a spawned row right away.
            /// </summary>
            public virtual void RefreshView()
            {
                if (IsViewExist)
                {
                    view.Refresh(Name, Icon, GetHierarchyLevel());
                    view.SetIsExpanded(IsExpanded);
                    view.SetIsSelected(IsSelected);

                    RefreshCanBeExpanded();
                }
            }

            private void RefreshCanBeExpanded()
            {
                if (IsViewExist)
                {
                    view.SetIsExpandButtonVisible(canBeExpanded);
                }
            }
            
            protected virtual void SubscribeForView()
            {
                if (IsViewExist)
                {
                    view.OnClicked += ClickHandler;
                    view.OnExpandAreaClicked += ExpandClickHandler;
                }
            }

            protected virtual void UnsubscribeFromView()
            {
                if (IsViewExist)
                {
                    view.OnClicked -= ClickHandler;
                    view.OnExpandAreaClicked -= ExpandClickHandler;
                }
            }

            private void ClickHandler()
            {
                OnClicked?.Invoke();
            }

            private void ExpandClickHandler()
            {
                onExpandClicked?.Invoke();
            }
            
            protected virtual int GetHierarchyLevel()
            {
                return hierarchyLevel;
            }

            /// <summary>
            /// Filtered and hidden presenters are never chosen by keyboard navigation.
            /// </summary>
            public virtual bool IsSelectable()
            {
                return !isFiltered;
            }
        }
    }
}
