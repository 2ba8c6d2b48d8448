/*
 * Shows a filterable, keyboard-navigable list of tag suggestions, headed by one "new tag" row that
 * Refresh always puts first. Refresh rebuilds the rows from the offered tags minus those already
 * on the document. RefreshEnteredTag then sets the new-tag row's text and filters the other rows
 * by substring, which in turn decides content visibility, list height and selection. The canvas is
 * shown only while the dropdown is both opened and has at least one unfiltered row. Initialize
 * must run before Consume, since it creates the arrow consumer and the Enter trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using ui6;
using UnityEngine;

namespace ui7.tagsEditor {
    public class TagsDropdown : MonoBehaviour {
        public event Action<string> OnNewTagClicked;
        public event Action<string> OnTagClicked;
        [SerializeField]
        private Canvas                 canvas;
        [SerializeField]
        private float                  maxHeight = 136;
        [SerializeField]
        private RectTransform          container;
        [SerializeField]
        private CustomHeightListBuilder5 listBuilder;
        [SerializeField]
        private DropdownItemView       itemPrefab;
        [SerializeField]
        private float                  verticalOffset = 12;

        public RectTransform Container => container;
        
        private UpDownArrowsConsumer               arrowsConsumer;
        private List<TriggerData>                  triggers;
        private readonly List<Presenter>           presenters = new List<Presenter>();
        private readonly VisibilityProp            isVisible  = new VisibilityProp();
        private          IReadOnlyList<string>     currentTags;
        /// <summary>
        /// -1 means nothing is selected; an index at or past presenters.Count is also read as no
        /// selection by lastSelectedPresenter.
        /// </summary>
        private          int                       lastSelectedIndex = -1;
        private          Presenter                 lastSelectedPresenter => lastSelectedIndex == -1 || lastSelectedIndex >= presenters.Count ? null : presenters[lastSelectedIndex];
        /// <summary>
        /// Created lazily on first use and reused across Refresh calls: Clear releases it with the
        /// other rows, and Refresh adds the same instance back at index 0.
        /// </summary>
        private          Presenter                _newTagPresenter;
        private          Presenter                 newTagPresenter => _newTagPresenter ?? (_newTagPresenter = BuildNewTagPresenter());

        public void Initialize() {
            listBuilder.LinkList(new ElementsHolderCustom<Presenter>(presenters));

            InitHotkeys();
            // SetHandlerAndCall applies the current visibility at once rather than waiting for the
            // first change.
            isVisible.SetHandlerAndCall(value => {
                canvas.enabled = value;
                listBuilder.IsActive = value;
            });
        }

        /// <summary>
        /// Selecting the first unfiltered row here means Enter pressed right after opening acts on
        /// the topmost visible entry.
        /// </summary>
        public void Open() {
            isVisible.SetIsOpened(true);
            listBuilder.ScrollToTop();
            SelectFirstVisible();
        }

        public void Hide() {
            isVisible.SetIsOpened(false);
        }

        /// <summary>
        /// Tags already in documentTags get no row. Example: tags {a, b, c} with document {b} give
        /// presenters [new-tag, a, c]. Each added row raises OnTagClicked with its own tag.
        /// </summary>
        public void Refresh(IEnumerable<string> tags, IReadOnlyList<string> documentTags) {
            Clear();
            currentTags = documentTags;

            presenters.Add(newTagPresenter);
            foreach (var tag in tags) {
                if (!documentTags.Contains(tag)) {
                    var currentTag = tag;
                    AddPresenter(currentTag, false, () => OnTagClicked?.Invoke(currentTag));
                }
            }

            RefreshTagsVisibility();
        }

        /// <summary>
        /// Order matters: the new-tag row's filter must be set before RefreshTagsVisibility
        /// computes hasContent and height, and the selection is reset only after filtering.
        /// </summary>
        public void RefreshEnteredTag(string tag) {
            newTagPresenter.SetValue(tag);

            RefreshNewTagVisibility();
            RefreshTagsVisibility();

            SelectFirstVisible();
        }

        /// <summary>
        /// Fires the new-tag click only while that row is shown, that is, for non-empty text that
        /// is not already a known or document tag.
        /// </summary>
        public void TryToAddNewTag() {
            if (!newTagPresenter.isFiltered)
                newTagPresenter.FireClickEvent();
        }

        /// <summary>
        /// A null currentTags counts as "not in the document". Example: if "abc" is already known
        /// to SheetsTagsCollector, typing "abc" hides the new-tag row and leaves only the matching
        /// existing rows.
        /// </summary>
        private void RefreshNewTagVisibility() {
            var isEnteredTagNotEmpty = !string.IsNullOrEmpty(newTagPresenter.Value);
            var isTagAlreadyInDocument = currentTags?.Contains(newTagPresenter.Value) ?? false;
            var isTagAlreadyInDictionary = SheetsTagsCollector.Instance.HasTag(newTagPresenter.Value);
            
            var shouldNewTagPresenterBeVisible = isEnteredTagNotEmpty &&
                                                !isTagAlreadyInDictionary &&
                                                !isTagAlreadyInDocument;
            
            newTagPresenter.isFiltered = !shouldNewTagPresenterBeVisible;
        }

        /// <summary>
        /// Filtering uses string.Contains, an ordinal, case-sensitive substring test.
        /// Whitespace-only input shows every existing row. Example: "ab" keeps "tab" and "abc" and
        /// hides "xyz". hasContent also counts the new-tag row.
        /// </summary>
        private void RefreshTagsVisibility() {
            var hasEnteredTag = !newTagPresenter.Value.IsNullOrWhitespace();
            foreach (var presenter in presenters) {
                if (presenter != newTagPresenter)
                    presenter.isFiltered = hasEnteredTag && !presenter.Value.Contains(newTagPresenter.Value);
            }

            isVisible.SetHasContent(presenters.Any(p => !p.isFiltered));
            listBuilder.ForceRefresh();
            RefreshHeight();
        }

        private void AddPresenter(string value, bool isNewElement, Action onClick) {
            var presenter = new Presenter(value, isNewElement, itemPrefab);
            presenter.OnClicked += () => onClick?.Invoke();
            presenters.Add(presenter);
        }

        /// <summary>
        /// Adds the heights of the unfiltered rows to verticalOffset and stops at maxHeight.
        /// Example: with offset 12, max 136 and rows of 40, three rows give 52, 92 and 132, and a
        /// fourth would give 172, so it is clamped to 136.
        /// </summary>
        private void RefreshHeight() {
            var height = verticalOffset;
            foreach (var presenter in presenters) {
                if (presenter.isFiltered)
                    continue;

                height += presenter.height;
                if (height > maxHeight) {
                    height = maxHeight;
                    break;
                }
            }
            container.sizeDelta = new Vector2(container.sizeDelta.x, height);
        }

        private Presenter BuildNewTagPresenter() {
            var presenter = new Presenter(string.Empty, true, itemPrefab);
            presenter.OnClicked += () => OnNewTagClicked?.Invoke(presenter.Value);
            return presenter;
        }

        /// <summary>
        /// Select(-1) runs after the list is emptied, so it calls SetIsSelected on no released row
        /// and resets the index so it cannot point into the rebuilt list.
        /// </summary>
        private void Clear() {
            presenters.ForEach(p => p.Release());
            presenters.Clear();
            Select(-1);
        }

        /// <summary>
        /// Arrow keys are handled before the Enter trigger.
        /// </summary>
        public void Consume(IReusableData data) {
            arrowsConsumer.Consume(data);
            Strategy.Consume(data, triggers);
        }

        private void InitHotkeys() {
            arrowsConsumer = new UpDownArrowsConsumer();
            arrowsConsumer.HandleArrow += (down, _) => HandleVerticalArrows(down);
            
            triggers = new List<TriggerData> {
                new TriggerData("Enter", () => {
                    if (lastSelectedPresenter == null || lastSelectedPresenter.isFiltered)
                        SelectFirstVisible();

                    if (lastSelectedPresenter is {isFiltered: false}) {
                        var lastIndex = lastSelectedIndex;
                        lastSelectedPresenter.FireClickEvent();
                        var newIndex = FindFirstVisibleFromIndex(lastIndex);
                        
                        if (newIndex == -1) 
                            SelectLastVisible();
                        else 
                            Select(newIndex);
                    }
                }, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }

        private void HandleVerticalArrows(bool down) {
            if (down)
                SelectNextVisible();
            else
                SelectPrevVisible();
        }

        /// <summary>
        /// Max(..., 0) lets a -1 selection start at row 0. There is no wrap-around, so at the last
        /// visible row this does nothing.
        /// </summary>
        private void SelectNextVisible() {
            for (var i = Mathf.Max(lastSelectedIndex + 1, 0); i < presenters.Count; i++)
                if (!presenters[i].isFiltered) {
                    Select(i);
                    break;
                }
        }
        /// <summary>
        /// Min(..., Count - 1) pulls a stale index back into range. From -1 the loop starts at -2
        /// and selects nothing.
        /// </summary>
        private void SelectPrevVisible() {
            for (var i = Mathf.Min(lastSelectedIndex - 1, presenters.Count - 1); i >= 0; i--)
                if (!presenters[i].isFiltered) {
                    Select(i);
                    break;
                }
        }
        private int FindFirstVisibleFromIndex(int index) {
            for (var i = index; i < presenters.Count; i++)
                if (!presenters[i].isFiltered) {
                    return i;
                }

            return -1;
        }

        /// <summary>
        /// Clears the old row's highlight before moving the index. An index of -1 or one out of
        /// range leaves no row highlighted and the list unfocused.
        /// </summary>
        private void Select(int index) {
            if (lastSelectedPresenter != null)
                lastSelectedPresenter.SetIsSelected(false);
            lastSelectedIndex = index;
            if (lastSelectedPresenter != null) {
                lastSelectedPresenter.SetIsSelected(true);
                listBuilder.FocusOnElem(lastSelectedPresenter);
            }
        }

        private void SelectFirstVisible() {
            for (var i = 0; i < presenters.Count; i++)
                if (!presenters[i].isFiltered) {
                    Select(i);
                    break;
                }
        }

        private void SelectLastVisible() {
            for (var i = presenters.Count - 1; i >= 0; i--)
                if (!presenters[i].isFiltered) {
                    Select(i);
                    break;
                }
        }

        /// <summary>
        /// Row model that holds the tag text and the selected flag itself, and pushes them to its
        /// view only when a view exists.
        /// </summary>
        private class Presenter : Presenter<DropdownItemView>, IDrawableCustomHeight {
            /// <summary>
            /// Every row has the same height, taken from HelperV5, which RefreshHeight relies on
            /// when summing.
            /// </summary>
            public float height => HelperV5.UIElementHeight;
            public string Value => value;
            public event Action OnClicked;
            
            private       string value;
            private readonly bool   isNewElement;
            private          bool   isSelected;

            public Presenter(string value, bool isNewElement, DropdownItemView prefab) : base(prefab) {
                this.value        = value;
                this.isNewElement = isNewElement;
            }

            public void SetValue(string value) {
                this.value = value;
                if (IsViewExist)
                    RefreshView();
            }

            protected override void RefreshView() {
                View.SetIsNew(isNewElement);
                View.Refresh(value);
                View.SetSelected(isSelected, false);
                View.SetHeight(height);
            }

            protected override void SubscribeForView() {
                View.OnClick += FireClickEvent;
            }

            protected override void UnsubscribeFromView() {
                View.OnClick -= FireClickEvent;
            }

            public void SetIsSelected(bool value) {
                isSelected = value;
                if (IsViewExist)
                    RefreshView();
            }

            public void FireClickEvent() => OnClicked?.Invoke();
        }

        /// <summary>
        /// Value is true only when the dropdown is both opened and has at least one visible row.
        /// Each setter recomputes it.
        /// </summary>
        private class VisibilityProp : EventedProperty<bool> {
            private         bool isOpened;
            private         bool hasContent;
            
            public void SetIsOpened(bool value) {
                isOpened = value;
                Refresh();
            }

            public void SetHasContent(bool value) {
                hasContent = value;
                Refresh();
            }

            private void Refresh() => Value = isOpened && hasContent;
        }
    }
}
