/*
 * Represents one entity row in a hierarchical objects tree and lazily caches its name, folder
 * flag, icon and child count from `model`. It tracks how the row was expanded, with a priority,
 * and holds an optional list of child nodes plus two optional intermediate rows (info and loader).
 * The enumerators walk these in display order, descending only into expanded children. Pooled view
 * elements are spawned by `Create` and returned by `Release`, and view clicks are forwarded to an
 * `IListener`. The release-and-remove methods cascade through the subtree: views are recycled
 * before the child list and intermediate-row references are dropped.
 */
using System.Collections.Generic;
using static SceneBuilder;
using UnityEngine;
using static ralveto.Project.Props5;

namespace V50
{
    public class ObjectsTreeNodeRegular : ObjectsTreeNode
    {
        /// <summary>
        /// Receives every user interaction from this node's views, each with the node itself as
        /// argument; area and expand clicks are skipped when the node was built with a null
        /// listener.
        /// </summary>
        public interface IListener
        {
            void Node_OnAreaClick(ObjectsTreeNodeRegular node);
            void Node_OnAreaRightClick(ObjectsTreeNodeRegular node);
            void Node_OnAreaDoubleClick(ObjectsTreeNodeRegular node);
            void Node_OnCheckboxClick(ObjectsTreeNodeRegular node);
            void Node_OnToggleExpandClick(ObjectsTreeNodeRegular node);
        }

        /// <summary>
        /// NOT means collapsed. AUTO comes from `ExpandAutoIfNonExpandedByUser` and USER from
        /// `SetExpandByUser`. AUTO never overwrites USER, and
        /// `ReplaceExpandAutoWithUserForThisAndParents` promotes AUTO to USER up the parent chain.
        /// </summary>
        public enum ExpandPriority
        {
            NOT,
            AUTO,
            USER,
        }

        /// <summary>
        /// Not stored; `expandedContent` derives it each time from which of `children` and
        /// `loaderChildrenElement` are non-null.
        /// </summary>
        public enum ExpandedContent
        {
            NOT,
            LOADER_ONLY,
            PARTIAL,
            ALL,
        }

        private readonly IListener listener;
        public readonly EntityID entityId;
        private string _cachedName;
        /// <summary>
        /// Cached on first read and cleared only by HandleChangedAliasEvvirelName; a null lookup
        /// result is stored as an empty string so it is not fetched again.
        /// </summary>
        public string NormeraName => _cachedName ??= entityId.IsEmpty ? "Root" : (model.GetEvvirelName(entityId, "Unknown") ?? "");
        public void HandleChangedAliasEvvirelName()
        {
            _cachedName = null;
            RefreshView();
        }
        public ObjectsTreeInfoNode infoElement { get; private set; }
        public ObjectsTreeLoaderChildrenNode loaderChildrenElement { get; private set; }
        public List<ObjectsTreeNodeRegular> children { get; private set; }
        private bool? cachedIsFolder;
        /// <summary>
        /// Cached on first read and not cleared anywhere in this class. A node with an empty id
        /// counts as a folder without asking `model`.
        /// </summary>
        public bool IsFolder => cachedIsFolder ??= entityId.IsEmpty || model.HasChildren(entityId);
        public bool IsExpandedFolder => IsExpanded && IsFolder;
        private Sprite _cachedSprite;
        /// <summary>
        /// Unity's overloaded == null is used as the cache test, so if `GetIconForEntity` returns
        /// null the lookup runs again on the next read.
        /// </summary>
        public Sprite Icon => _cachedSprite == null ? _cachedSprite = HelperV5.GetIconForEntity(entityId, true) : _cachedSprite;
        private int? modelChildrenCountCached;
        /// <summary>
        /// The assignment inside the cast both fills the cache and yields the value; it stays until
        /// `ClearModelChildrenCountCache` resets it to null.
        /// </summary>
        public int ModelChildrenCount => modelChildrenCountCached ?? (int)(modelChildrenCountCached = model.GetCountChildren(entityId));
        public void ClearModelChildrenCountCache()
        {
            modelChildrenCountCached = null;
        }
        public readonly int level;
        public ExpandPriority expandPriority { get; private set; }
        public bool IsExpanded => expandPriority != ExpandPriority.NOT;
        /// <summary>
        /// Mapping: no loader and no children gives NOT, children only gives ALL, loader only gives
        /// LOADER_ONLY, and both give PARTIAL.
        /// </summary>
        public ExpandedContent expandedContent
        {
            get
            {
                if (loaderChildrenElement == null)
                {
                    if (children == null)
                        return ExpandedContent.NOT;
                    return ExpandedContent.ALL;
                }
                else
                {
                    if (children == null)
                        return ExpandedContent.LOADER_ONLY;
                    return ExpandedContent.PARTIAL;
                }
            }
        }
        /// <summary>
        /// A collapsed folder whose own entity is unselected still reports true when `model` says
        /// some child is selected, so the hidden selection stays visible on the parent row. An
        /// expanded folder reports only its own state.
        /// </summary>
        public override bool IsSelectedInIntervals => IsSelected || (IsFolder && !IsExpanded && IsAnyChildSelected);

        public ObjectsTreeNodeRegular(IListener listener, ObjectsTreeNodeRegular parent, EntityID id, int level) : base(parent)
        {
            this.listener = listener;
            entityId = id;
            this.level = level;
        }

        /// <summary>
        /// Runs only when both intermediate rows exist. The info row gets `ModelChildrenCount`
        /// directly rather than the childrenCount out value, which is the same cached number.
        /// </summary>
        public void RefreshIntermediateNodes()
        {
            if (infoElement != null && loaderChildrenElement != null)
            {
                GetDataForIntermediateNodes(out int childrenCount, out int selectedTotal, out bool someChildrenShown, out int selectedNotVisible);

                infoElement.Refresh(ModelChildrenCount, selectedTotal);

                loaderChildrenElement.RefreshSelectedDataAndView(someChildrenShown, selectedNotVisible);
            }
        }

        public void GetDataForIntermediateNodes(out int childrenCount, out int selectedTotal, out bool someChildrenShown, out int selectedNotVisible)
        {
            childrenCount = ModelChildrenCount;
            selectedTotal = model.GetAllSelectedChildrenCount(entityId);
            someChildrenShown = children != null && children.Count > 0;
            // Each call queries `model` again for the totals; nothing here is cached.
            selectedNotVisible = CalculateSelectedNonVisible();
        }

        public void Collapse()
        {
            expandPriority = ExpandPriority.NOT;
        }

        public void SetExpandByUser()
        {
            expandPriority = ExpandPriority.USER;
        }

        /// <summary>
        /// Leaves USER untouched and turns NOT or AUTO into AUTO.
        /// </summary>
        public void ExpandAutoIfNonExpandedByUser()
        {
            if (expandPriority != ExpandPriority.USER)
                expandPriority = ExpandPriority.AUTO;
        }

        /// <summary>
        /// Walks from this node to the root through `parent`. Only AUTO entries become USER, so
        /// collapsed ancestors stay collapsed.
        /// </summary>
        public void ReplaceExpandAutoWithUserForThisAndParents()
        {
            ObjectsTreeNodeRegular cur = this;
            while (cur != null)
            {
                if (cur.expandPriority == ExpandPriority.AUTO)
                    cur.expandPriority = ExpandPriority.USER;
                cur = cur.parent;
            }
        }

        public bool IsSelected => model.GetIsSelected(entityId);
        public bool IsRequredInHierarchy => model.GetIsRequiredInHierarchy(entityId);
        public bool IsAnyChildSelected => model.GetIsAnyChildsSelected(entityId);
        public bool IsHiddenSelf => model.GetIsHiden(entityId);
        public bool IsHiddenInHierarchy => model.GetIsHidenInHierarchy(entityId);
        public bool IsHead => model.IsHead(entityId);
        public bool IsLoaded => model.IsHeadLoaded(entityId);

        /// <summary>
        /// An existing list is torn down first by releasing each old child's subtree, and an error
        /// is logged. A null or empty incoming list is logged but still assigned; null makes
        /// `expandedContent` read NOT or LOADER_ONLY.
        /// </summary>
        public void SetChildren(List<ObjectsTreeNodeRegular> children)
        {
            if (this.children != null)
            {
                Debug.LogError("children were not null");
                for (int i = 0; i < this.children.Count; i++)
                {
                    this.children[i].ReleaseAndRemoveRecursive();
                }
            }

            if (children == null)
                Debug.LogError("incoming children list null");
            else if (children.Count == 0)
                Debug.LogError("incoming children list empty");

            this.children = children;
        }

        /// <summary>
        /// Depth first: every descendant is released before this node's own view, child list and
        /// intermediate rows are cleared.
        /// </summary>
        public void ReleaseAndRemoveRecursive()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    children[i].ReleaseAndRemoveRecursive();
                }
            }
            ReleaseAndRemove();
        }
        /// <summary>
        /// Clears everything below this node, including the info and loader rows, while keeping
        /// this node's own view.
        /// </summary>
        public void ReleaseAndRemoveChildrenAndLoaderRecurcive()
        {
            ReleaseAndRemoveChildrenRecursive();
            ReleaseAndRemoveIntemediateNodes();
        }
        /// <summary>
        /// Leaves the info and loader rows in place; use
        /// `ReleaseAndRemoveChildrenAndLoaderRecurcive` to drop those too.
        /// </summary>
        public void ReleaseAndRemoveChildrenRecursive()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    children[i].ReleaseAndRemoveRecursive();
                }
                RemoveChildren();
            }
        }
        /// <summary>
        /// Starts from the selected-descendant total and subtracts what the shown children account
        /// for. A selected child counts as one, and a folder child contributes its own
        /// selected-descendant total. Example: total 10, a selected leaf child and an unselected
        /// folder child with 4 gives 10 - 1 - 4 = 5.
        /// </summary>
        private int CalculateSelectedNonVisible()
        {
            int selectedAllSelectedChildren = model.GetAllSelectedChildrenCount(entityId);
            if (children != null)
                foreach (ObjectsTreeNodeRegular child in children)
                {
                    if (model.GetIsSelected(child.entityId))
                        selectedAllSelectedChildren--;
                    if (child.IsFolder)
                        selectedAllSelectedChildren -= model.GetAllSelectedChildrenCount(child.entityId);
                }

            return selectedAllSelectedChildren;
        }
        private void ReleaseIntemediateNodes()
        {
            loaderChildrenElement?.Release();
            infoElement?.Release();
        }
        private void ReleaseChildren()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    children[i].Release();
                }
            }
        }
        private void RemoveChildren()
        {
            if (children != null)
            {
                children.Clear();
                children = null;
            }
        }
        /// <summary>
        /// `ReleaseChildren` calls `Release` on children that may already be released by the
        /// recursive caller; `Release` does nothing once `IsViewExist` is false.
        /// </summary>
        private void ReleaseAndRemove()
        {
            Release();
            ReleaseAndRemoveChildren();
            ReleaseAndRemoveIntemediateNodes();
        }
        private void ReleaseAndRemoveChildren()
        {
            ReleaseChildren();
            RemoveChildren();
        }
        private void ReleaseAndRemoveIntemediateNodes()
        {
            ReleaseIntemediateNodes();
            loaderChildrenElement = null;
            infoElement = null;
        }

        /// <summary>
        /// Display order of all rows from this node down, the node itself first.
        /// </summary>
        public IEnumerable<ObjectsTreeNode> GetRecursiveEnumerationAll()
        {
            yield return this;

            if (children != null || infoElement != null || loaderChildrenElement != null)
            {
                // A node with only intermediate rows still yields those rows after itself.
                foreach (ObjectsTreeNode child in GetRecursiveEnumerationAllWithoutSelf())
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Order is the info row, then each child, then the loader row last. A collapsed child
        /// yields alone even if it still holds a child list, while an expanded child yields itself
        /// followed by its own rows. Example: info, A (collapsed), B, B's info, B's children...,
        /// B's loader, loader.
        /// </summary>
        public IEnumerable<ObjectsTreeNode> GetRecursiveEnumerationAllWithoutSelf()
        {
            if (infoElement != null)
                yield return infoElement;

            if (children != null)
                for (int i = 0; i < children.Count; i++)
                {
                    ObjectsTreeNodeRegular child = children[i];

                    if (!child.IsExpanded)
                    {
                        yield return child;
                        continue;
                    }

                    foreach (ObjectsTreeNode childchild in child.GetRecursiveEnumerationAll())
                    {
                        yield return childchild;
                    }
                }
            if (loaderChildrenElement != null)
                yield return loaderChildrenElement;
        }

        /// <summary>
        /// Same walk as `GetRecursiveEnumerationAll` but without info and loader rows, so only
        /// `ObjectsTreeNodeRegular` items come out.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllReqular()
        {
            yield return this;

            foreach (ObjectsTreeNodeRegular child in GetRecursiveEnumerationAllReqularWithoutSelf())
            {
                yield return child;
            }
        }

        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllReqularWithoutSelf()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    ObjectsTreeNodeRegular child = children[i];

                    if (!child.IsExpanded)
                    {
                        yield return child;
                        continue;
                    }

                    foreach (ObjectsTreeNodeRegular childchild in child.GetRecursiveEnumerationAllReqular())
                    {
                        yield return childchild;
                    }
                }
            }
        }
        /// <summary>
        /// Yields collapsed direct children as they are. Inside an expanded child it yields only
        /// collapsed folders, so the expanded child itself and collapsed leaves below it are
        /// filtered out.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> DEV_GetRecursiveEnumerationUnExpandedNodes()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    ObjectsTreeNodeRegular child = children[i];

                    if (!child.IsExpanded)
                    {
                        yield return child;
                        continue;
                    }

                    foreach (ObjectsTreeNodeRegular childchild in child.GetRecursiveEnumerationAllReqular())
                    {
                        if (childchild.IsFolder && !childchild.IsExpanded)
                            yield return childchild;
                    }
                }
            }
        }
        /// <summary>
        /// Unlike the display walks, this descends into every child that holds a child list,
        /// including collapsed ones, and yields those whose own state is expanded and folder.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllExpandedFolders()
        {
            if (IsExpandedFolder)
                yield return this;

            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    ObjectsTreeNodeRegular child = children[i];

                    foreach (ObjectsTreeNodeRegular childchild in child.GetRecursiveEnumerationAllExpandedFolders())
                    {
                        yield return childchild;
                    }
                }
            }
        }
        /// <summary>
        /// Collects heads below this node; a child that is not a head ends the search in its
        /// branch.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationChildrenHeads()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    ObjectsTreeNodeRegular child = children[i];

                    foreach (ObjectsTreeNodeRegular childchild in child.GetRecursiveEnumerationAllHeads())
                    {
                        yield return childchild;
                    }
                }
            }
        }
        /// <summary>
        /// Yields nothing for a non-head. A head yields itself and, unless `model` marks it as the
        /// lowest head, continues into its children.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllHeads()
        {
            if (IsHead)
            {
                yield return this;

                if (!model.IsLowestHead(entityId))
                    foreach (ObjectsTreeNodeRegular childchild in GetRecursiveEnumerationChildrenHeads())
                    {
                        yield return childchild;
                    }
            }
        }

        /// <summary>
        /// Either argument may be null. The pair decides `expandedContent` and whether
        /// `RefreshIntermediateNodes` does anything.
        /// </summary>
        public void SetIntermediateNodes(ObjectsTreeInfoNode infoElement, ObjectsTreeLoaderChildrenNode loaderNode)
        {
            this.infoElement = infoElement;
            loaderChildrenElement = loaderNode;
        }




        #region View

        /// <summary>
        /// Spawned together in `Create` and cleared together in `Release`, so `IsViewExist` checks
        /// only `ViewMain`.
        /// </summary>
        private ObjectsTreeElementViewMain ViewMain;
        private ObjectsTreeElementViewCheckbox ViewCheckbox;

        public bool IsViewExist => ViewMain != null;

        /// <summary>
        /// Both views get the same coordinates, each within the container it was spawned into.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                ViewMain.SetPosition(x, y);
                ViewCheckbox.SetPosition(x, y);
            }
        }

        /// <summary>
        /// The root node, with an empty id, keeps its view unrefreshed.
        /// </summary>
        public override void RefreshView()
        {
            if (IsViewExist)
            {
                if (!entityId.IsEmpty)
                {
                    ViewMain.Refresh(this);
                    ViewCheckbox.Refresh(IsSelected);
                }
            }
        }

        /// <summary>
        /// Must be matched by `UnsubscribeFromView` before the views go back to the pool, or the
        /// recycled views would keep calling this node.
        /// </summary>
        protected void SubscribeForView()
        {
            ViewMain.OnAreaClick += ViewMain_OnAreaClick;
            ViewMain.OnAreaRightClick += ViewMain_OnAreaRightClick;
            ViewMain.OnAreaDoubleClick += ViewMain_OnAreaDoubleClick;
            ViewMain.OnExpandClick += ViewMain_OnExpandClick;
            ViewCheckbox.OnClick += ViewCheckbox_OnClick;
        }
        protected void UnsubscribeFromView()
        {
            ViewMain.OnAreaClick -= ViewMain_OnAreaClick;
            ViewMain.OnAreaRightClick -= ViewMain_OnAreaRightClick;
            ViewMain.OnAreaDoubleClick -= ViewMain_OnAreaDoubleClick;
            ViewMain.OnExpandClick -= ViewMain_OnExpandClick;
            ViewCheckbox.OnClick -= ViewCheckbox_OnClick;
        }

        private void ViewMain_OnAreaRightClick()
        {
            listener?.Node_OnAreaRightClick(this);
        }
        private void ViewMain_OnAreaClick()
        {
            listener?.Node_OnAreaClick(this);
        }
        private void ViewMain_OnAreaDoubleClick()
        {
            listener?.Node_OnAreaDoubleClick(this);
        }
        private void ViewMain_OnExpandClick()
        {
            listener?.Node_OnToggleExpandClick(this);
        }
        /// <summary>
        /// Unlike the other handlers, this one calls the listener without a null-conditional.
        /// </summary>
        private void ViewCheckbox_OnClick()
        {
            listener.Node_OnCheckboxClick(this);
        }

        /// <summary>
        /// Order: views run `BeforeRelease`, handlers are detached, the views are recycled into the
        /// pool, then the references are cleared so `IsViewExist` turns false.
        /// </summary>
        public override void Release()
        {
            if (IsViewExist)
            {
                ViewMain.BeforeRelease();
                ViewCheckbox.BeforeRelease();
                UnsubscribeFromView();
                ViewMain.CallRecycle();
                ViewCheckbox.CallRecycle();
                ViewMain = null;
                ViewCheckbox = null;
            }
        }

        /// <summary>
        /// Does nothing if views already exist. The checkbox goes under content1 and the main view
        /// under content2, and handlers are attached before the first refresh.
        /// </summary>
        public void Create(ObjectsTreeElementViewCheckbox checkboxPrefab, RectTransform content1, ObjectsTreeElementViewMain mainPrefab, RectTransform content2)
        {
            if (!IsViewExist)
            {
                ViewCheckbox = ElementsPool.Spawn<ObjectsTreeElementViewCheckbox>(checkboxPrefab, content1);
                ViewMain = ElementsPool.Spawn<ObjectsTreeElementViewMain>(mainPrefab, content2);
                SubscribeForView();
                RefreshView();
            }
        }

        /// <summary>
        /// With worldPositionStays false, each view keeps its local position and size under the new
        /// parent.
        /// </summary>
        public void MoveViewItemsToTransforms(RectTransform content1, RectTransform content2)
        {
            if (IsViewExist)
            {
                ViewCheckbox.GAME_OBJ.transform.SetParent(content1, false);
                ViewMain.GAME_OBJ.transform.SetParent(content2, false);
            }
        }

        /// <summary>
        /// Measured once, when a main view exists; it stays null without a view. Nothing in this
        /// class resets it, so later renames keep the first width.
        /// </summary>
        private float? lastPreferredWidth;
        public override float? GetPreferredWidth()
        {
            if (lastPreferredWidth == null && ViewMain != null)
            {
                lastPreferredWidth = ViewMain.GetPreferredWidth();
            }
            return lastPreferredWidth;
        }

        /// <summary>
        /// Does nothing when the node has no view.
        /// </summary>
        public override void RefreshSelectionBorders(bool previousHasTheBorders)
        {
            ViewMain?.RefreshSelectionBorders(previousHasTheBorders);
        }

        /// <summary>
        /// Reports false when the node has no view.
        /// </summary>
        public override bool HasSelectionBorders()
        {
            return ViewMain?.HasSelectionBorders() ?? false;
        }

        #endregion
    }
}
