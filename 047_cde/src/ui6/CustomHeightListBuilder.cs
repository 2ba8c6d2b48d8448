// Written from its callers: the base of the virtualized lists whose rows each have their own height
// (CustomHeightListBuilder5 on a ScrollRect, CustomHeightListBuilderIGUI on an iGUI scroll view).
// The subclass reads and writes the scroll state; this base lays the rows out.
using System.Collections;
using UnityEngine;

namespace ui6
{
    /// <summary>
    /// Only rows inside the visible band (plus renderDistance above and below) get a view; filtered
    /// rows take no space. Layout runs in Update while the list is active and dirty, or at once in
    /// ForceRefresh.
    /// </summary>
    public abstract class CustomHeightListBuilder : MonoBehaviour, IListBuilder
    {
        [SerializeField] protected int top = 0;
        [SerializeField] protected int bottom = 0;
        [SerializeField] protected int spacing = 0;
        [SerializeField] protected float renderDistance = 100;

        protected float areaHeight;

        private IElementsHolderCustom holder;
        private bool isActive;
        private bool listIsDirty;
        private float lastScrollPosition = -1;
        private int firstActive = -1;
        private int lastActive = -1;

        public int PaddingTop => top;
        public int PaddingBottom => bottom;
        public int Spacing => spacing;

        protected abstract float GetContentHeight();
        protected abstract float GetScrollPosition();
        protected abstract void SetScrollPosition(float pos);
        protected abstract void SetAreaHeight(float areaHeight);

        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                if (isActive)
                    SetDirty();
            }
        }

        public void LinkList(IElementsHolderCustom elementsHolderCustom)
        {
            holder = elementsHolderCustom;
            SetDirty();
        }

        public void SetDirty()
        {
            listIsDirty = true;
        }

        /// <summary>
        /// Lays the rows out now instead of on the next Update.
        /// </summary>
        public void ForceRefresh()
        {
            listIsDirty = false;
            RefreshElementsVisibility();
        }

        /// <summary>
        /// Drops every row's view; the rows stay linked.
        /// </summary>
        public void Release()
        {
            if (holder == null)
                return;
            for (int i = 0; i < holder.Count; i++)
                holder.Get(i).Release();
            firstActive = lastActive = -1;
        }

        protected virtual void Update()
        {
            if (!isActive || holder == null)
                return;

            var scroll = GetScrollPosition();
            if (listIsDirty || Mathf.Abs(scroll - lastScrollPosition) > 0.01f)
            {
                listIsDirty = false;
                RefreshElementsVisibility();
            }
        }

        /// <summary>
        /// Height of a list of count rows of the same height, paddings and gaps included: 3 rows of
        /// 32 with paddings 8/8 and spacing 4 give 8 + 96 + 8 + 8 = 120.
        /// </summary>
        public float GetHeightForXElementsSameHeight(int count, float elementHeight)
        {
            return top + bottom + count * elementHeight + Mathf.Max(0, count - 1) * spacing;
        }

        /// <summary>
        /// Inclusive range of rows that have a view, or (-1, -1) when none has.
        /// </summary>
        public (int first, int last) GetActiveElements() => (firstActive, lastActive);

        public bool IsElemVisible(IDrawableCustomHeight elem)
        {
            if (!TryGetElementTop(elem, out var elemTop))
                return false;
            var scroll = GetScrollPosition();
            return elemTop >= scroll && elemTop + elem.height <= scroll + GetContentHeight();
        }

        public void ScrollToTop()
        {
            SetScrollPosition(0);
            SetDirty();
        }

        public void ScrollToBottom()
        {
            SetScrollPosition(Mathf.Max(0, areaHeight - GetContentHeight()));
            SetDirty();
        }

        /// <summary>
        /// Moves one visible height down or up, kept inside the list.
        /// </summary>
        public void SwitchPage(bool down)
        {
            var page = GetContentHeight();
            var pos = GetScrollPosition() + (down ? page : -page);
            SetScrollPosition(Mathf.Clamp(pos, 0, Mathf.Max(0, areaHeight - page)));
            SetDirty();
        }

        /// <summary>
        /// A row moved from index from to index to: when it crossed the top of the visible band the
        /// scroll shifts by its height, so the rows on screen do not jump.
        /// </summary>
        public void CompensateFromElementMove(int from, int to)
        {
            if (holder == null || to < 0 || to >= holder.Count)
                return;
            var elem = holder.Get(to);
            if (elem.isFiltered)
                return;

            var scroll = GetScrollPosition();
            TryGetElementTop(elem, out var newTop);
            var delta = elem.height + spacing;
            // Before the move the row stood at from: it passed over the rows now between the two
            // indices.
            var oldTop = newTop + (from > to ? SumHeights(to + 1, from + 1) : -SumHeights(from, to));
            var wasAbove = oldTop + elem.height <= scroll;
            var isAbove = newTop + elem.height <= scroll;
            if (wasAbove && !isAbove)
                SetScrollPosition(Mathf.Max(0, scroll - delta));
            else if (!wasAbove && isAbove)
                SetScrollPosition(scroll + delta);
        }

        /// <summary>
        /// Scrolls so elem is in view: to its top when it lies above the band (or always with
        /// forceIfFound), so that its bottom shows when it lies below, or centred with
        /// centerOnElement. With time above zero and not fast the scroll eases over that many seconds.
        /// </summary>
        public void FocusOnElem(IDrawableCustomHeight elem, float time = 0, bool fast = false, bool forceIfFound = false,
            bool centerOnElement = false)
        {
            if (!TryGetElementTop(elem, out var elemTop))
                return;

            var scroll = GetScrollPosition();
            var visible = GetContentHeight();
            float target = scroll;
            if (centerOnElement)
                target = elemTop + elem.height / 2 - visible / 2;
            else if (forceIfFound || elemTop < scroll)
                target = elemTop;
            else if (elemTop + elem.height > scroll + visible)
                target = elemTop + elem.height - visible;
            target = Mathf.Clamp(target, 0, Mathf.Max(0, areaHeight - visible));

            if (time <= 0 || fast || !isActiveAndEnabled)
            {
                SetScrollPosition(target);
                SetDirty();
            }
            else
            {
                StartCoroutine(ScrollOverTime(scroll, target, time));
            }
        }

        private IEnumerator ScrollOverTime(float from, float to, float time)
        {
            for (float t = 0; t < time; t += Time.deltaTime)
            {
                SetScrollPosition(Mathf.Lerp(from, to, t / time));
                SetDirty();
                yield return null;
            }
            SetScrollPosition(to);
            SetDirty();
        }

        /// <summary>
        /// Lays the unfiltered rows out from the top padding down, gives a view to the rows in the
        /// visible band and releases the rest; the list's height goes to SetAreaHeight.
        /// </summary>
        protected virtual void RefreshElementsVisibility()
        {
            if (holder == null)
                return;

            var scroll = GetScrollPosition();
            lastScrollPosition = scroll;
            var topBorder = scroll - renderDistance;
            var bottomBorder = scroll + GetContentHeight() + renderDistance;

            firstActive = lastActive = -1;
            float current = top;
            bool first = true;
            for (int i = 0; i < holder.Count; i++)
            {
                var elem = holder.Get(i);
                if (elem.isFiltered)
                {
                    elem.Release();
                    continue;
                }
                if (!first)
                    current += spacing;
                first = false;

                var elemBottom = current + elem.height;
                if (elemBottom < topBorder || current > bottomBorder)
                {
                    elem.Release();
                }
                else
                {
                    if (!elem.IsViewExist)
                        elem.Create(transform);
                    elem.SetPosition(0, current);
                    if (firstActive == -1)
                        firstActive = i;
                    lastActive = i;
                }
                current = elemBottom;
            }

            areaHeight = current + bottom;
            SetAreaHeight(areaHeight);
        }

        private bool TryGetElementTop(IDrawableCustomHeight elem, out float elemTop)
        {
            elemTop = top;
            if (holder == null || elem == null || elem.isFiltered)
                return false;
            bool first = true;
            for (int i = 0; i < holder.Count; i++)
            {
                var e = holder.Get(i);
                if (e.isFiltered)
                    continue;
                if (!first)
                    elemTop += spacing;
                first = false;
                if (ReferenceEquals(e, elem))
                    return true;
                elemTop += e.height;
            }
            return false;
        }

        private float SumHeights(int from, int to)
        {
            float sum = 0;
            for (int i = Mathf.Max(0, from); i < to && i < holder.Count; i++)
                if (!holder.Get(i).isFiltered)
                    sum += holder.Get(i).height + spacing;
            return sum;
        }
    }
}
