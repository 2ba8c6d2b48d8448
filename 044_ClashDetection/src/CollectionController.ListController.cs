/*
 * Shows model items in a flat list, keeping one pooled view per integer node id. Subclasses place
 * views in RefreshNodes and call Spawn for each id in range. After each refresh, views that were
 * not re-rendered in the current frame are released and dropped from the cache. Only centering on
 * a focused index is supported, since the top index is always -1.
 */
using System.Collections.Generic;
using UnityEngine;



/// <summary>
/// shows items from model in a list
/// </summary>
public abstract class ListController : CollectionController
{
    #region setup
    Dictionary<int, NodeView> model2viewCache = new Dictionary<int, NodeView>();
    //removes after refresh
    List<KeyValuePair<int, NodeView>> obsoleteNodes = new List<KeyValuePair<int, NodeView>>();
    #endregion

    #region  refresh
    protected int _focusedElementIndex; //the element in this index will be shown aligned by view as center

    protected abstract void Initialize(NodeView view);

    protected override int IndexOfElementThatWillBePlacedInTopNextRefresh => -1;
    protected override int IndexOfElementThatWillBePlacedInCenterNextRefresh => _focusedElementIndex;
    protected override void ResetTopAndCenteredIndexes()
    {
        _focusedElementIndex = -1;
    }
    protected override void ReleaseNodes()
    {
        foreach (KeyValuePair<int, NodeView> item in model2viewCache)
        {
            item.Value.Release();
        }
        model2viewCache.Clear();
    }

    /// <summary>
    /// Obsolete entries go into a separate list first, because removing from the dictionary while
    /// enumerating it would throw.
    /// </summary>
    protected override void ReleaseObsoleteNodes()
    {
        foreach (KeyValuePair<int, NodeView> item in model2viewCache)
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

    protected NodeView GetView(int nodeId)
    {
        NodeView res;
        bool found = model2viewCache.TryGetValue(nodeId, out res);
        return found ? res : null;
    }

    /// <summary>
    /// Returns the cached view for the id if there is one. Otherwise it builds a view, parents it
    /// under the content holder without keeping world position, and caches it. A null build result
    /// is returned without caching.
    /// </summary>
    protected NodeView Spawn(int nodeId, int viewType)
    {
        NodeView res = GetView(nodeId);
        if (res != null)
            return res;

        res = nodeViewBuilder.Build(viewType);
        if (res == null)
            return res;

        res.transform.SetParent(ContentHolder, false);
        res.Controller = this;
        Initialize(res);
        model2viewCache.Add(nodeId, res);
        return res;
    }

    protected override void LateUpdateImpl() { }
    #endregion
}
