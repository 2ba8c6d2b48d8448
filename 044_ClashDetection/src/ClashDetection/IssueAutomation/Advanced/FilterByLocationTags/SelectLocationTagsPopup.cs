/*
 * A popup for choosing the location tags that a clash test's automation filter should include or
 * exclude, with a second option choosing whether the rule applies when at least one clash or all
 * clashes match. Show reads the tags present in the test's model, adds previously saved tags no
 * longer found there with a not-found warning, and restores the saved selection and options. The
 * user edits a selection set through a searchable list. Confirming turns the set and both options
 * into an SLocationFilter handed to the filter presenter, sends usage statistics and closes. Close
 * clears the selection, search and list so the next Show starts empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using aux;
using input2;
using Localization;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public class SelectLocationTagsPopup : GroupingPopupComponents.PopupBase, IToggleConsumer
    {
        /// <summary>
        /// Holds the chosen tag entries; it is the only source of the saved values and of the count
        /// text, and it is emptied on every Close.
        /// </summary>
        private readonly HashSet<CaptionAndWarningData> selection = new();
        /// <summary>
        /// True means include and false means exclude; this flag and the clash option below are
        /// reset to true by each Show before any saved state is applied.
        /// </summary>
        private bool includeFiltersSelected = true;
        private bool atLeastOneClashSelected = true;
        
        [SerializeField] private GroupingPopupComponents.PopupBaseView basePopupView;

        [Header("Texts")]
        [SerializeField] private ZText headerText;
        [SerializeField] private ZText atLeastOneClashText;
        [SerializeField] private ZText allClashesText;
        [SerializeField] private ZText selectedElementsCountText;
        
        [Header("Options")]
        [SerializeField] private ui6.ToggleButton6 atLeastOneClashToggle;
        [SerializeField] private ui6.ToggleButton6 allClashesToggle;
        [Space]
        [SerializeField] private ui6.SimpleFilterViewImpl6 searchView;
        [SerializeField] private ui5.ButtonToggle5 includeExcludeTumbler;
        [Space]
        [SerializeField] private DropdownItemSimpleWithWarning locationTagPrefab;
        [SerializeField] private SceneScreen5Delimiter delimiterPrefab;
        [SerializeField] private CustomListView listView;

        private LocationFilterPresenter filterPresenter;
        private System.Action okCallback;
        private CustomListPresenter<DropdownItemSimpleWithWarning, CaptionAndWarningData, LocationTagPresenter> listPresenter;
        private List<TriggerData> triggers;
        private bool hasAnyActiveSearch;
        private LocationFilterCategoryName location;
        private string clashTestName;
        /// <summary>
        /// Snapshot of the selection restored by Show, used by SendStats to count changes; it is
        /// null when nothing was restored.
        /// </summary>
        private IReadOnlyList<CaptionAndWarningData> initialValues;
        protected override GroupingPopupComponents.PopupBaseView baseView => basePopupView;

        /// <summary>
        /// Builds the list presenter over a pooled item prefab, routes search text and selection
        /// requests to it, and registers Escape as a close key.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            locationTagPrefab.CreatePool();

            listPresenter = new CustomListPresenter<DropdownItemSimpleWithWarning, CaptionAndWarningData,
                LocationTagPresenter>(true, LocationTagPresenter.Create, LocationTagPresenter.IsMatchRegex,
                locationTagPrefab, delimiterPrefab);
            listPresenter.SetView(listView);
            // Every search edit filters the list by the new text through the matcher passed to the
            // presenter.
            searchView.OnFilterValueChanged +=
                () => { listPresenter.ProcessSearch(searchView.Value, false); };
            listPresenter.OnChangeSelectItemsRequested += ChangeSelection;

            includeExcludeTumbler.clickCallback += IncludeExcludeTumbler_OnChangedHandler;

            atLeastOneClashToggle.OnClick.AddListener(AtLeastOneClashToggle_OnClick);
            allClashesToggle.OnClick.AddListener(AllClashesToggle_OnClick);
            RefreshToggles();
            
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshTexts;

            triggers = new List<TriggerData>
            {
                new TriggerData("Esc", Close, KeyCode.Escape),
            };
        }

        public void Show(LocationFilterPresenter presenter, System.Action okCallback, ClashDetection.TestPanel.ClashTestDataWrapper clashTest, LocationFilterCategoryName location, SLocationFilter initialState = null)
        {
            clashTestName = clashTest.Name;
            // Stored before RefreshTexts below, which reads its localizations.
            this.filterPresenter = presenter;
            this.okCallback = okCallback;
            this.location = location;
            
            SetIsActive(true);
            // Both options go back to include and at-least-one, so a Show without saved state does
            // not keep the previous choices.
            ResetToggles();
            
            var model = ClashDetection.TestPanel.ClashTestHelper.GetCustomLevelModel(clashTest);
            // Tags come from the presenter's category, not from the location argument, which only
            // feeds statistics.
            var existent = LocationTagsHelper.GetLocationTagsForCategory(presenter.filterCategoryName, model).ToHashSet();
            // These are saved values missing from the model: model tags A, B and saved B, C give
            // [C]. The result is null when there is no saved state.
            var nonExistentButSelected = initialState == null
                ? null
                : initialState.Values.Where(x => !existent.Contains(x)).ToList();
            
            // With no model tags and nothing missing-but-saved, the selection and list stay as the
            // last Close cleared them.
            if (existent.Any() || !ListUtil.IsNullOrEmpty(nonExistentButSelected))
            {
                SetInitialSate(initialState, nonExistentButSelected, existent);
                TryRefreshItems(existent, nonExistentButSelected);
            }
            RefreshTexts();
        }

        /// <summary>
        /// Adds or removes each requested entry, then pushes the whole set back to the list so the
        /// checkmarks match, and updates the count text.
        /// </summary>
        private void ChangeSelection(IEnumerable<CaptionAndWarningData> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selection.Add(item);
                }
                else
                {
                    selection.Remove(item);
                }
            }

            listPresenter.RefreshSelection(selection, false);
            RefreshTexts();
        }

        /// <summary>
        /// Existing tags are listed first, then missing saved ones with warnings; Union drops any
        /// entry equal to one already present.
        /// </summary>
        private void TryRefreshItems(IEnumerable<string> datas, IEnumerable<string> nonExistentButSelected)
        {
            var dataUsableList = ToDataList(datas.ToList());
            
            if (nonExistentButSelected != null)
            {
                dataUsableList =
                    dataUsableList.Union(ToDataListNonExistent(nonExistentButSelected.ToList()));
            }

            listPresenter.RefreshItems(dataUsableList, selection);
        }

        private void AllClashesToggle_OnClick()
        {
            atLeastOneClashSelected = false;
            RefreshToggles();
        }

        private void RefreshToggles()
        {
            atLeastOneClashToggle.SetState(atLeastOneClashSelected);
            allClashesToggle.SetState(!atLeastOneClashSelected);
        }

        private void AtLeastOneClashToggle_OnClick()
        {
            atLeastOneClashSelected = true;
            RefreshToggles();
        }

        /// <summary>
        /// SendStats must run before Close, because Close sets initialValues to null, and the
        /// change count is compared against it.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            var result = new SLocationFilter
            {
                Operation = LocationTagsHelper.GetSelectedOperation(includeFiltersSelected, atLeastOneClashSelected),
                Values = selection.Select(d => d.Caption).ToList()
            };
            filterPresenter.SetFilterDataValue(result);
            okCallback?.Invoke();
            
            SendStats(result);
            Close();
        }

        protected override void OnCloseWithCancelHandler()
        {
            Close();
        }

        /// <summary>
        /// Input reaches the list presenter first, then the Escape trigger, which closes without a
        /// result, as Cancel does.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            listPresenter.Consume(inputData);

            Strategy.Consume(inputData, triggers);
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("SelectLocationTagsPopup");

            listPresenter.Fill(log);
            
            UIHelperShared.Fill(log, triggers);
        }

        /// <summary>
        /// The include and clash options are not reset here; Show resets them on the next opening.
        /// </summary>
        private void Close()
        {
            listPresenter.Clear();
            selection.Clear();
            searchView.Value = null;
            initialValues = null;
            RefreshMainCheckbox(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None);
            okCallback = null;
            SetIsActive(false);
        }

        /// <summary>
        /// Writes the count line, using the selected or excluded caption to match the include
        /// option.
        /// </summary>
        private void RefreshMainCheckbox(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState state)
        {
            string localization = includeFiltersSelected ? "IssueAutomation.FilterByLocationTagsPopup.SelectedCount" : "IssueAutomation.FilterByLocationTagsPopup.ExcludedCount";
            selectedElementsCountText.text = string.Format(UserText.GetLocalizedString(localization), selection.Count);
        }

        private void ResetToggles()
        {
            includeFiltersSelected = true;
            atLeastOneClashSelected = true;
            RefreshToggles();
            RefreshTumbler();
        }

        /// <summary>
        /// Rebuilds the selection from saved state: model tags whose caption is among the saved
        /// values, plus every missing-but-saved tag with its warning. With model A, B and saved B,
        /// C, the set becomes B and C. The result is copied to initialValues, and both options are
        /// decoded from the saved operation.
        /// </summary>
        private void SetInitialSate(SLocationFilter initialState, IReadOnlyCollection<string> nonExistentButSelectedRaw, IReadOnlyCollection<string> datasRaw)
        {
            if (initialState == null)
            {
                return;
            }
            
            var datas = ToDataList(datasRaw);

            selection.Clear();
            foreach (var data in datas)
            {
                foreach (var selectedCaption in initialState.Values)
                {
                    if (data.Caption == selectedCaption)
                    {
                        selection.Add(data);
                        break;
                    }
                }
            }

            var nonExistentButSelected = ToDataListNonExistent(nonExistentButSelectedRaw);
            if (nonExistentButSelected.Any())
            {
                selection.AddRange(nonExistentButSelected);
            }

            initialValues = selection.ToList();
            includeFiltersSelected = LocationTagsHelper.IsIncludeFiltersSelected(initialState.Operation);
            atLeastOneClashSelected = LocationTagsHelper.IsAtLeastOneClashSelected(initialState.Operation);
            RefreshToggles();
            RefreshTumbler();
        }
        
        /// <summary>
        /// Option captions switch between include and exclude wording with the include flag, so
        /// this runs after each flip of that flag.
        /// </summary>
        private void RefreshTexts()
        {
            LocationFilterLocalizations.Texts texts = filterPresenter.localizations;
            
            headerText.text = texts.localizedPopupHeader;

            if (includeFiltersSelected)
            {
                allClashesText.text = texts.localizedIncludeIfAllClashes;
                atLeastOneClashText.text = texts.localizedIncludeIfAtLeastOneClash;
            }
            else
            {
                allClashesText.text = texts.localizedExcludeIfAllClashes;
                atLeastOneClashText.text = texts.localizedExcludeIfAtLeastOneClash;
            }

            string localization = includeFiltersSelected ? "IssueAutomation.FilterByLocationTagsPopup.SelectedCount" : "IssueAutomation.FilterByLocationTagsPopup.ExcludedCount";
            selectedElementsCountText.text = string.Format(UserText.GetLocalizedString(localization), selection.Count);
        }

        /// <summary>
        /// Flipping include/exclude keeps the selection; only the meaning and the captions change.
        /// </summary>
        private void IncludeExcludeTumbler_OnChangedHandler()
        {
            includeFiltersSelected = !includeFiltersSelected;
            RefreshTumbler();
        }

        private void RefreshTumbler()
        {
            includeExcludeTumbler.SetState(includeFiltersSelected);
            RefreshTexts();
        }

        /// <summary>
        /// The projection is lazy: each enumeration creates new entries with an empty warning.
        /// </summary>
        private IEnumerable<CaptionAndWarningData> ToDataList(IReadOnlyCollection<string> rawDatas)
        {
            if (!rawDatas.Any())
            {
                return Enumerable.Empty<CaptionAndWarningData>();
            }

            return rawDatas.Select(caption =>
                new CaptionAndWarningData
                {
                    Caption = caption,
                    WarningCaption = string.Empty
                });
        }

        /// <summary>
        /// The entries are materialised with ToList before the warning is set, so the warning stays
        /// on the returned objects instead of being lost on a lazy re-projection.
        /// </summary>
        private IEnumerable<CaptionAndWarningData> ToDataListNonExistent(IReadOnlyCollection<string> rawDatas)
        {
            if (rawDatas == null || !rawDatas.Any())
            {
                return Enumerable.Empty<CaptionAndWarningData>();
            }

            var converted = ToDataList(rawDatas).ToList();
            foreach (var data in converted)
            {
                data.WarningCaption = "IssueAutomation.Advanced.LocationFilters.ObjectIsNotFound".LocalizeString();
            }

            return converted;
        }

        /// <summary>
        /// Count is the number of tags added plus removed relative to the restored selection: saved
        /// B, C and result A, B count A as added and C as removed, giving 2. Without a restored
        /// selection, Count is the number of selected tags.
        /// </summary>
        private void SendStats(SLocationFilter result)
        {
            Dictionary<string, string> eventParams = new()
            {
                { "TestName", clashTestName },
                { "Location", location.ToString() },
                { "InclusionType", includeFiltersSelected ? "Include" : "Exclude" }
            };

            if (initialValues != null)
            {
                var filtered = result.Values.Where(x => !initialValues.Any(y => y.Caption == x));
                var removed = initialValues.Where(x => !result.Values.Any(y => y == x.Caption));
                eventParams.Add("Count", (filtered.Count() + removed.Count()).ToString());
            }
            else
            {
                eventParams.Add("Count", result.Values.Count.ToString());
            }

            Statistics.AddStat(vim.StatActionType.FilterBySearchResultsButtonPressed, eventParams);
        }
    }
}
