/*
 * Virtualizes a vertical scroll list of fixed-height rows: only rows that lie inside the viewport
 * plus a margin get views, and the rest are released. Update polls the scroll position every
 * updateInterval seconds, or runs at once when the list is dirty. It then lays out every
 * unfiltered element of the holder one after another and resizes the content to fit. LinkList must
 * supply a holder before the controller is activated through IsActive, because every pass reads
 * it. FocusOnElement and ShowElement scroll a row into view one frame later and then mark the list
 * dirty.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui6 {
    public class ReusableItemController6 : MonoBehaviour {

        [System.NonSerialized]
        private bool isEnabled = false;

        [SerializeField]
        protected ScrollRect scrollView;

        private RectTransform content;
        private RectTransform scrollViewTransform;

        /// <summary>
        /// When true, the next Update runs a layout pass even if the scroll position has not moved.
        /// SetDirty sets it, and each pass replaces it with the result of SetAreaHeight.
        /// </summary>
        [SerializeField]
        private bool listIsDirty = false;

        /// <summary>
        /// Предотвращает загорание областей, за пределами видимости.
        /// </summary>
        [SerializeField]
        protected int extraRowsCount = 2;

        /// <summary>
        /// update interval for scroll check
        /// </summary>
        [SerializeField]
        protected float updateInterval = 0.2f;

        /// <summary>
        /// default height
        /// </summary>
        [SerializeField]
        protected float elemHeight = 48;
        [SerializeField]
        protected int top = 0;
        [SerializeField]
        protected int bottom = 0;
        /// <summary>
        /// Интервал между элементами списка
        /// </summary>
        [SerializeField]
        protected int spacing = 0;

        /// <summary>
        /// used to determine when we should refresh elements (on scrolling)
        /// </summary>
        private float lastUpdatePosition = -1;

        //Accessor to children elements
        protected IDrawableElementsHolder holder;

        private float scrollCurrentTime;

        /// <summary>
        /// Margin in pixels kept above and below the viewport, recomputed in Awake. With the
        /// defaults it is 2 * 48 = 96.
        /// </summary>
        private float renderDistance = 100;

        protected virtual void Awake() {
            scrollViewTransform = scrollView.transform as RectTransform;
            content = scrollView.content;
            // Derived once, so changing extraRowsCount or elemHeight later does not change the
            // margin.
            renderDistance = extraRowsCount * elemHeight;
        }

        /// <summary>
        /// Same sum as the layout pass produces. For example, with 3 rows, elemHeight 48, spacing 4
        /// and top = bottom = 8, the result is 8 + 8 + 144 + 8 = 168. For 0 rows one spacing is
        /// subtracted.
        /// </summary>
        public float GetHeightForXElements(int elements) {
            return top + bottom + elements * elemHeight + (elements - 1) * spacing;
        }

        public bool IsActive {
            get => isEnabled;
            set {
                isEnabled = value;
                if (isEnabled) {
                    // Activating marks the list dirty, so the first Update afterwards lays out the
                    // rows whatever the scroll position is.
                    SetDirty();
                }
            }
        }

        public void LinkList(IDrawableElementsHolder holder) {
            this.holder = holder;
            SetDirty();
        }

        public void SetDirty() {
            listIsDirty = true;
        }

        /// <summary>
        /// Releases the view of every element but keeps the holder linked, so a later dirty pass
        /// can create the views again.
        /// </summary>
        public void Release() {
            for (int i = 0; i < holder.Count; i++) {
                holder.Get(i).Release();
            }
        }

        protected virtual void Update() {
            if (!isEnabled) {
                return;
            }

            // Countdown timer: between intervals nothing is checked unless the list is dirty.
            scrollCurrentTime -= Time.deltaTime;

            if (listIsDirty || scrollCurrentTime <= 0) {
                scrollCurrentTime = updateInterval;
                var normPos = scrollView.verticalNormalizedPosition;
                // If the list is not dirty and the position moved by less than 0.0001 since the
                // last pass, the pass is skipped and the timer restarts.
                if (!listIsDirty && System.Math.Abs(this.lastUpdatePosition - normPos) < 0.0001f) {
                    return;
                }
                // An overscroll position outside 0..1 is clamped back before it is stored and
                // used.
                if (normPos < 0 || normPos > 1) {
                    scrollView.verticalNormalizedPosition = Mathf.Clamp01(normPos);
                }
                this.lastUpdatePosition = scrollView.verticalNormalizedPosition;
                RefreshElementsVisibility();
            }
        }

        /// <summary>
        /// Finds the element by reference and counts only the unfiltered elements before it,
        /// because the layout gives filtered elements no slot. If the element is not in the holder,
        /// nothing happens.
        /// </summary>
        public void FocusOnElement(IDrawable elem) {
            int indx = 0;
            bool hasElem = false;

            for (int i = 0; i < holder.Count; i++) {
                IDrawable e = holder.Get(i);
                if (e == elem) {
                    hasElem = true;
                    break;
                }
                if (!e.isFiltered) {
                    indx++;
                }
            }
            if (hasElem) {
                ShowElement(indx);
            }
        }

        public void ShowElement(int indx) {
            StartCoroutine(ShowElementCrt(indx));
        }

        private IEnumerator ShowElementCrt(int indx) {
            // Waits one frame before reading the scroll offsets.
            yield return null;
            //Array's member offset on the content
            float currentTopOffset = UIHelperShared.TopOffset(scrollView);
            //Visible height on screen
            float wholeH = scrollView.viewport.rect.height;

            // Position of the row from the top of the content. For example, with indx 2, top 8,
            // elemHeight 48 and spacing 4, elemStart is 8 + 96 + 8 = 112 and elemEnd is 160.
            float elemStart = this.top + indx * elemHeight + spacing * indx;
            float elemEnd = elemStart + elemHeight;

            //Up to down scroll mode
            float topViewPos = currentTopOffset + wholeH;

            // A row above the view is aligned to the top edge, and a row below it is aligned to
            // the bottom edge. A row that is already fully visible causes no scroll.
            if (elemStart < currentTopOffset) {
                SetTopOffsetNow(elemStart);
            } else if (elemEnd > topViewPos) {
                SetTopOffsetNow(elemEnd - wholeH);
            }
            SetDirty();
        }

        public void SetTopOffsetNow(float offset) {
            UIHelperShared.SetTopOffset(scrollView, scrollViewTransform, offset);
        }

        public float GetBottomOffset() {
            return UIHelperShared.BottomOffset(scrollView, scrollViewTransform);
        }

        public void SetBottomOffset(float offset) {
            UIHelperShared.SetBottomOffset(scrollView, scrollViewTransform, offset);
        }

        public float GetContentHeight() {
            return content.sizeDelta.y;
        }

        /// <summary>
        /// Uses the scroll view's own rect height for the visible band, while ShowElementCrt uses
        /// the viewport height.
        /// </summary>
        private void RefreshElementsVisibility() {
            float topOffset = UIHelperShared.TopOffset(scrollView);

            float topBorder = topOffset - renderDistance;
            float bottomBorder = topOffset + scrollViewTransform.rect.height + renderDistance;

            // The running position starts at the bottom padding and grows by row height, plus
            // spacing between unfiltered rows only.
            float currentTop = bottom;

            bool firstNotFiltered = true;
            for (int i = 0; i < holder.Count; i++) {
                IDrawable elem = holder.Get(i);

                if (elem.isFiltered) {
                    // Filtered elements lose their view and take no space or spacing.
                    elem.Release();
                    continue;
                }

                if (!firstNotFiltered) {
                    currentTop += spacing;
                }

                {
                    float elemTop = currentTop;
                    float elemBottom = currentTop + elemHeight;

                    // A row is kept only if some part of it overlaps the band from topBorder to
                    // bottomBorder. Rows outside the band are released, but their space is still
                    // counted, so the positions of later rows do not change.
                    if (elemBottom < topBorder || elemTop > bottomBorder) {
                        elem.Release();
                    } else {
                        if (!elem.IsViewExist) {
                            // A view is created only when it is missing, and every kept row is
                            // repositioned on each pass.
                            elem.Create(content);
                        }

                        elem.SetPosition(0, currentTop);
                    }
                    currentTop = elemBottom;
                }

                firstNotFiltered = false;
            }

            // The total height adds the top padding, so it matches GetHeightForXElements for the
            // same number of unfiltered rows.
            var newAreaHeight = currentTop + top;
            // The flag returned by SetAreaHeight becomes the dirty flag, so a true result makes
            // the next Update run another pass.
            this.listIsDirty = UIHelperShared.SetAreaHeight(newAreaHeight, scrollView, content, scrollViewTransform, true);
        }

    }
}
