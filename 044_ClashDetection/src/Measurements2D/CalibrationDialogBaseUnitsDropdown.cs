/*
 * Provides a generic dropdown that lists models of type T, each wrapped in a presenter built by a
 * subclass, and reports the user's pick through OnUserSelectedItem. Refresh rebuilds the
 * presenters, relays their click and hover events, fills the list and resets the selection.
 * TrySetSelection selects an item from code without raising the event. A ToggleHolder keeps the
 * one selected presenter, and the value label changes only when that selection changes. The popup
 * height fits the unfiltered items plus padding, capped at maxHeight, and input reaches the inner
 * list only while the dropdown is expanded.
 */
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using ui;
using ui6;
using ui.groups_list;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public abstract class CalibrationDialogBaseUnitsDropdown<T> : DropdownWithCanvas, IToggleConsumer
    {
        [Header("Units Picker")]
        [SerializeField]
        DropdownItemSimple itemPrefab;
        [SerializeField]
        CustomHeightListBuilder5 listBuilder;
        [SerializeField]
        ZText valueLabel;
        [SerializeField]
        VerticalLayoutGroup dropdownContentLayout;
        [SerializeField]
        RectTransform dropdownRT;
        [SerializeField]
        float maxHeight;

        List<IItemPresenter> presenters = new List<IItemPresenter>();
        ToggleHolder<IItemPresenter> toggleHolder = new ToggleHolder<IItemPresenter>();

        public event Action<T> OnUserSelectedItem;

        GroupsListGeneric<IItemPresenter> itemsList;

        protected abstract IItemPresenter CreateItemPresenter(T model, DropdownItemSimple itemPrefab);
        protected abstract bool IsSameModel(T model, T other);

        public T current => toggleHolder.current.data;

        IToggleConsumer itemsListConsumer => itemsList;

        protected override void Awake()
        {
            base.Awake();

            itemPrefab.CreatePool();

            itemsList = new GroupsListGeneric<IItemPresenter>(listBuilder);
            itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
            itemsList.ToggleMultiOpertaions(false);
            itemsList.ReOrder();

            // Refresh may run before Awake. In that case TryRefreshItems did nothing, because
            // itemsList was null, so the collected presenters are put into the list here.
            TryRefreshItems();
        }

        public void Refresh(IReadOnlyList<T> models)
        {
            // The presenters are rebuilt from scratch for each call.
            presenters.Clear();

            foreach (var model in models)
            {
                var presenter = CreateItemPresenter(model, itemPrefab);
                // Each lambda captures its own iteration's presenter, so every click or hover
                // handler acts on the item that raised it.
                presenter.OnClick += () => HandleItemClick(presenter);
                presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
                presenter.OnEndHover += () => HandleItemEndHover(presenter);
                presenters.Add(presenter);
            }

            TryRefreshItems();

            // A rebuild leaves nothing selected; the caption is blanked only if something was
            // selected before.
            SetSelection(null);
        }

        public void TrySetSelection(T data)
        {
            // If no model matches, the presenter is null and the selection is cleared;
            // OnUserSelectedItem is never raised from this path.
            var presenter = presenters.FirstOrDefault(x => IsSameModel(x.data, data));
            SetSelection(presenter);
        }

        private void TryRefreshItems()
        {
            if (itemsList != null)
            {
                RefreshHeight();
                itemsList.FullRefresh(presenters);
            }
        }

        void SetSelection(IItemPresenter presenter)
        {
            // Set reports whether the held presenter changed, so the caption is rewritten only on
            // a real change.
            bool changed = toggleHolder.Set(presenter);

            if(changed)
            {
                SetValueCaption(presenter?.Caption);
            }
        }

        private void HandleItemClick(IItemPresenter presenter)
        {
            SetSelection(presenter);
            DispatchUserSelection(presenter);
        }

        private void HandleItemBeginHover(IItemPresenter presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter, false);
        }

        private void HandleItemEndHover(IItemPresenter presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<IItemPresenter>> toggledItems)
        {
            // When no item is toggled, FirstOrDefault returns a default struct whose data is null,
            // so pressing Enter with nothing toggled does nothing.
            var presenter = toggledItems.FirstOrDefault(x => x.IsToggled);

            var presenterData = presenter.data;
            if (presenterData == null)
            {
                return;
            }
            SetSelection(presenterData);
            DispatchUserSelection(presenterData);
        }

        void SetValueCaption(string caption)
        {
            valueLabel.text = caption;
        }

        void DispatchUserSelection(IItemPresenter presenter)
        {
            // The dropdown collapses before listeners run, so a handler sees it already closed.
            Expanded = false;
            OnUserSelectedItem?.Invoke(presenter.data);
        }

        /// <summary>
        /// For example, with content 200, padding top 8 and bottom 8, the sum is 216; with
        /// maxHeight 180 the popup is sized to 180.
        /// </summary>
        void RefreshHeight()
        {
            var h = GetItemsContentHeight();
            var layout_padding = dropdownContentLayout.padding;
            h += layout_padding.top;
            h += layout_padding.bottom;
            h = h > maxHeight ? maxHeight : h;
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
        }

        float GetItemsContentHeight()
        {
            // Filtered-out presenters are excluded, so the popup shrinks as items are filtered.
            int visibleCnt = presenters.Count(x => !x.isFiltered);
            return listBuilder.GetHeightForXElementsSameHeight(visibleCnt, itemPrefab.height);
        }

        public override bool Expanded
        {
            get
            {
                return base.Expanded;
            }
            set
            {
                base.Expanded = value;
                // The list builder is active only while the dropdown is open. On expanding, the
                // first item is highlighted passively as a start for keyboard navigation.
                listBuilder.IsActive = value;

                if (value)
                {
                    itemsList.SelectFirstPresenterPassive();
                }
            }
        }

        /// <summary>
        /// Because this follows Expanded, input is consumed only while the list is open.
        /// </summary>
        public bool IsActive => Expanded;

        void IConsumer.Consume(IReusableData inputData) => (itemsListConsumer as IConsumer)?.Consume(inputData);
        void IConsumer.Fill(Input2Log log)
        {
            log.Add("Calibration Units Dropdown");
            (itemsListConsumer as IConsumer)?.Fill(log);
        }

        public interface IItemPresenter : IClickable, IToggleablePresenterInGroup, ICommonPresenterInGroup, ui6.ISelectable
        {
            event System.Action OnBeginHover;
            event System.Action OnEndHover;

            string Caption { get; }
            T data { get; }
        }
    }
}
