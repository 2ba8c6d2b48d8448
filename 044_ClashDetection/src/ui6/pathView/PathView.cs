/*
 * Lays out a horizontal row of caption-and-icon elements after a home button inside a ScrollRect,
 * and shrinks earlier elements when the row outgrows the viewport. Refresh replaces every spawned
 * element view and separator and records each element's measured width in an Item.
 * RefreshContentWidth then sizes the content; if it had to clamp, RecalcItemsLayout assigns
 * narrower widths so the last two elements stay at full width. A WidthChangeObserver ticked from
 * Update reruns that width pass on viewport changes, but only after SetIsActive(true).
 * HoverAnimationController shares the items list and animates a hovered collapsed element open.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ui7.util;
using aux;

namespace ui6.pathView
{
    public class PathView : MonoBehaviour
    {
        [SerializeField]
        private Button homeBtn;

        [Space]
        [SerializeField]
        private ScrollRect scrollRect;

        [SerializeField] 
        private ElementView elementPrefab;

        [SerializeField] 
        private LayoutElement separatorPrefab;

        [SerializeField] 
        private RectTransform elementsContainer;

        [Space]
        [SerializeField] 
        private Sprite folderIcon;

        [SerializeField] 
        private Sprite fileIcon;
        
        /// <summary>
        /// When set, the content width is never clamped to the viewport, so RecalcItemsLayout never
        /// runs and every element keeps its measured width; Awake applies the same outcome on
        /// tablets.
        /// </summary>
        [PropHasHelper("На пк ширина контента скролла ограничена вьюпортом")]
        [SerializeField]
        private bool disableFixedContentWidthBehaviour = false;

        /// <summary>
        /// Width reserved for the home button in every content-width sum; it is not read from the
        /// button itself.
        /// </summary>
        [SerializeField]
        private float homeButtonWidth = 24f;
        
        /// <summary>
        /// Width an element is shrunk to when fully collapsed; the animation controller also uses
        /// it as the floor when the last two elements give up space.
        /// </summary>
        [SerializeField]
        private float elementIconWidth = 24f;

        /// <summary>
        /// Threshold for the per-element share computed in RecalcItemsLayout: a share above it
        /// keeps earlier elements partly open, a share at or below it shrinks them all to
        /// elementIconWidth.
        /// </summary>
        [SerializeField]
        private float widthBeforeCollapse = 32f;

        /// <summary>
        /// Used both for the spawned separator LayoutElements and in the width sums, so the sums
        /// match the real layout only while the two agree.
        /// </summary>
        [SerializeField]
        private float separatorWidth = 36f;

        [SerializeField]
        private HoverAnimationController animationController;

        /// <summary>
        /// Gates Update: while false, viewport width changes are not observed and hover animations
        /// do not advance. Starts false.
        /// </summary>
        private bool isActive = false;

        public event System.Action OnHomeButtonClicked;

        private WidthChangeObserver viewportWidthObs;
        /// <summary>
        /// Passed by reference to animationController in Awake, so it must be cleared and refilled
        /// in place, never reassigned, or the controller would keep iterating a stale list.
        /// </summary>
        private List<Item> items = new List<Item>();
        /// <summary>
        /// One separator is spawned before each element, so after Refresh this holds as many
        /// entries as items.
        /// </summary>
        private List<LayoutElement> separators = new List<LayoutElement>();

        /// <summary>
        /// Filled only by the test context-menu methods, where it accumulates across calls.
        /// </summary>
        private List<string> folders;

        /// <summary>
        /// Decided once in Awake; while true the content width is clamped to the viewport and the
        /// collapse layout applies.
        /// </summary>
        private bool fixedContentWidth = true;
        
        private void Awake()
        {
            // Each width change the observer reports reruns RefreshContentWidth, so the collapse
            // layout follows viewport resizes.
            viewportWidthObs = new WidthChangeObserver(scrollRect.viewport);
            viewportWidthObs.OnChanged += RefreshContentWidth;

            homeBtn.onClick.AddListener(() => { OnHomeButtonClicked?.Invoke(); });
            animationController.Init(items, elementIconWidth);

            fixedContentWidth = !disableFixedContentWidthBehaviour && !RuntimePropertiesShared.IsTablet.Value;
        }

        private void Update()
        {
            if (!isActive)
            {
                return;
            }

            viewportWidthObs.Tick();
            animationController.Update();
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
        }

        public void Refresh(List<ElementPresenter> presenters)
        {
            // Old views are released first so widths and separator counts never accumulate across
            // refreshes; an empty list leaves only the home button width.
            Clear();
            
            foreach(ElementPresenter presenter in presenters)
            {
                // The separator comes before its element, so the first element is also separated
                // from the home button.
                SpawnSeparator();
                SpawnElement(presenter);
            }

            // The width pass runs before OnItemsChanged: it enables or disables the hover
            // controller and sets each Item's CurrentWidth, which the controller later animates
            // from and back to.
            RefreshContentWidth();
            animationController.OnItemsChanged();
        }

        /// <summary>
        /// Releases every element view and separator through Recycle, empties both lists and
        /// recomputes the width, which then equals homeButtonWidth alone.
        /// </summary>
        public void Clear()
        {
            foreach (Item item in items)
            {
                item.Release();
            }

            foreach (LayoutElement s in separators)
            {
                s.Recycle(true);
            }

            separators.Clear();
            items.Clear();

            RefreshContentWidth();
        }

        private void SpawnSeparator()
        {
            LayoutElement sep = separatorPrefab.Spawn(elementsContainer);
            sep.minWidth = separatorWidth;
            sep.preferredWidth = separatorWidth;
            separators.Add(sep);
        }

        private void SpawnElement(ElementPresenter presenter)
        {
            ElementView view = elementPrefab.Spawn(elementsContainer);

            Sprite icon = presenter.Icon;
            // An icon supplied by the presenter wins; otherwise File maps to fileIcon and every
            // other IconType to folderIcon.
            if (icon == null)
            {
                icon = presenter.IconType == ElementPresenter.DefaultIconType.File ? fileIcon : folderIcon;
            }
            view.Refresh(icon, presenter.Caption, presenter.FireClickEvent);

            // The measured caption width becomes both min and preferred width, so the layout group
            // does not squeeze the view on its own; it also becomes Item.PrefWidth, the full-size
            // reference for collapse and hover math.
            float prefWidth = view.GetPrefWidth(presenter.Caption);
            view.LayoutElement.preferredWidth = prefWidth;
            view.LayoutElement.minWidth = prefWidth;
            items.Add(new Item(view, prefWidth));
        }

        private void RefreshContentWidth()
        {
            // Full width is home button plus every element plus every separator. For example, a 24
            // home button, elements of 100, 150 and 200 and three 36 separators give 582; in a
            // 400-wide viewport with clamping on, content becomes 400 and the row counts as
            // collapsed.
            float prefContentWidth = homeButtonWidth;
            bool isCollapsed = false;

            foreach (Item item in items)
            {
                prefContentWidth += item.PrefWidth;
            }
            
            prefContentWidth += separatorWidth * separators.Count;

            if (fixedContentWidth)
            {
                if (prefContentWidth > scrollRect.viewport.rect.width)
                {
                    prefContentWidth = scrollRect.viewport.rect.width;
                    isCollapsed = true;
                }
            }

            // The content size is written before RecalcItemsLayout because that method reads the
            // content rect width to find the space left for elements.
            scrollRect.content.sizeDelta = new Vector2(prefContentWidth, scrollRect.content.sizeDelta.y);

            if (isCollapsed)
            {
                RecalcItemsLayout();
            }
            else
            {
                // When nothing is clamped, every element is restored to its measured width,
                // undoing any earlier collapse.
                foreach (Item item in items)
                {
                    item.SetCurrentWidth(item.PrefWidth);
                }
            }

            // Hover animation is enabled only when collapsed with more than two elements; the last
            // two never react to hover, so with two or fewer there is nothing to open.
            animationController.SetIsEnabled(isCollapsed && items.Count > 2);
        }

        // Вычисляет ширину элементов - n-1 и n элемента - т.к. именно они должны быть развернуты
        private void RecalcItemsLayout()
        {
            if (items.IsNullOrEmpty())
            {
                return;
            }
            
            // Space left for elements once the home button and all separators are subtracted from
            // the clamped content width; with the numbers above, 400 - 24 - 108 = 268.
            float juciableWidth = scrollRect.content.rect.width - homeButtonWidth - separators.Count * separatorWidth;

            // A single element takes all of that space, whatever its measured width.
            if (items.Count == 1)
            {
                items[0].SetCurrentWidth(juciableWidth);
                return;
            }
            if (items.Count == 2)
            {
                // Two elements split the space in half unless one needs less; that one keeps its
                // measured width and the other gets the rest. With 268 available and widths 60 and
                // 300, the share is 134, so the first keeps 60 and the second gets 208.
                float w = juciableWidth / 2;
                if (items[0].PrefWidth < w)
                {
                    items[0].SetCurrentWidth(items[0].PrefWidth);
                    items[1].SetCurrentWidth(juciableWidth - items[0].PrefWidth);
                }
                else if (items[1].PrefWidth < w)
                {
                    items[0].SetCurrentWidth(juciableWidth - items[1].PrefWidth);
                    items[1].SetCurrentWidth(items[1].PrefWidth);
                }
                else
                {
                    items[0].SetCurrentWidth(w);
                    items[1].SetCurrentWidth(w);
                }

                return;
            }
            
            // With more than two elements the last two are reserved at their measured widths and
            // the rest is shared among the earlier ones.
            float widthOfTwoLatest = items[items.Count - 1].PrefWidth + items[items.Count - 2].PrefWidth;
            float sumWidth = juciableWidth - widthOfTwoLatest;
            int restItemsCount = items.Count - 2;

            float itemWidth = sumWidth / restItemsCount;
            // Walking from the first element, each one narrower than the current share keeps its
            // own width and leaves the pool, raising the share for the rest; the walk stops at the
            // first element that is not narrower. With 268 available and widths 20, 100, 200, 80,
            // 60: three share 128 (about 42.7), the 20 leaves so two share 108 (54), and 100 stops
            // the walk.
            for (int i = 0; i < items.Count - 2; ++i)
            {
                if (items[i].PrefWidth < itemWidth)
                {
                    restItemsCount--;
                    sumWidth -= items[i].PrefWidth;
                    itemWidth = sumWidth / restItemsCount;
                }
                else
                {
                    break;
                }
            }

            // Схлопывание всех элементов
            if (itemWidth > widthBeforeCollapse)
            {
                // Continuing that example, 54 exceeds the default widthBeforeCollapse of 32, so
                // the earlier elements become 20, 54 and 54 and the last two keep 80 and 60,
                // filling exactly 268.
                for (int i = 0; i < items.Count - 2; ++i)
                {
                    items[i].SetCurrentWidth(Mathf.Min(items[i].PrefWidth, itemWidth));
                }
                
                items[items.Count - 1].SetCurrentWidth(items[items.Count - 1].PrefWidth);
                items[items.Count - 2].SetCurrentWidth(items[items.Count - 2].PrefWidth);
            }
            // Развернуто менее двух последних элементов
            else
            {
                // Width of all earlier elements when each is shrunk to elementIconWidth.
                float wBetweenTwoRaw = (items.Count - 2) * elementIconWidth;

                // Хватает места именно на те два последних элемента
                if (widthOfTwoLatest + wBetweenTwoRaw <= juciableWidth)
                {
                    // Earlier elements become icons and the last two keep full width; the content
                    // stays at the clamped viewport width.
                    for (int i = 0; i < items.Count - 2; ++i)
                    {
                        items[i].SetCurrentWidth(elementIconWidth);
                    }

                    items[items.Count - 1].SetCurrentWidth(items[items.Count - 1].PrefWidth);
                    items[items.Count - 2].SetCurrentWidth(items[items.Count - 2].PrefWidth);
                }
                // Иначе часть даже первых двух элементов коллапсена
                else
                {
                    // Even with icons only the last two do not fit, so the content is widened past
                    // the viewport to hold everything and the ScrollRect can scroll. For instance,
                    // five elements with 24 icons, 36 separators, a 24 home button and last two of
                    // 300 and 250 give 24 + 72 + 180 + 550 = 826.
                    float w = homeButtonWidth + (items.Count - 2) * elementIconWidth + separators.Count * separatorWidth;
                    for (int i = 0; i < items.Count - 2; ++i)
                    {
                        items[i].SetCurrentWidth(elementIconWidth);
                    }
                
                    items[items.Count - 1].SetCurrentWidth(items[items.Count - 1].PrefWidth);
                    items[items.Count - 2].SetCurrentWidth(items[items.Count - 2].PrefWidth);

                    w += items[items.Count - 1].PrefWidth + items[items.Count - 2].PrefWidth;
                    
                    scrollRect.content.sizeDelta = new Vector2(w, scrollRect.content.sizeDelta.y);
                }
            }
        }

        /// <summary>
        /// Pairs a spawned element view with its measured width and the width the last layout pass
        /// gave it, and re-raises the view's hover event so the animation controller can subscribe
        /// per element.
        /// </summary>
        private class Item
        {
            public ElementView Element;
            public float PrefWidth;
            /// <summary>
            /// Set only through SetCurrentWidth by the layout pass; animation frames write the view
            /// directly, so this stays the resting width that hovering returns to.
            /// </summary>
            public float CurrentWidth { get; private set; }

            /// <summary>
            /// Written by the hover controller before each animation and interpolated between on
            /// every frame.
            /// </summary>
            public float AnimationStartWidth;
            public float AnimationEndWidth;

            public event System.Action<bool> OnMouseOverChanged;

            public Item(ElementView element, float prefWidth)
            {
                Element = element;
                PrefWidth = prefWidth;
                element.OnMouseOverChanged += MouseOverChangedHandler;
            }

            public void SetCurrentWidth(float w)
            {
                CurrentWidth = w;
                Element.SetLayoutWidth(w);
            }

            public void Release()
            {
                // The null check makes a second Release a no-op; unsubscribing first keeps the
                // recycled view from calling into this Item.
                if (Element != null)
                { 
                    Element.OnMouseOverChanged -= MouseOverChangedHandler;
                    Element.Recycle(true);
                    Element = null;
                }
            }

            private void MouseOverChangedHandler(bool value)
            {
                OnMouseOverChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Serializable so animationTime is set in the inspector as part of PathView.
        /// </summary>
        [System.Serializable]
        private class HoverAnimationController
        {
            [SerializeField]
            private float animationTime;

            /// <summary>
            /// The same list instance as PathView.items, given in Init, so it always sees the
            /// current elements.
            /// </summary>
            private List<Item> items;
            private float iconWidth;
            private bool enabled = false;
            private bool animationStarted = false;
            private float animationTimer = 0f;

            public void Init(List<Item> items, float iconWidth)
            {
                this.items = items;
                this.iconWidth = iconWidth;
            }

            /// <summary>
            /// Index of the hovered earlier element, or -1 when none is hovered.
            /// </summary>
            private int selectedItem = -1;
           
            public void Update()
            {
                if (!enabled)
                {
                    return;
                }

                Animation();
            }

            public void SetIsEnabled(bool enabled)
            {
                this.enabled = enabled;
            }

            public void OnItemsChanged()
            {
                // Any running animation and selection are dropped because indices refer to the
                // previous list.
                animationStarted = false;
                selectedItem = -1;
                // With two or fewer elements nothing is subscribed, since only elements before the
                // last two can open on hover.
                if (items.Count <= 2)
                {
                    return;
                }
                
                for (int i = 0; i < items.Count; ++i)
                {
                    // A copy per iteration, so each lambda keeps its own index instead of sharing
                    // the loop variable.
                    int index = i;
                    items[i].OnMouseOverChanged += value =>
                    {
                        ElementMouseOverChangedHandler(index, value);
                    };
                }
            }

            private void ElementMouseOverChangedHandler(int elementIndex, bool value)
            {
                // The last two elements are already at full width and never trigger an animation.
                if (elementIndex >= items.Count - 2)
                {
                    return;
                }
                
                if (value)
                {
                    // A hover start counts only while enabled and on a different element; a hover
                    // end of the selected element always clears the selection and starts the
                    // return animation, even when disabled.
                    if (enabled && elementIndex != selectedItem)
                    {
                        selectedItem = elementIndex;
                        RunSelectAnimation(); 
                    }
                }
                else
                {
                    if (elementIndex == selectedItem)
                    {
                        selectedItem = -1;
                        BackToDefaultAnimation();
                    }
                }
            }

            /// <summary>
            /// The hovered element's missing width is taken from the last element, then the one
            /// before it, each giving up width down to iconWidth at most; the hovered element opens
            /// by what was found and all others keep their resting width. Example: hovered at 54 of
            /// 200 needs 146; the last, at 60, gives 36 and ends at 24; the one before, at 80,
            /// gives 56 and ends at 24; so the hovered element ends at 200 - 54 = 146.
            /// </summary>
            private void RunSelectAnimation()
            {
                // Какая ширина нужна для того, чтобы вместился текст того, на который наведён курсор
                float w = items[selectedItem].PrefWidth - items[selectedItem].CurrentWidth;

                // Проходимся по окончанию, остальные элементы хоть и будут схлопываться, но тем не менее будут анимированы
                for (int i = items.Count - 1; i >= items.Count - 2; --i)
                {
                    items[i].AnimationEndWidth = items[i].CurrentWidth;

                    float currentW = items[i].CurrentWidth - iconWidth;
                    // If the deficit fits within this element's spare width it shrinks only by the
                    // deficit and nothing more is needed; otherwise it gives all its spare width,
                    // and an element already at or below iconWidth gives nothing.
                    if (w < currentW)
                    {
                        items[i].AnimationEndWidth = items[i].CurrentWidth - w;
                        w = 0f;
                    }
                    else if (currentW > 0f)
                    {
                        w -= currentW;
                        items[i].AnimationEndWidth = iconWidth;
                    }

                    items[i].AnimationStartWidth = items[i].Element.LayoutElement.minWidth;
                }

                for (int i = 0; i < items.Count - 2; ++i)
                {
                    if (i == selectedItem)
                    {
                        items[i].AnimationEndWidth = items[i].PrefWidth - w;
                    }
                    else
                    {
                        items[i].AnimationEndWidth = items[i].CurrentWidth;
                    }

                    items[i].AnimationStartWidth = items[i].Element.LayoutElement.minWidth;
                }

                animationTimer = 0f;
                animationStarted = true;
            }

            private void BackToDefaultAnimation()
            {
                // Every element animates back to the resting width from the last layout pass.
                foreach (Item item in items)
                {
                    item.AnimationEndWidth = item.CurrentWidth;
                    item.AnimationStartWidth = item.Element.LayoutElement.minWidth;
                }
                animationTimer = 0f;
                animationStarted = true;
            }

            private void Animation()
            {
                if (!animationStarted)
                {
                    return;
                }

                // Once animationTime is reached the end widths are applied exactly and the
                // animation stops, so an animationTime of 0 snaps on the first frame; before that
                // t = elapsed / animationTime, so with 0.2 and 0.05 elapsed widths sit a quarter
                // of the way.
                animationTimer += Time.deltaTime;
                if (animationTimer >= animationTime)
                {
                    foreach (Item item in items)
                    {
                        item.Element.SetLayoutWidth(item.AnimationEndWidth);
                    }

                    animationStarted = false;
                }
                else
                {
                    float t = animationTimer / animationTime;
                    foreach (Item item in items)
                    {
                        item.Element.SetLayoutWidth(Mathf.Lerp(item.AnimationStartWidth, item.AnimationEndWidth, t));
                    }
                }
            }
        }

        /// <summary>
        /// Editor context-menu helpers that feed Refresh with fixed presenter lists to exercise the
        /// short, long and two-element layouts.
        /// </summary>
        [ContextMenu("Test/Refresh as short")]
        private void TestRefreshAsShort()
        {
            Refresh(new List<ElementPresenter>()
            {
                new ElementPresenter("Folder", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("Folder 2", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("File", ElementPresenter.DefaultIconType.File, null),
            });
        }

        [ContextMenu("Test/Refresh as long")]
        private void TestRefreshAsLong()
        {
            Refresh(new List<ElementPresenter>()
            {
                new ElementPresenter("Folder", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("1", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("2", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("Folder 2", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("Lorem ipsum dolor sit amet, consectetur adipiscing elit. Morbi congue libero vel venenatis malesuada. Ut tortor diam, bibendum ac lacinia et, pharetra ac quam. Vestibulum et urna ut enim porttitor ut.", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("Folder 221321323", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("Folder 2", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("123", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("Folder 2", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("File", ElementPresenter.DefaultIconType.File, null),
            });
        }

        [ContextMenu("Test/Add 1")]
        private void TestAddOneAndRefresh()
        {
            // folders persists between calls, so each use lengthens the path by one more element.
            if (folders == null)
            {
                folders = new List<string>();
            }

            folders.Add("Folder");
            Refresh(folders.Select(f => new ElementPresenter(f, ElementPresenter.DefaultIconType.Folder, null)).ToList());
        }

        [ContextMenu("Test/Add 3")]
        private void TestAddThreeAndRefresh()
        {
            if (folders == null)
            {
                folders = new List<string>();
            }
            folders.Add("Folder");
            folders.Add("Folder");
            folders.Add("Folder");
            Refresh(folders.Select(f => new ElementPresenter(f, ElementPresenter.DefaultIconType.Folder, null)).ToList());
        }

        /// <summary>
        /// One short and one long element, aimed at the two-element branch where the first keeps
        /// its measured width.
        /// </summary>
        [ContextMenu("Test/2 elements/Short-Long")]
        private void TestAddTwoAsShortLongAndRefresh()
        {
            Refresh(new List<ElementPresenter>()
            {
                new ElementPresenter("Folder", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter(" Lorem ipsum dolor sit amet, consectetur adipiscing elit. Morbi congue libero vel venenatis malesuada. Ut tortor diam, bibendum ac lacinia et, pharetra ac quam. Vestibulum et urna ut enim porttitor ut.", ElementPresenter.DefaultIconType.Folder, null),
            }); 
        }
        
        /// <summary>
        /// Reversed order, aimed at the branch where the second keeps its measured width.
        /// </summary>
        [ContextMenu("Test/2 elements/Long-Short")]
        private void TestAddTwoAsLongShortAndRefresh()
        {
            Refresh(new List<ElementPresenter>()
            {
                new ElementPresenter(" Lorem ipsum dolor sit amet, consectetur adipiscing elit. Morbi congue libero vel venenatis malesuada. Ut tortor diam, bibendum ac lacinia et, pharetra ac quam. Vestibulum et urna ut enim porttitor ut.", ElementPresenter.DefaultIconType.Folder, null),
                new ElementPresenter("Folder", ElementPresenter.DefaultIconType.Folder, null),
            }); 
        }
    }
}
