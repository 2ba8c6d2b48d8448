/*
 * Draws marker bars inside a container, one for each run of overlapping elements, mapping element
 * positions from content of totalHeight units onto the container's pixel height. Call Prepare,
 * then AddElement for each element, then Finish. Only the open interval is checked for merging, so
 * an element that starts before it or after its end always opens a new bar. Bars are spawned from
 * a pool and recycled by Clear.
 */
using System.Collections.Generic;
using UnityEngine;

public class IntervalsHighlight : MonoBehaviour
{
    [SerializeField] public RectTransform container;
    [SerializeField] private RectTransform intervalPrefab;
    /// <summary>
    /// Smallest bar height in pixels, and also the height each merged element adds when Create caps
    /// a bar's size.
    /// </summary>
    [SerializeField] int minIntervalSize = 3;

    List<RectTransform> currentIntervals = new List<RectTransform>();
    Interval currentInterval;
    /// <summary>
    /// Both sizes start at 1 so the scaling in CalculatePixelInterval never divides by zero before
    /// Prepare runs.
    /// </summary>
    int totalHeight = 1;
    int scrollSize = 1;

    private void Awake()
    {
        ObjectPool.CreatePool(intervalPrefab);
    }

    public float GetContainerSize()
    {
        return container.rect.height;
    }

    public void Clear()
    {
        currentIntervals.ForEach(p => p.Recycle());
        currentIntervals.Clear();
    }

    /// <summary>
    /// Resets state for a new pass and samples the container height once, so a resize during the
    /// pass is not seen.
    /// </summary>
    public void Prepare(float totalHeight)
    {
        Clear();
        this.totalHeight = Mathf.RoundToInt(totalHeight);
        scrollSize = Mathf.RoundToInt(GetContainerSize());
        currentInterval = null;
    }

    public void AddElement(float elemY, float elemHeight)
    {
        CalculatePixelInterval(elemY, elemHeight, out int elemPixelStart, out int elemPixelEnd);
        bool addedToCurrentInterval = false;
        //can add to currenInterval ?
        if (currentInterval != null){
            // The element joins the open interval when its start lies within it; the interval's
            // end only grows.
            if (currentInterval.start <= elemPixelStart && currentInterval.end >= elemPixelStart)
            {
                if(currentInterval.end < elemPixelEnd)
                {
                    currentInterval.end = elemPixelEnd;
                } 
                currentInterval.elementsCount++;
                addedToCurrentInterval = true;
            }
        }
        if (!addedToCurrentInterval)
        {
            if (currentInterval != null)
            {
                // The open interval is drawn only when it is closed, which is why Finish must run
                // after the last element.
                Create(currentInterval);
            }
            if (elemPixelEnd - elemPixelStart < minIntervalSize)
            {
                // Example: start 40, end 41 with minIntervalSize 3 gives end 43.
                elemPixelEnd = elemPixelStart + minIntervalSize;
            }
            currentInterval = new Interval(elemPixelStart, elemPixelEnd);
        }
    }

    public void Finish()
    {
        if (currentInterval != null)
        {
            Create(currentInterval);
        }
    }

    private void Create(Interval interval)
    {
        if (interval != null)
        {
            int intervalSize = interval.end - interval.start;
            // Example: an interval spanning 0..50 that holds 2 elements with minIntervalSize 3 is
            // drawn only 6 pixels tall.
            intervalSize = Mathf.Min(intervalSize, interval.elementsCount * minIntervalSize);
            var rect = intervalPrefab.Spawn(container);
            // The y value is negated so the bar sits start pixels below the anchor.
            rect.anchoredPosition = new Vector2(0, -(float)(interval.start));
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, intervalSize);
            currentIntervals.Add(rect);
        }
    }

    private void CalculatePixelInterval(float elemBottom, float elemHeight, out int start, out int end)
    {
        start = Mathf.FloorToInt((elemBottom / totalHeight) * scrollSize);
        end = start + Mathf.CeilToInt((elemHeight / totalHeight) * scrollSize);
        // Shifts an overflowing interval up so it ends at the bottom. Example: totalHeight 1000,
        // scrollSize 200, bottom 950, height 100 gives start 190 and end 210, so delta 10 gives
        // 180..200.
        if (end > scrollSize)
        {
            var delta = end - scrollSize;
            end -= delta;
            start -= delta;
        }
    }

    private class Interval
    {
        public int start;
        public int end;
        public int elementsCount;

        public Interval(int start, int end)
        {
            this.start = start;
            this.end = end;
            this.elementsCount = 1;
        }
    }
}
