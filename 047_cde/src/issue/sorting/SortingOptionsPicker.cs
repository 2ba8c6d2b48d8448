/*
 * Presents the sorting picker: a header, an ascending/descending tumbler and the sorting-type
 * items, with top and bottom padding around the items when there are any. GetDrawableElements
 * yields these in drawing order. The constructor wires the tumbler and each item's click to the
 * picker's events, and a ToggleHolder keeps one item selected. SetSortingType and SetAscending set
 * the state from outside, and RefreshLocale re-captions everything and re-sorts the items.
 */
using ui6;
using System;
using System.Collections.Generic;

namespace issue.sorting
{
    public class SortingOptionsPicker : ISortingOptionsPicker
    {
        public event Action<SortingType> OnSortingTypeClick;
        public event Action<bool> OnAscendingClick;

        public IEnumerable<IDrawableCustomHeight> GetDrawableElements()
        {
            yield return headerPresenter;
            yield return tumblerPresenter;
            // Padding is created only for a non-empty item list; otherwise it stays null and is
            // skipped here.
            if (itemsTopPadding != null)
            {
                yield return itemsTopPadding;
            }
            foreach (var itemPresenter in itemPresenters)
            {
                yield return itemPresenter;
            }
            if (itemsBottomPadding != null)
            {
                yield return itemsBottomPadding;
            }
        }

        private ToggleHolder<SortingTypePresenter> selectionHolder = new ToggleHolder<SortingTypePresenter>();
        private ISortingOptionsPickerHeaderPresenter headerPresenter;
        private TumblerPresenter<bool> tumblerPresenter;
        private PaddingPresenter itemsTopPadding;
        private List<SortingTypePresenter> itemPresenters;
        private PaddingPresenter itemsBottomPadding;

        public SortingOptionsPicker(ISortingOptionsPickerHeaderPresenter header, TumblerPresenter<bool> tumbler, List<SortingTypePresenter> items, float itemsPadding)
        {
            headerPresenter = header;
            tumblerPresenter = tumbler;
            itemPresenters = items;
            if (items != null && items.Count > 0)
            {
                itemsTopPadding = new PaddingPresenter(itemsPadding);
                itemsBottomPadding = new PaddingPresenter(itemsPadding);
            }

            void OnAscendingChanged(bool value) => OnAscendingClick?.Invoke(value);
            tumbler.OnSelectedValueChanged += OnAscendingChanged;
            foreach (SortingTypePresenter presenter in items)
            {
                // Each handler captures its own presenter, since a foreach variable is fresh on
                // every iteration.
                void OnClick()
                {
                    // Clicking the type selectionHolder already holds returns early, so
                    // OnSortingTypeClick fires only on a change.
                    if (presenter.data == selectionHolder.current.data)
                        return;

                    selectionHolder.Set(presenter);
                    OnSortingTypeClick?.Invoke(presenter.data);
                }
                presenter.OnClick += OnClick;
            }
        }

        public void SetSortingType(SortingType value)
        {
            // List.Find returns null when no item has that type, and that null is passed on to
            // Set.
            SortingTypePresenter presenter = itemPresenters.Find(x => x.data == value);
            selectionHolder.Set(presenter);
        }

        public void SetAscending(bool value)
        {
            tumblerPresenter.SetSelectedValue(value);
        }

        public void RefreshLocale(string headerCaption)
        {
            headerPresenter.SetCaption(headerCaption);
            tumblerPresenter.RefreshLocale();
            foreach (var sortingTypePresenter in itemPresenters)
            {
                sortingTypePresenter.RefreshLocale();
            }

            // Re-sorting keeps the items alphabetical in the new language; GetDrawableElements
            // reads this same list, so the next enumeration shows the new order.
            itemPresenters.Sort((p1, p2) => p1.Caption.CompareTo(p2.Caption));
        }
    }
}
