/*
 * A Unity dropdown editor that lets the user pick one stamp color, or reset to no color, and
 * reports the choice through callbacks supplied by Refresh. Awake builds one presenter per entry
 * in StampsHelperShared.StampColors, sizes the dropdown to fit them and subscribes to expand and
 * reset events; the grouped list that shows the presenters is created lazily the first time
 * itemsList is read. The current choice lives in selectonHolder, and SelectColor, ClearSelection
 * and Refresh all change it through there. A click selects and invokes OnReturn with that color,
 * reset invokes it with null, and collapsing invokes OnCancel when one is set.
 */
using aux;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using input2;
using vim;
using ui;
using ui.groups_list;
using ui6;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

namespace info
{
    public sealed class GUIStampEditColor6 : MonoBehaviour, 
        IFieldEditorConsumer<IssueInfoData.ColorEdit>, 
        IToggleConsumer
    {
        /// <summary>
        /// Row height shared by dropdown sizing and each presenter's view; for example ten colors
        /// give 10 * 32 = 320 for the elements part passed to RefreshHeight.
        /// </summary>
        private const int ElementHeight = 32;
        
        /// <summary>
        /// Holds the single current selection; setting null clears it.
        /// </summary>
        private ToggleHolder<StampColorInfoSelectablePresenter> selectonHolder = new ToggleHolder<StampColorInfoSelectablePresenter>();
        private List<StampColorInfoSelectablePresenter> presenters = new List<StampColorInfoSelectablePresenter>();

        [SerializeField] private ListInfoPickerDropdown dropdown = null;
        [SerializeField] private ColorDropdownItem colorPrefab = null;

        /// <summary>
        /// Backing field for itemsList; stays null until the property is first read.
        /// </summary>
        private GroupsListGeneric<StampColorInfoSelectablePresenter> _itemsList;

        /// <summary>
        /// Set by Refresh; receives the clicked color, or null when reset is pressed.
        /// </summary>
        private Action<RefNullable<ColorTypeEnum>> OnReturn;
        private Action OnCancel;

        public RectTransform RectTransform => dropdown.RectTransform;

        /// <summary>
        /// On first read this creates the pool, turns multi operations off so only one item is
        /// picked, hooks Enter selection and fills the list from presenters, so presenters must
        /// already be built; in Awake, InitHotkeys is the first reader and runs after
        /// CreateColorPresenters.
        /// </summary>
        private GroupsListGeneric<StampColorInfoSelectablePresenter> itemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    colorPrefab.CreatePool();
                    _itemsList = new GroupsListGeneric<StampColorInfoSelectablePresenter>(dropdown.ListBuilder);
                    _itemsList.ToggleMultiOpertaions(false);
                    _itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
                    _itemsList.FullRefresh(this.presenters);
                }

                return _itemsList;
            }
        }

        /// <summary>
        /// The editor shows no title, so assigned values are ignored.
        /// </summary>
        string IFieldEditor.Title { set { } }

        private void Awake()
        {
            colorPrefab.CreatePool();

            CreateColorPresenters();
            
            dropdown.RefreshHeight(presenters.Count * ElementHeight);
            dropdown.OnExpandedChanged += HandleExpandedChanged;
            dropdown.OnResetClicked += HandleResetClicked;

            InitHotkeys();
            // Removed again in OnDestroy so the localization singleton does not call into a
            // destroyed component.
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
        }

        private void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
        }

        private void RefreshLocale()
        {
            foreach (StampColorInfoSelectablePresenter presenter in presenters)
            {
                presenter.RefreshLocale();
            }
        }

        public void ToggleVisible(bool visible)
        {
            dropdown.Expanded = visible;
        }


        /// <summary>
        /// The selection is applied without invoking either callback; the new callbacks then
        /// replace any earlier ones.
        /// </summary>
        public void Refresh(IssueInfoData.ColorEdit data)
        {
            InnerRefresh(toSelect: data.toSelect, canSelectNone: data.canSelectNone);
            OnCancel = data.OnCancel;
            OnReturn = data.OnReturn;
        }

        private void CreateColorPresenters()
        {
            int index = 0;
            // Each presenter's 1-based index is formatted with this pattern and passed as its
            // order-in-group key, so rows keep the order of StampColors.
            string format = $"{{0:{aux.TypeHelperShared.GetXZeroesString(2)}}}";

            foreach (ColorTypeEnum color in global::StampsHelperShared.StampColors)
            {
                // Incrementing before use makes the first color's index 1.
                index++;
                StampColorInfoSelectablePresenter presenter = new StampColorInfoSelectablePresenter(color, colorPrefab, string.Format(format, index));
                // foreach gives each iteration its own presenter variable, so every lambda refers
                // to its own row.
                presenter.OnClick += () => HandlePresenterClicked(presenter);
                presenter.OnBeginHover += () => HandlePresenterBeginHover(presenter);
                presenter.OnEndHover += () => HandlePresenterEndHover(presenter);

                presenters.Add(presenter);
            }
        }

        public void Clear()
        {
            OnReturn = null;
            OnCancel = null;
            ClearSelection();
        }

        private void InnerRefresh(RefNullable<ColorTypeEnum> toSelect, bool canSelectNone)
        {
            if (toSelect != null) SelectColor(toSelect.Value);
            else ClearSelection();

            // Reset is offered only when "no color" is allowed; cancel and apply stay hidden
            // because a click returns at once.
            dropdown.SetBottomBarButtonsActive(showReset: canSelectNone, showCancel: false, showApply: false);
            dropdown.RefreshHeight(presenters.Count * ElementHeight);
        }

        private void HandleExpandedChanged()
        {
            bool expanded = dropdown.Expanded;

            // Any collapse invokes OnCancel when it is set; OnReturn comes only from a click or
            // reset.
            if (!expanded && OnCancel != null)
            {
                OnCancel();
            }

            // The list is active only while expanded; this read also builds it if it does not
            // exist yet.
            itemsList.IsActive = expanded;
        }

        /// <summary>
        /// Enter selects the first toggled item but, unlike a click, does not invoke OnReturn.
        /// </summary>
        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<StampColorInfoSelectablePresenter>> toggledItems)
        {
            if (toggledItems != null && toggledItems.Count > 0)
            {
                StampColorInfoSelectablePresenter presenter = toggledItems.First().data;
                SelectColor(presenter);
            }
        }

        private void HandlePresenterClicked(StampColorInfoSelectablePresenter presenter)
        {
            SelectColor(presenter);
            OnReturn?.Invoke(new RefNullable<ColorTypeEnum>(presenter.data));
        }

        /// <summary>
        /// Hover highlights passively, leaving selectonHolder unchanged.
        /// </summary>
        private void HandlePresenterBeginHover(StampColorInfoSelectablePresenter presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter, byClick: false);
        }

        private void HandlePresenterEndHover(StampColorInfoSelectablePresenter presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        private void HandleResetClicked()
        {
            ClearSelection();
            OnReturn?.Invoke(null);
        }

        private void SelectColor(ColorTypeEnum ecolor)
        {
            // Find yields null for a color missing from StampColors, so the selection is cleared.
            var presenter = presenters.Find((StampColorInfoSelectablePresenter s) => s.data == ecolor);
            SelectColor(presenter);
        }

        private void ClearSelection()
        {
            SelectColor((StampColorInfoSelectablePresenter)null);
        }

        private void SelectColor(StampColorInfoSelectablePresenter color)
        {
            selectonHolder.Set(color);
        }

        // input2
        bool IToggleConsumer.IsActive => dropdown.Expanded;

        /// <summary>
        /// Created in InitHotkeys; until then Consume and Fill do nothing.
        /// </summary>
        private global::input2.tools.ConsumersQueueAll queue;
        
        private void InitHotkeys()
        {
            this.queue = new global::input2.tools.ConsumersQueueAll("Edit Stamp Color");
            this.queue.Register(this.itemsList);
            this.queue.Register(this.dropdown);
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            this.queue?.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            this.queue?.Fill(log);
        }


        /// <summary>
        /// Row presenter whose data is the color value and whose view is a pooled
        /// ColorDropdownItem.
        /// </summary>
        private class StampColorInfoSelectablePresenter : ListItemPresenter6<ColorDropdownItem, ColorTypeEnum>
        {
            private Color color => data.ConvertToColor();

            public StampColorInfoSelectablePresenter(ColorTypeEnum data, ColorDropdownItem prefab, string orderInGroup) : base(prefab, data, orderInGroup, overrideHeight: ElementHeight) { }

            protected override void RefreshView()
            {
                if (IsViewExist)
                {
                    // Height is reapplied on every refresh so a reused view always gets
                    // ElementHeight.
                    View.overrideHeight = ElementHeight;
                    View.Refresh(color: this.color, caption: this.Caption, isSelected: this.IsSelected, isToggled: this.IsToggled);
                }
            }

            protected override string GetCaption()
            {
                // The caption is the localized color name; RefreshLocale on each presenter runs
                // when the language changes.
                return MarkersHelperShared.GetLocalizedColorName(data);
            }
        }
    }
}
