/*
 * Virtualizes a vertical ScrollRect list: a view model holds a pooled view only while its slot
 * lies within the viewport plus a margin of extraRowsCount rows. Update checks at most once per
 * updateInterval, or at once when the list is dirty, and it skips the work if the normalized
 * scroll position has not moved. RefreshElementsVisibility lays out unfiltered elements at a fixed
 * height plus spacing and sets the content height. It also pulls the content back to y 0 when the
 * content has left the view. ShowElement scrolls an element into view one frame later.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class ReusableItemController5<M, V> : ReusableItemControllerBase<M> where M : IViewModel5<V> where V : Component, IView5
{
    /// <summary>
    /// Gates Update. Turning it on through IsActive also marks the list dirty.
    /// </summary>
    [System.NonSerialized] private bool isEnabled;
    [SerializeField] protected ScrollRect scrollView;
    private RectTransform content;
    private RectTransform scrollViewTransform;
    [SerializeField] protected V itemPrefab;
    /// <summary>
    /// Forces a refresh on the next Update regardless of the timer and the scroll position. It
    /// stays true after a refresh only when the content position had to be reset.
    /// </summary>
    [SerializeField] private bool listIsDirty;
    [SerializeField] protected int top;
    [SerializeField] protected int bottom;
    [SerializeField] protected int spacing;
    /// <summary>
    /// Counts down to the next throttled check and is reset to updateInterval whenever a check
    /// runs.
    /// </summary>
    private float scrollCurrentTime;
    [SerializeField] protected int startingPool = 10;
    [SerializeField] protected int extraRowsCount = 2;
    [SerializeField] protected float updateInterval = 0.2f;
    [SerializeField] protected float elemHeight = 48;

    protected List<M> elements = new List<M>();
    /// <summary>
    /// Normalized position at the last refresh. Starting at -1 makes the first timed check differ
    /// from any valid position.
    /// </summary>
    private float lastUpdatePosition = -1;
    /// <summary>
    /// Margin in content units, above and below the viewport, within which views are kept. Start
    /// recomputes it.
    /// </summary>
    private float renderDistance = 100;
	
	protected virtual void Start()
	{
        scrollViewTransform = scrollView.transform as RectTransform;
		content = scrollView.content;
		// Creates a pool of startingPool copies of the item prefab before any view is needed.
		itemPrefab.gameObject.CreatePool(startingPool);
        // Example: 2 extra rows of height 48 give a 96-unit margin.
        renderDistance = extraRowsCount * elemHeight;
    }

    public float GetHeightForXElements(int elements)
    {
        // Example: 3 elements with top 4, bottom 4, height 48 and spacing 2 give 4+4+144+4 = 156.
        // With zero elements the result is the two paddings minus one spacing.
        return top + bottom + elements * elemHeight + (elements - 1) * spacing;
    }

    public override bool IsActive
	{
        get
		{
            return isEnabled;
        }

        set
		{
            isEnabled = value;

            if (isEnabled)
			{
                SetDirty();
            }
        }
    }
	
	public override void LinkList(List<M> pElems)
    {
        elements = pElems;
        SetDirty();
    }

    public override void SetDirty()
    {
        listIsDirty = true;
    }

    public override void Release()
    {
        foreach(var elem in elements)
        {
            elem.Release();
        }
    }

    protected virtual void Update()
    {
        if ( ! isEnabled)
        {
            return;
        }

		//update less often
        scrollCurrentTime -= Time.deltaTime;
        if (listIsDirty || scrollCurrentTime <= 0)
		{
            scrollCurrentTime = updateInterval; //reset update timer			
            var currPos = scrollView.verticalNormalizedPosition;
            // A timed check does nothing when the list is clean and the position moved by less
            // than 0.0001.
            if ( ! listIsDirty && 
                System.Math.Abs(lastUpdatePosition - currPos) < 0.0001f)
            {
                return;
            }
            
            // A position outside 0..1 is clamped before it is stored and used for layout.
            if (currPos < 0 || currPos > 1)
            {
                scrollView.verticalNormalizedPosition = Mathf.Clamp01(currPos);
            }
			
            lastUpdatePosition = scrollView.verticalNormalizedPosition;
            RefreshElementsVisibility();
        }       
    }

    /// <summary>
    /// Counts the unfiltered elements before the match to get its visible row index. Elements are
    /// compared by reference, and nothing happens when the element is not in the list.
    /// </summary>
    public void FocusOnElement(M elem)
    {
        int visVerId = 0;
        bool found = false;
        for(int i = 0; i < elements.Count; ++i)
        {
            if ((object)elements[i] == (object)elem)
            {
                found = true;
                break;
            }
            if( ! elements[i].isFiltered)
            {
                ++visVerId;
            }
        }

        if (found)
        {
            ShowElement(visVerId);
        }
    }

    public void ShowElement(int indx)
    {
        StartCoroutine(ShowElementCrt(indx));
    }

    IEnumerator ShowElementCrt(int indx)
    {
        yield return null; // wait a frame, so RefreshElementsVisibility has been called in Update()

        float topOffset = UIHelperShared.TopOffset(scrollView);
        float triggerHeight = scrollView.viewport.rect.height;
        float bottomOffset = topOffset + triggerHeight;
        // Example: index 2 with top 4, height 48 and spacing 2 gives an element top of 104 and a
        // bottom of 152.
        float elem_ytop = top + (float)indx * elemHeight;
        elem_ytop += spacing * indx;
        float elem_ybot = elem_ytop + elemHeight;
        // Scrolls only as far as needed, aligning the element's top when it is above the view or
        // its bottom when it is below. An element already fully visible leaves the offset
        // unchanged.
        if (elem_ytop < topOffset)
        {
            SetTopOffsetNow(elem_ytop);
        }
        else if (elem_ybot > bottomOffset)
        {
            SetTopOffsetNow(elem_ybot - triggerHeight);
        }

        // Marks the list dirty so that the next Update repaints at the new offset.
        this.SetDirty();
    }    

    public void SetTopOffsetNow(float offset)
    {
        UIHelperShared.SetTopOffset(scrollView, scrollViewTransform, offset);
    }

    public float GetBottomOffset()
    {
        return UIHelperShared.BottomOffset(scrollView, scrollViewTransform);
    }

    public void SetBottomOffset(float offset)
    {
        UIHelperShared.SetBottomOffset(scrollView, scrollViewTransform, offset);
    }

    public float GetContentHeight()
    {
        return content.sizeDelta.y;
    }

    /// <summary>
    /// Walks every element once, in list order, giving each unfiltered one a slot and a view or a
    /// release. It then sizes the content and corrects a content position that is out of view.
    /// </summary>
    private void RefreshElementsVisibility()
    {
        float topOffset = UIHelperShared.TopOffset(scrollView);
        // The visible band in content coordinates, widened by renderDistance on both sides.
        float ymin = topOffset - renderDistance;
        float ymax = topOffset + scrollViewTransform.rect.height + renderDistance;
        float elem_ypos = bottom;
        bool isFirstElem = true;
		
        foreach(var elem in elements)
        {
            // Filtered elements release their views and take no space in the layout.
            if (elem.isFiltered)
            {
                elem.Release();
                continue;
            }
			
            if ( ! isFirstElem)
            {
                elem_ypos += spacing;
            }

            float elem_ytop = elem_ypos;
            float elem_ybot = elem_ypos + elemHeight;
				
            // Elements wholly outside the widened band give their view back, and the rest are
            // painted at their y position.
            if (elem_ybot < ymin || elem_ytop > ymax)
            {
                elem.Release();
            }
            else
            {
                elem.Repaint(itemPrefab, content, elem_ytop);
            }

            elem_ypos = elem_ybot;
			isFirstElem = false;
        }

        // Example: two elements of height 48 with spacing 2 and both paddings 4 give 4+48+2+48+4 =
        // 106.
        float totalContentHeight = elem_ypos + top;
        bool needRebuild = false;
        content.sizeDelta = new Vector2(content.sizeDelta.x, totalContentHeight);
        {
            // Content shorter than the viewport is pinned to y 0. An actual move schedules another
            // refresh, because the layout above used the old offset.
            if (scrollViewTransform.rect.height > content.sizeDelta.y) //content is smaller than display area
            {
                var bottomAnchored = content.anchoredPosition; //because precise comparion can be inacurrate due to float value
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
                if (bottomAnchored != content.anchoredPosition) //so, hard reset to top!
                {
                    Debug.LogError("new rebuild");
                    needRebuild = true;
                }
            }

            // Content scrolled entirely past either edge of the viewport is also reset to y 0,
            // under the same re-refresh rule.
            bool isBelowUp = -content.anchoredPosition.y >= scrollView.viewport.rect.height;
            bool isAboveDown = -content.anchoredPosition.y + totalContentHeight <= 0;
            if (isBelowUp || isAboveDown)
            {
                var bottomAnchored = content.anchoredPosition; //because precise comparion can be inacurrate due to float value
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
                if (bottomAnchored != content.anchoredPosition) //so, hard reset to top!
                {
                    Debug.LogError("new rebuild 2 " + isBelowUp + " " + isAboveDown);
                    needRebuild = true;
                }
            }
        }
 
        // Staying dirty makes the next Update lay out again at once against the reset position.
        listIsDirty = needRebuild;
    }
}
