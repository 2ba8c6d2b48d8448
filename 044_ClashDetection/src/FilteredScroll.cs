/*
 * Generic scroll list that holds view models, links them to a list builder, and marks each one
 * filtered or not whenever the filter reports a change. After each change the builder is marked
 * dirty and the number of passing items is published; the count event fires only when that number
 * differs from the previous one.
 */
using System;
using System.Collections.Generic;

using UnityEngine;



public class FilteredScroll<B, M, V> : MonoBehaviour where B : ReusableItemControllerBase<M>
where M : IViewModel5<V> where V : Component, IView5
{
    public B listBuilder;
    public SimpleFilterViewImpl5 filterInput;


    [NonSerialized] public FilterImpl<M> filter = new FilterImpl<M>();
    [NonSerialized] public List<M> items = new List<M>();

    private int _filterMatchedItemsCount = 0;
    public int FilterMatchedItemsCount
    {
        get { return _filterMatchedItemsCount; }
        private set 
        {
            if (_filterMatchedItemsCount != value)
            {
                _filterMatchedItemsCount = value;
                OnFilterMatchedItemsCountWasChanged?.Invoke();
            }
        }
    }
    public event Action OnFilterMatchedItemsCountWasChanged;

    /// <summary>
    /// Must run once before use: it links the items list to the builder by reference and subscribes
    /// to filter changes, so later edits to items are seen on the next refresh.
    /// </summary>
    public virtual void Init()
    {
        listBuilder.LinkList(items);

        if (filter != null)
        {
            filter.OnFilterChanged += HandleOnFilterChanged;
        }
    }

    public void ConnectRequest(SearchRequest5<M> request)
    {
        if (filter != null && request != null)
            filter.ConnectRequest(request);
    }

    /// <summary>
    /// Example: with 5 items of which 2 pass, three get isFiltered true and the count becomes 2; if
    /// it was already 2, no count event is raised.
    /// </summary>
    protected virtual void HandleOnFilterChanged()
    {
        var matchCount = 0;
        for (int i = 0; i < items.Count; i++)
        {
            items[i].isFiltered = !filter.PassFilter(items[i]);
            if (!items[i].isFiltered)
                matchCount++;
        }
        listBuilder.SetDirty();
        FilterMatchedItemsCount = matchCount;
    }

    /// Use this method to set active state of `FilteredScroll`. Use it instead of `gameObject.SetActive(value)` to relink props.
    public bool IsActive 
    {
        get { return listBuilder.IsActive; }
        set { listBuilder.IsActive = value; }
    }
}
