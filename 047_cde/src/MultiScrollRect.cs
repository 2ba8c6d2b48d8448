/*
 * Drives several stacked ScrollRects with one shared vertical scrollbar, treating their overflows
 * as one range in which scrollbar value 1 is the top and 0 the bottom. Scrollbar moves, wheel
 * input and drags all end in SetScrollValue, and the scrollbar's change handler then splits the
 * position across the elements in order, so each element scrolls fully before the next one starts.
 * Update polls the elements: a changed overflow triggers RefreshSize, which keeps the top, the
 * bottom or the pixel offset, and a scroll made inside an element is mapped back onto the
 * scrollbar.
 */
using JetBrains.Annotations;
using System;
using aux;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MultiScrollRect : MonoBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    [Serializable]
    private class ScrollRectWrapper
    {
        [CanBeNull]
        public GameObject Container;

        [NotNull]
        public ScrollRect Scroll;

        /// <summary>
        /// The scrollable overflow in pixels: content height minus viewport height, never negative.
        /// It is 0 while a set Container is inactive, so hidden elements take no share of the
        /// range.
        /// </summary>
        public float ScrollHeight => (Container == null || Container.activeSelf) ? Mathf.Max(0, Scroll.content.rect.height - Scroll.viewport.rect.height) : 0;

        [NonSerialized]
        public float NormalizedSize;

        [NonSerialized]
        public float CachedContentHeight;

        [NonSerialized]
        public float CachedScrollPosition;
    }

    private enum ScrollPosition
    {
        Top = 0,
        Bot = 1,
        Custom = 2,
    }

    [SerializeField]
    private RectTransform rectTransform;

    [SerializeField]
    private ScrollRectWrapper[] elements;

    [SerializeField]
    private Scrollbar verticalScrollbar;

    [SerializeField]
    private float scrollSensitivity;

    private float scrollHeight;
    private float startScrollValue;
    private float startScrollPosition;
    private bool dragging;

    private ScrollPosition scrollState;
    private float topOffset;

    private void Awake()
    {
        RefreshSize();
    }

    private void Update()
    {
        for (int i = 0; i < elements.Length; ++i)
        {
            var element = elements[i];

            // Only the first difference per frame is handled, and each refresh re-caches the
            // values for all elements.
            if (element.ScrollHeight != element.CachedContentHeight)
            {
                RefreshSize();
                return;
            }

            if (element.Scroll.verticalNormalizedPosition != element.CachedScrollPosition)
            {
                RefreshPositionByScrollRect();
                return;
            }
        }
    }

    private void OnEnable()
    {
        verticalScrollbar.onValueChanged.AddListener(ScrollbarValueChangedHandler);
    }

    private void OnDisable()
    {
        verticalScrollbar.onValueChanged.RemoveListener(ScrollbarValueChangedHandler);
    }

    public void Move(float value)
    {
        var packValue = value / scrollHeight;
        SetScrollValue(verticalScrollbar.value - packValue);
    }

    private void ScrollbarValueChangedHandler(float value)
    {
        // Turns the value into distance from the top, then lets each element consume its share in
        // order. With shares 0.75 and 0.25, scrollbar 0.5 gives distance 0.5: the first element
        // gets 0.5/0.75 = 0.67, position 0.33, and the second clamps to 0 and stays at the top.
        // Scrollbar 0.1 instead leaves the second element 0.15/0.25 = 0.6, position 0.4.
        value = 1f - value;

        for (int i = 0; i < elements.Length; ++i)
        {
            var e = Mathf.Clamp01(value / elements[i].NormalizedSize);
            elements[i].Scroll.verticalNormalizedPosition = 1f - e;

            value -= elements[i].NormalizedSize;
        }

        // Caching the new positions stops Update from reading this change as a scroll made inside
        // an element.
        RefreshContentPosition();
    }

    public void RefreshSize()
    {
        SaveCurrentPosition();

        scrollHeight = 0;
        for (int i = 0; i < elements.Length; ++i)
        {
            scrollHeight += elements[i].ScrollHeight;
            elements[i].CachedContentHeight = elements[i].ScrollHeight;
        }

        if (scrollHeight == 0f)
        {
            verticalScrollbar.gameObject.SetActive(false);
            return;
        }

        for (int i = 0; i < elements.Length; ++i)
        {
            elements[i].NormalizedSize = elements[i].ScrollHeight / scrollHeight;
        }

        // The handle size is visible height over visible height plus overflow: a rect 600 high
        // with 400 overflow gives 0.6. The handle never drops below 0.1.
        float height = Mathf.Clamp01(rectTransform.rect.height / (rectTransform.rect.height + scrollHeight));
        verticalScrollbar.size = Mathf.Max(0.1f, height);
        verticalScrollbar.gameObject.SetActive(height < 1f);

        RestoreCurrentPosition();
    }

    public void OnScroll(PointerEventData eventData)
    {
        Vector2 scrollDelta = eventData.scrollDelta;
        if (scrollDelta.y == 0f)
        {
            return;
        }

        // Pixels become a fraction, and a positive delta moves toward the top: sensitivity 40,
        // scrollHeight 400 and a delta of 1 add 0.1.
        scrollDelta.y *= scrollSensitivity;
        float positionValueDelta = scrollDelta.y / scrollHeight;
        SetScrollValue(verticalScrollbar.value + positionValueDelta);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (UnityHelpersShared.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out var position))
        {
            dragging = true;
            startScrollValue = verticalScrollbar.value;
            startScrollPosition = position.y;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (dragging)
        {
            if (UnityHelpersShared.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out var position))
            {
                // The offset is measured from the drag start, not the last frame, so 40 units up
                // with scrollHeight 400 gives the start value plus 0.1.
                float positionValueDelta = (position.y - startScrollPosition) / scrollHeight;
                SetScrollValue(startScrollValue + positionValueDelta);
            }
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (dragging)
        {
            dragging = false;
        }
    }

    private void SetScrollValue(float v)
    {
        // Setting the scrollbar raises onValueChanged when the value changes and the listener is
        // attached, which moves the elements before their positions are cached.
        v = Mathf.Clamp01(v);
        verticalScrollbar.value = v;
        RefreshContentPosition();
    }

    private void RefreshContentPosition()
    {
        for (int i = 0; i < elements.Length; ++i)
        {
            elements[i].CachedScrollPosition = elements[i].Scroll.verticalNormalizedPosition;
        }
    }

    private void RefreshPositionByScrollRect()
    {
        // Inverse of the change handler: elements at the bottom add their whole share, and the
        // first element not at the bottom adds its partial share and ends the walk. Positions 0
        // and 0.4 with shares 0.75 and 0.25 give 0.9, so the scrollbar is set to 0.1.
        float value = 0f;
        for (int i = 0; i < elements.Length; ++i)
        {
            float v = 1f - elements[i].Scroll.verticalNormalizedPosition; // 0 top 1 bot
            if (v == 1f)
            {
                value += elements[i].NormalizedSize;
                continue;
            }

            value += v * elements[i].NormalizedSize;
            break;
        }

        SetScrollValue(1 - value);
    }

    public bool ConsumeOnScrollByScrollRect([NotNull] ScrollRect element, PointerEventData eventData)
    {
        // A ScrollRect that is not among the elements gets false and scrolls on its own. When
        // processed, the wheel drives the shared scrollbar.
        int elementIndex = elements.IndexOf(e => e.Scroll == element);
        if (elementIndex == -1)
        {
            return false;
        }

        bool process = false;

        // ScrollRect для нижних элементов ещё есть резерв для скрола, тогда прерываемся дальнейшим вычислениям. 
        for (int i = 0; i < elements.Length; ++i)
        {
            if (elements[i].Scroll.verticalNormalizedPosition > 0)
            {
                process = true;
                break;
            }

            if (i == elementIndex && elements[i].Scroll.verticalNormalizedPosition > 0 && elements[i].Scroll.verticalNormalizedPosition < 1)
            {
                process = false;
                break;
            }

            if (i >= elementIndex)
            {
                process = true;
                break;
            }
        }

        if (process)
        {
            OnScroll(eventData);
        }

        return process;
    }

    private void SaveCurrentPosition()
    {
        if (verticalScrollbar.value == 1f || scrollHeight == 0f) // to top
        {
            scrollState = ScrollPosition.Top;
            return;
        }

        if (verticalScrollbar.value == 0f) // to bot
        {
            scrollState = ScrollPosition.Bot;
            return;
        }

        scrollState = ScrollPosition.Custom;
        topOffset = GetTopOffset();
    }

    private void RestoreCurrentPosition()
    {
        switch (scrollState)
        {
            case ScrollPosition.Top:
            {
                SetScrollValue(1f);
                // The Scrollbar skips onValueChanged when the value is unchanged, and in Awake the
                // listener is not attached yet because OnEnable runs later. The handler is
                // therefore called directly to lay out the new sizes.
                ScrollbarValueChangedHandler(1f);
                break;
            }
            case ScrollPosition.Bot:
            {
                SetScrollValue(0f);
                ScrollbarValueChangedHandler(0f);
                break;
            }
            default:
            {
                // Keeps the pixel distance from the top: 0.5 of 400 is 200 pixels, and if the
                // total grows to 800 the scrollbar becomes 1 - 200/800 = 0.75.
                SetTopOffset(topOffset);
                break;
            }
        }
    }

    private float GetTopOffset() => (1f - verticalScrollbar.value) * scrollHeight;

    private void SetTopOffset(float value)
    {
        float v = Mathf.Clamp01(value / scrollHeight);
        SetScrollValue(1f - v);
    }
}
