/*
 * Tree counterpart of the list controller. Spawned TreeNodeView objects are cached per INode,
 * subclasses refresh them and wire their events in InitializeHandlers, and after each refresh
 * views not stamped this frame are released. Both top and center alignment indexes are kept; -1
 * means none is queued, and the base refresh consumes them.
 */
using aux;
using input2;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public abstract partial class TreeController : CollectionController
{
    #region setup
    protected Dictionary<INode, TreeNodeView> model2viewCache = new Dictionary<INode, TreeNodeView>();
    #endregion

    #region refresh
    protected override int IndexOfElementThatWillBePlacedInTopNextRefresh => _indexOfEelementThatWillBePlacedInTopNextRefresh;
    protected override int IndexOfElementThatWillBePlacedInCenterNextRefresh => _indexOfEelementThatWillBePlacedInCenterNextRefresh;

    protected override void ResetTopAndCenteredIndexes()
    {
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = -1;
        _indexOfEelementThatWillBePlacedInTopNextRefresh = -1;
    }

    protected abstract int GetNodeIndexInTree(INode node);
    /// <summary>
    /// Starts from 1 and adds one plus the sibling index at each ancestor level. Example: a node
    /// third under P, with P first under a root, gives 1 + (1 + 2) = 4, then + (1 + 0) = 5, and the
    /// root has no parent. Returns -1 if any ancestor does not list its child.
    /// </summary>
    protected virtual int GetNodeIndexInUnfoldedTree(INode node)
    {
        int indexInUnfoldedTree = 1;
        var parent = node.Parent;
        while (parent != null)
        {
            int indexInParent = parent.IndexOf(node);
            if (indexInParent == -1)
                return -1; //the parent may not contain the node because of filtering or something
            indexInUnfoldedTree += 1 + indexInParent;
            node = parent;
            parent = node.Parent;
        }
        return indexInUnfoldedTree;
    }

    //removes after refresh
    List<KeyValuePair<INode, TreeNodeView>> obsoleteNodes = new List<KeyValuePair<INode, TreeNodeView>>();
    protected int _indexOfEelementThatWillBePlacedInTopNextRefresh; //the element in this index will be shown aligned by view as top element
    protected int _indexOfEelementThatWillBePlacedInCenterNextRefresh; //the element in this index will be shown aligned by view as center element
    /// <summary>
    /// Obsolete entries are collected first, since the dictionary cannot be modified while it is
    /// being enumerated.
    /// </summary>
    protected override void ReleaseObsoleteNodes()
    {
        foreach (KeyValuePair<INode, TreeNodeView> item in model2viewCache)
        {
            bool isObsoleteNode = item.Value.WasRenderedInFrame < Time.renderedFrameCount;
            if (isObsoleteNode)
                obsoleteNodes.Add(item);
        }
        if (obsoleteNodes.Count == 0)
            return;

        foreach (var node in obsoleteNodes)
        {
            node.Value.Release();
            model2viewCache.Remove(node.Key);
        }
        obsoleteNodes.Clear();
    }

    /// <summary>
    /// Does nothing for a null node or a node without a spawned view.
    /// </summary>
    protected void ReleaseNode(INode node)
    {
        if (node == null)
            return;
        TreeNodeView obj;
        if (!model2viewCache.TryGetValue(node, out obj)) //obj is not spawnd
            return;
        obj.Release();
        model2viewCache.Remove(node);
    }
    protected override void ReleaseNodes()
    {
        foreach (KeyValuePair<INode, TreeNodeView> item in model2viewCache)
        {
            item.Value.Release();
        }
        model2viewCache.Clear();
    }

    public TreeNodeView GetView(INode node)
    {
        if (node == null)
            return null;

        TreeNodeView res;
        bool found = model2viewCache.TryGetValue(node, out res);

        return found ? res : null;
    }

    /// <summary>
    /// The using block disposes the ActionDisposer on every return path. Its lambda captures view
    /// by reference, so it sees the final cached or new view and skips null. A view built here is
    /// cached before InitializeHandlers runs. A build result that is not a TreeNodeView returns
    /// null and is not cached.
    /// </summary>
    protected TreeNodeView Spawn(INode node, int viewId, Transform container)
    {
        TreeNodeView view = GetView(node);
        using (new ActionDisposer(() =>
        {
            if (view == null)
                return;
            view.transform.SetParent(container, false);
        }))
        {
            if (view != null)
                return view;

            view = nodeViewBuilder.Build(viewId) as TreeNodeView;
            if (view == null)
                return null;
            view.Controller = this;
            model2viewCache.Add(node, view);
            InitializeHandlers(view);
            return view;
        }
    }

    protected TreeNodeView Spawn(INode node, int viewId)
    {
        return Spawn(node, viewId, ContentHolder);
    }
    protected abstract ICollection<INode> GetNodes(INode node1, INode node2);
    #endregion

    #region events
    protected abstract void InitializeHandlers(TreeNodeView view);
    #endregion

    #region states
    public abstract bool IsNodeSelected(INode node);
    #endregion
}
