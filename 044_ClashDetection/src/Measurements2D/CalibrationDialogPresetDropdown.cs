/*
 * Runs a searchable dropdown of preset scales split into two groups: a "Recent" group with id "_R"
 * and an unnamed normal group with id "N". Refresh rebuilds the presenters, recent ones first. The
 * filter box hides every recent row once text is typed, and hides normal rows whose caption fails
 * the wildcard pattern. The dropdown height is recomputed from the visible rows plus delimiters
 * and capped at maxHeight. A click or Enter sets current, marks the matching rows, updates the
 * label, collapses the dropdown and raises OnUserSelectedItem. Hover only highlights a row, and
 * hotkeys go to the items list.
 */
using aux;
using input2;
using settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Group = ui.groups_list.Group;

namespace Measurements2D
{
    public class CalibrationDialogPresetDropdown :
        DropdownWithCanvas,
        IToggleConsumer
    {
        #region Fields

        [Header("Preset Picker")]
        [SerializeField]
        private DropdownItemSimple itemPrefab;
        [SerializeField]
        private SceneScreen5Delimiter delimiterPrefab;
        [SerializeField]
        private CustomHeightListBuilder5 listBuilder;
        [SerializeField]
        private RectTransform filterHolder;
        [SerializeField]
        private SimpleFilterViewImpl6 filterView;
        [SerializeField]
        private ZText valueLabel;
        [SerializeField]
        private string defaultCaption;
        [SerializeField]
        private VerticalLayoutGroup dropdownContentLayout;
        [SerializeField]
        private RectTransform dropdownRT;
        [SerializeField]
        private float maxHeight;

        /// <summary>
        /// Group id for recently used presets; its delimiter is drawn without a line.
        /// </summary>
        private const string RecentGroupId = "_R";
        private const string NormalGroupId = "N";

        /// <summary>
        /// A preset present in both the recent and full lists gets two presenters, and SetSelection
        /// toggles both.
        /// </summary>
        private List<PresetPresenter> presenters = new List<PresetPresenter>();
        private GroupsListGeneric<PresetPresenter> itemsList;

        /// <summary>
        /// Null until a selection is made or after SetSelection(null); used to pre-toggle rows when
        /// presenters are rebuilt.
        /// </summary>
        public ePresetScale? current { get; private set; }
        public event Action<ePresetScale> OnUserSelectedItem;

        /// <summary>
        /// Null before Awake creates itemsList, which is why the Input2 methods use ?. on it.
        /// </summary>
        private IToggleConsumer itemsListConsumer => itemsList;

        #endregion // Fields

        #region BaseMethods

        /// <summary>
        /// Creates the item and delimiter pools and the grouped list, then registers both groups.
        /// Multi-selection is switched off. TryRefreshItems at the end shows any presenters added
        /// by Refresh before Awake ran.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            filterView.OnFilterValueChanged += ProcessFilter;

            itemPrefab.CreatePool(1);
            delimiterPrefab.CreatePool(1);

            itemsList = new GroupsListGeneric<PresetPresenter>(
                listBuilder, GetDelimeter);

            itemsList.SetGroup(RecentGroupId, new Group(RecentGroupId, "Recent"));
            itemsList.SetGroup(NormalGroupId, new Group(NormalGroupId));

            itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
            itemsList.ToggleMultiOpertaions(false);
            itemsList.ReOrder();

            TryRefreshItems();
        }

        #endregion //BaseMethods

        #region Public

        /// <summary>
        /// Discards all presenters and rebuilds them. The order index restarts at 0 for each group,
        /// so both groups sort from "000".
        /// </summary>
        public void Refresh(
            IEnumerable<ePresetScale> allPresets, IEnumerable<ePresetScale> recentPresets
        )
        {
            presenters.Clear();

            AddPresentersFor(recentPresets, RecentGroupId);
            AddPresentersFor(allPresets, NormalGroupId);

            TryRefreshItems();
        }

        /// <summary>
        /// Sets current and toggles every presenter whose preset equals data. A null value
        /// untoggles all rows and shows defaultCaption. It does not raise OnUserSelectedItem.
        /// </summary>
        public void SetSelection(ePresetScale? data)
        {
            current = data;

            foreach (PresetPresenter presenter in presenters)
            {
                presenter.Toggle(data == presenter.data);
            }

            SetValueCaption(data?.GetCaption());
        }

        #endregion // Public

        #region List

        private IDelimeterInGroup GetDelimeter()
        {
            return new SceneScreen5DelimiterPresenter(
                delimiterPrefab, CheckShouldShowDelimiterLine);
        }

        /// <summary>
        /// Only the normal group's delimiter draws a line.
        /// </summary>
        private bool CheckShouldShowDelimiterLine(string groupId)
        {
            return groupId == NormalGroupId;
        }

        /// <summary>
        /// Focuses the search box only when its holder is shown and it is not already focused.
        /// </summary>
        private void TryFocusSearch()
        {
            if (filterHolder.gameObject.activeSelf && !filterView.IsFocused)
            {
                filterView.Focus();
            }
        }

        #endregion // List

        #region Filling

        /// <summary>
        /// A null sequence adds nothing. For three presets the order keys become "000", "001" and
        /// "002".
        /// </summary>
        private void AddPresentersFor(IEnumerable<ePresetScale> presets, string groupId)
        {
            if (presets == null) return;

            int order = 0;

            foreach (var presetScale in presets)
            {
                AddPresenterFor(presetScale, groupId, order);
                order += 1;
            }
        }

        /// <summary>
        /// Toggling against current keeps the existing choice marked after a rebuild. The lambdas
        /// capture this presenter, so each click or hover reports its own row.
        /// </summary>
        private void AddPresenterFor(ePresetScale preset, string groupId, int order)
        {
            PresetPresenter presenter = new PresetPresenter(preset, itemPrefab, order);
            presenter.Toggle(preset == current);
            presenter.groupId = groupId;

            presenter.OnClick += () => HandleItemClick(presenter);
            presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
            presenter.OnEndHover += () => HandleItemEndHover(presenter);

            presenters.Add(presenter);
        }

        /// <summary>
        /// Skipped while itemsList is null, that is before Awake. Height is set before the full
        /// refresh, and the list scrolls back to the top.
        /// </summary>
        private void TryRefreshItems()
        {
            if (itemsList != null)
            {
                RefreshHeight();
                itemsList.FullRefresh(presenters);
                listBuilder.ScrollToTop();
            }
        }

        #endregion // Filling

        #region Filter

        /// <summary>
        /// With empty filter text every row is shown, recent ones included. With text, every recent
        /// row is hidden, and a normal row is hidden when its caption does not match the pattern.
        /// If the highlighted row (IsSelected, which hover sets, not the toggled choice) becomes
        /// hidden, the first row is highlighted instead.
        /// </summary>
        private void ProcessFilter()
        {
            string filterValue = filterView.Value;
            bool hasSelectedPresenterFiltered = false;

            Regex pattern = null;
            if (!string.IsNullOrEmpty(filterValue))
            {
                pattern = filterValue.WildcardToRegex(RegexOptions.IgnoreCase);
            }

            foreach (PresetPresenter presenter in presenters)
            {
                if (string.IsNullOrEmpty(filterValue))
                {
                    presenter.isFiltered = false;
                }
                else
                {
                    // The pattern is never null in this branch, so "== false" simply means the
                    // caption did not match.
                    presenter.isFiltered =
                        presenter.groupId == RecentGroupId ||
                        pattern?.IsMatch(presenter.Caption) == false;
                }

                if (presenter.isFiltered && presenter.IsSelected)
                {
                    hasSelectedPresenterFiltered = true;
                }
            }

            // Height is recomputed from the new filter state before the list is reordered.
            RefreshHeight();
            itemsList.ReOrder();

            if (hasSelectedPresenterFiltered)
            {
                itemsList.SelectFirstPresenterPassive();
            }
        }

        #endregion // Filter

        #region Handle events

        private void HandleItemClick(PresetPresenter presenter)
        {
            SetSelectionByUserAction(presenter.data);
        }

        private void HandleItemBeginHover(PresetPresenter presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter);
        }

        private void HandleItemEndHover(PresetPresenter presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        /// <summary>
        /// Takes the first toggled entry. When none is toggled, FirstOrDefault yields an entry
        /// whose data is null, and the method returns without selecting anything.
        /// </summary>
        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<PresetPresenter>> toggledItems)
        {
            var toggledItem = toggledItems.FirstOrDefault(x => x.IsToggled);
            PresetPresenter presenter = toggledItem.data;
            if (presenter == null)
            {
                return;
            }
            SetSelectionByUserAction(presenter.data);
        }

        /// <summary>
        /// Collapses the dropdown before raising OnUserSelectedItem; the event is raised only when
        /// data has a value.
        /// </summary>
        private void SetSelectionByUserAction(ePresetScale? data)
        {
            SetSelection(data);
            Expanded = false;

            if (data.HasValue)
            {
                OnUserSelectedItem?.Invoke(data.Value);
            }
        }

        #endregion // Handle events

        #region Misc

        private void SetValueCaption(string caption)
        {
            // A null caption, as from SetSelection(null), falls back to the inspector's
            // defaultCaption.
            caption ??= defaultCaption;
            valueLabel.text = caption;
        }

        /// <summary>
        /// Adds the visible rows, the layout padding and the filter bar, then caps the sum at
        /// maxHeight. For example, 300 of rows + 10 top + 10 bottom + 40 filter gives 360, which a
        /// maxHeight of 320 cuts to 320.
        /// </summary>
        private void RefreshHeight()
        {
            float height = GetItemsContentHeight();

            RectOffset padding = dropdownContentLayout.padding;
            height += padding.top;
            height += padding.bottom;

            height += filterHolder.rect.height;

            if (height > maxHeight)
            {
                height = maxHeight;
            }

            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// Counts only unfiltered rows per group. The recent delimiter is added when any recent row
        /// is visible, and the normal delimiter only when both groups are visible. While filter
        /// text is present no recent row is visible, so no delimiter height is added.
        /// </summary>
        private float GetItemsContentHeight()
        {
            int normalElementsNumber = 0;
            int recentElementsNumber = 0;

            foreach (var presenter in presenters)
            {
                if (presenter.isFiltered)
                {
                    continue;
                }

                if (presenter.groupId == NormalGroupId)
                {
                    normalElementsNumber += 1;
                }
                else if (presenter.groupId == RecentGroupId)
                {
                    recentElementsNumber += 1;
                }
            }

            float delimitersHeight = 0f;
            if (recentElementsNumber > 0)
            {
                delimitersHeight += GetDelimiterHeight(RecentGroupId);
            }

            if (normalElementsNumber > 0 && recentElementsNumber > 0)
            {
                delimitersHeight += GetDelimiterHeight(NormalGroupId);
            }

            int elementsNumber = normalElementsNumber + recentElementsNumber;
            float height = listBuilder.GetHeightForXElementsSameHeight(
                elementsNumber, itemPrefab.height) + delimitersHeight;

            return height;
        }

        /// <summary>
        /// Asks the delimiter prefab for its height given whether it heads the recent group and
        /// whether it draws a line.
        /// </summary>
        private float GetDelimiterHeight(string groupId)
        {
            bool isRecents = groupId == RecentGroupId;
            bool showLine = CheckShouldShowDelimiterLine(groupId);

            return delimiterPrefab.GetHeightByState(isRecents, showLine);
        }

        #endregion // Misc

        #region DropdownWithCanvas

        public override bool Expanded
        {
            get => base.Expanded;
            // Opening also activates the list builder, highlights the first row, clears the filter
            // text and focuses the search box. Closing only deactivates the list builder.
            set
            {
                base.Expanded = value;
                listBuilder.IsActive = value;

                if (value == true)
                {
                    itemsList.SelectFirstPresenterPassive();
                    filterView.Value = null;
                    TryFocusSearch();
                }
            }
        }

        #endregion // DropdownWithCanvas

        #region State

        public bool IsActive => Expanded;

        #endregion // State

        #region Input2

        /// <summary>
        /// Implemented explicitly, so these are reached only through the interface, as the preset
        /// tab's hotkey queue does.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            itemsListConsumer?.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            // The dropdown's own label goes into the log before the items list adds its entries.
            log.Add("Calibration Preset Dropdown");
            itemsListConsumer?.Fill(log);
        }

        #endregion // Input2

        #region PresetPresenter

        /// <summary>
        /// Row presenter for one preset scale, showing its full caption and re-raising its view's
        /// hover events.
        /// </summary>
        private class PresetPresenter : SelectableToggleablePresenter<DropdownItemSimple, ePresetScale>, IToggleablePresenterInGroup
        {
            public event Action OnBeginHover;
            public event Action OnEndHover;

            public string Caption { get; }
            public string orderInGroup { get; }
            public string groupId { get; set; }

            public PresetPresenter(
                ePresetScale model,
                DropdownItemSimple prefab,
                int order
            ) : base(model, prefab, prefab.height)
            {
                groupId = string.Empty;
                Caption = model.GetCaption();
                // A zero-padded index keeps string order equal to insertion order up to 999; for
                // example "010" sorts after "009", whereas "10" would sort before "9".
                orderInGroup = $"{order:000}";
            }

            protected override void RefreshView()
            {
                if (View != null)
                {
                    View.Refresh(Caption, IsSelected, IsToggled);
                }
            }

            #region viewEvents

            protected override void SubscribeForView()
            {
                base.SubscribeForView();
                View.OnBeginHover += View_OnBeginHover;
                View.OnEndHover += View_OnEndHover;
            }

            protected override void UnsubscribeFromView()
            {
                base.UnsubscribeFromView();
                View.OnBeginHover -= View_OnBeginHover;
                View.OnEndHover -= View_OnEndHover;
            }

            private void View_OnBeginHover()
            {
                OnBeginHover?.Invoke();
            }

            private void View_OnEndHover()
            {
                OnEndHover?.Invoke();
            }

            #endregion
        }
        #endregion // PresetPresenter
    }
}
