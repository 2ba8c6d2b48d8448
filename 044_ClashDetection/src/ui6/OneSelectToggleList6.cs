/*
 * Dropdown that lists named items and lets the user choose one, by click or by Enter during
 * keyboard navigation. Refresh builds one presenter per model and hands them to a grouped list
 * that renders pooled item views. While the dropdown is open, that list receives input through the
 * IToggleConsumer methods, and hovering marks items passively. Only user actions raise
 * OnUserSelectedItem and close the dropdown; Refresh and DeselectItem change the selection
 * silently. The dropdown height follows the number of unfiltered items, capped at
 * maxVisibleElements rows.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using input2;
using ui.groups_list;
using UnityEngine;
using UnityEngine.UI;

namespace ui6
{
    public class OneSelectToggleList6<DATA> : Dropdown, IToggleConsumer where DATA : class, IGotName
    {
        [Header("OneSelectToggleList6")]
        [SerializeField] private Canvas canvas;
        [SerializeField] private DropdownItemSimple itemPrefab;
        /// <summary>
        /// Size of the view pool and the row count at which the dropdown height stops growing.
        /// </summary>
        [SerializeField] private int maxVisibleElements = 6;
        [SerializeField] private CustomHeightListBuilder5 listBuilder;
        [SerializeField] private VerticalLayoutGroup dropdownContentLayout;
        [SerializeField] private RectTransform dropdownRT;

        private List<ItemPresenter> presenters = new List<ItemPresenter>();
        private ToggleHolder<ItemPresenter> toggleHolder = new ToggleHolder<ItemPresenter>();
        private GroupsListGeneric<ItemPresenter> itemsList;

        public DATA SelectedItem => toggleHolder.current?.data;
        public event Action<DATA> OnUserSelectedItem;


        /// <summary>
        /// Null until Awake creates the list, so the consumer calls below use null-conditional
        /// access.
        /// </summary>
        private IToggleConsumer itemsListConsumer => itemsList;


        private void Awake()
        {
            // Pre-creates maxVisibleElements views, matching the most rows the dropdown shows at
            // once.
            itemPrefab.CreatePool(maxVisibleElements);

            itemsList = new GroupsListGeneric<ItemPresenter>(listBuilder);
            itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
            itemsList.ToggleMultiOpertaions(false);
            itemsList.ReOrder();

            // Refresh may run before Awake, while itemsList is still null; this call shows the
            // presenters stored by then.
            TryRefreshItems();
        }

        public void Refresh(IReadOnlyList<DATA> models)
        {
            presenters.Clear();
            foreach (var model in models)
            {
                var presenter = new ItemPresenter(itemPrefab, model);
                // Each lambda captures the presenter from its own iteration, so a click reports
                // the right item.
                presenter.OnClick += () => HandleItemClick(presenter);
                presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
                presenter.OnEndHover += () => HandleItemEndHover(presenter);

                presenters.Add(presenter);
            }

            TryRefreshItems();

            // A single item is selected automatically. With zero or several items, any earlier
            // selection is cleared, and in neither case is OnUserSelectedItem raised.
            if(presenters.Count == 1)
            {
                SetSelection(presenters[0]);
            }
            else
            {
                SetSelection(null);
            }
        }

        public void DeselectItem()
        {
            SetSelection(null);
        }

        private void TryRefreshItems()
        {
            if (itemsList != null)
            {
                RefreshHeight();
                itemsList.FullRefresh(presenters, true);
            }
        }

        private void SetSelection(ItemPresenter presenter)
        {
            toggleHolder.Set(presenter);
        }

        private void HandleItemClick(ItemPresenter presenter)
        {
            SetSelection(presenter);
            DispatchUserSelection(presenter);
        }

        private void HandleItemBeginHover(ItemPresenter presenter)
        {
            // Hover only highlights the item passively; the toggled selection changes on click or
            // Enter.
            itemsList.SelectSpecificPresenterPassive(presenter, false);
        }

        private void HandleItemEndHover(ItemPresenter presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }


        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<ItemPresenter>> toggledItems)
        {
            // If nothing is toggled, FirstOrDefault yields the default struct whose data is null,
            // and there is nothing to select.
            var toggledItem = toggledItems.FirstOrDefault(x => x.IsToggled);
            var selectedPresenter = toggledItem.data;
            if (selectedPresenter == null)
            {
                return;
            }
            SetSelection(selectedPresenter);
            DispatchUserSelection(selectedPresenter);
        }

        private void DispatchUserSelection(ItemPresenter presenter)
        {
            // Closes the dropdown before notifying, so listeners already see it collapsed.
            Expanded = false;
            OnUserSelectedItem?.Invoke(presenter.data);
        }

        private void RefreshHeight()
        {
            var h = GetItemsContentHeight();

            var padding = dropdownContentLayout.padding;
            h += padding.top;
            h += padding.bottom;

            // The cap is computed from rows alone, without padding. With 10 visible items and
            // maxVisibleElements 6, the height stops at the six-row value even though padding was
            // added to h.
            var maxHeightForMaxAllowedItemsCount = listBuilder.GetHeightForXElementsSameHeight(maxVisibleElements, itemPrefab.height);
            if (h > maxHeightForMaxAllowedItemsCount)
            {
                h = maxHeightForMaxAllowedItemsCount;
            }

            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
        }

        private float GetItemsContentHeight()
        {
            // Only items that are not filtered out count toward the height.
            var visibleItemsCount = presenters.Count(x => x.isFiltered == false);
            return listBuilder.GetHeightForXElementsSameHeight(visibleItemsCount, itemPrefab.height);
        }

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                listBuilder.IsActive = value;
                // The canvas is enabled only while expanded, which hides the list when closed.
                canvas.enabled = value;

                if (value == true)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    // Passively marks the first item so that keyboard navigation starts from it on
                    // opening.
                    itemsList.SelectFirstPresenterPassive();
                }
            }
        }


        /// <summary>
        /// Input is consumed only while the dropdown is open.
        /// </summary>
        bool IToggleConsumer.IsActive => Expanded;

        void IConsumer.Consume(IReusableData inputData)
        {
            itemsListConsumer?.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(nameof(OneSelectToggleList6<DATA>));
            itemsListConsumer?.Fill(log);
        }


        private class ItemPresenter : ListItemPresenter6<DropdownItemSimple, DATA>
        {
            public ItemPresenter(DropdownItemSimple prefab, DATA data)
                : base(prefab, data, data.nameStr)
            {
            }


            protected override string GetCaption()
            {
                return data.nameStr;
            }

            protected override void RefreshView()
            {
                // Does nothing while the presenter has no view attached.
                if (IsViewExist)
                {
                    View.Refresh(Caption, IsSelected, IsToggled);
                }
            }
        }
    }
}
