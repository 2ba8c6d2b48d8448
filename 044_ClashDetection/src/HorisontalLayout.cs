/*
 * Lays out registered elements in one row inside its iGUIElement, sorted by order. As many
 * elements as fit at minElementWidth share the width equally, and the rest are disabled. Update
 * reruns the layout when the holder's width changes or an element's IgnoreLayout flips.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using iGUI;

[ExecuteInEditMode()]
[RequireComponent(typeof(iGUIElement))]
public class HorisontalLayout : MonoBehaviour
{
    [Serializable]
    public class Element2Disable
    {
        public int threshold;
        public iGUIElement elem;
    }

    [SerializeField]
    private float minElementWidth = 110f;

    [SerializeField]
    private List<MyLayoutElement> contrallableContainers = new List<MyLayoutElement>();

    private iGUIElement _holder;
    private float lastWidth;
    [SerializeField]
    private bool forceRefresh;

    private iGUIElement holder
    {
        get
        {
            if (_holder == null)
            {
                _holder = GetComponent<iGUIElement>();
            }

            return _holder;
        }
    }

    private void Awake()
    {
        // Subscriptions are made only here, so elements added to the list later do not trigger a
        // relayout when their IgnoreLayout changes.
        for (var i=0; i< contrallableContainers.Count; i++)
        {
            contrallableContainers[i].OnIgnoreLayoutChanged += () => { forceRefresh = true; };
        }

        contrallableContainers.Sort((x, y) => x.order.CompareTo(y.order));
    }

    void Update()
    {
        if (forceRefresh || holder.rect.width != lastWidth)
        {
            lastWidth = holder.rect.width;
            forceRefresh = false;
            Refresh();
        }
    }

    private void Refresh()
    {
        // Ignored elements are excluded, so they are neither resized nor hidden.
        var list = contrallableContainers.FindAll((e) => !e.IgnoreLayout);
        
        var currentCount = list.Count;
        if (currentCount == 0)
        {
            return;
        }

        // For example, a width of 350 with minElementWidth 110 fits 3. With 5 active elements the
        // first 3 get about 116.7 each and the last 2 are disabled.
        var numberOfVisibleElements = Mathf.Min(Mathf.FloorToInt(holder.rect.width / minElementWidth), currentCount);
        var elementWidth = numberOfVisibleElements > 0 ? holder.rect.width / numberOfVisibleElements : 0;

        for (var i = 0; i < list.Count; i++)
        {
            var needShow = i < numberOfVisibleElements;

            var elem = list[i].element;
            elem.enabled = needShow;
            
            if (needShow)
            {
                elem.positionAndSize.width = elementWidth;
            }
        }

        holder.refreshRect();
    }
}
