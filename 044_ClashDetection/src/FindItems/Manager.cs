/*
 * Runs the Find Items window: it owns one Context over the view and switches between minimized,
 * regular and loading modes, which decide whether conditions can be added and whether toolbar
 * buttons are enabled. Window state changes call Show or Close, which attach or detach the view
 * and condition-list handlers and pick a matching mode. Find, save and test actions build a
 * Condition or Set from the condition list with ConditionBuilder and pass it outward through the
 * public events. Loading a stored search set goes through ModeLoading, whose callbacks return to
 * regular mode and apply the result to the context.
 */
using System;
using System.Collections.Generic;

using aux.Extensions;

using UnityEngine;

using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

using vim;

using input2;

using static global::HelperV5;
using aux;

namespace FindItems
{
    public class Manager : BaseWindowPresenter<FindItemsWindow>
    {
        /// <summary>
        /// Shared by every mode: each mode getter below passes this same instance, so modes differ
        /// only in which context calls they allow.
        /// </summary>
        private Context context;
        /// <summary>
        /// Replaced only through ChangeCurrentMode; the constructor sets it to minimized mode
        /// before anything reads it.
        /// </summary>
        private IMode currentMode;
        /// <summary>
        /// Mirrors currentMode.buttonsAvaliable and is one input of findAvailable, clearAvailable
        /// and saveSetAvailable, so switching mode updates all toolbar controls at once.
        /// </summary>
        private EventedProperty<bool> currentModeAllowsButtons = new EventedProperty<bool>();
        /// <summary>
        /// Built in the constructor from three inputs and drives whether the save-as-set dropdown
        /// can be used.
        /// </summary>
        private AllTrueProps saveSetAvailable;
        private AllTrueProps findAvailable;
        private AllTrueProps clearAvailable;
        /// <summary>
        /// Checked in FindAllButton_OnClick before a search is built.
        /// </summary>
        private ConfusingLogicalsWarning confusingLogicalsWarning = new ConfusingLogicalsWarning();
        /// <summary>
        /// Set only for the close-and-create part of ChangeCurrentMode; a nested call only logs an
        /// error and still proceeds.
        /// </summary>
        private bool IsChangingState = false;

        private FindItemsConditionList conditionList => view.conditionList;

        // Find Items can call this events, subscribe in outer model
        public event Action<ralveto.Project.Props5.Search.Set> OnCreateSearchSetRequested;
        /// <summary>
        /// The set passed here is freshly built from the condition list, not a stored set.
        /// </summary>
        public event Action<ralveto.Project.Props5.Search.Set> OnUpdateExistingSearchSetRequested;
        /// <summary>
        /// Second argument is the stored set chosen in the save dropdown; the first is the freshly
        /// built replacement.
        /// </summary>
        public event Action<ralveto.Project.Props5.Search.Set, MarkerSearchSet> OnUpdateCurrentSearchSetRequested;
        public event Action OnRefreshSetToUpdateRequest;
        /// <summary>
        /// The bool is the elements-only toggle state at the moment Find All was pressed.
        /// </summary>
        public event Action<Condition, bool> OnFindAllRequested;
        public event Action<Condition> OnTestSelectionRequested;
        public event Action<GroupPresenter> OnAddBoxConditionRequested;
        public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;
        public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;

        /// <summary>
        /// Order matters: the context must exist before any mode is created, and the first
        /// ChangeCurrentMode must run before the AllTrueProps below read currentModeAllowsButtons.
        /// </summary>
        public Manager() : base(aux.Singleton<FindItemsWindow>.Instance)
        {
            context = new Context(view);
            InitHotkeys();

            // These search-set subscriptions are made once here, outside Subscribe and
            // Unsubscribe, so broken-status checks also run while the window is hidden.
            Marker.api.SearchSets.OnAdded += OnAddedNewSets;
            Marker.api.SearchSets.OnChanged += OnChangedSets;
            Marker.api.SearchSets.OnDeleted += OnDeleteSets;

            // The window starts minimized; it switches to regular mode only when
            // EnterVisibleActiveState calls Show.
            ChangeCurrentMode(MinimizedMode_Getter);

            // Default values
            conditionList.Init(view.PreferredSize.x, GetFlagsForManuallyAddedCondition);

            // Clears the condition list to its starting state after Init has sized it.
            context.ResetToDefaultState();
            LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectChangedHandler;

            // Buttons behaviour logic
            aux.TypeHelperShared.SetHandlerAndCall(currentModeAllowsButtons, value => {
                // These toggles depend only on the mode, not on the condition list contents.
                view.pruneBelowResultTgl.SetInteractable(value);
                view.elementsOnlyTgl.SetInteractable(value);
                view.flagsDropdown.Interactable = value;
            });

            // Find is enabled only while the mode allows buttons and the condition list reports
            // that a find is possible.
            findAvailable = new AllTrueProps(
                currentModeAllowsButtons,
                conditionList.IsFindAvailable
                );
            aux.TypeHelperShared.SetHandlerAndCall(findAvailable, value => {
                view.findAllBtn.interactable = value;
            });

            // Clear follows the same rule as Find but uses the list's own clear-availability
            // property.
            clearAvailable = new AllTrueProps(
                currentModeAllowsButtons,
                conditionList.IsClearAvailable
                );
            aux.TypeHelperShared.SetHandlerAndCall(clearAvailable, value => {
                view.clearBtn.interactable = value;
            });

            // Saving additionally needs change operations enabled at runtime, on top of the two
            // conditions Find uses.
            saveSetAvailable = new AllTrueProps(
                RuntimeProperties.Instance.IsChangeOperationsEnabled,
                currentModeAllowsButtons,
                conditionList.IsFindAvailable
                );
            aux.TypeHelperShared.SetHandlerAndCall(saveSetAvailable, value => {
                view.saveAsSetDropdown.Interactable = value;
            });
        }

        /// <summary>
        /// Any project change, including closing one, resets the condition list; the dropdown's set
        /// to update is cleared only when a new project was loaded, i.e. when to is not null.
        /// </summary>
        private void LoadedProject_OnProjectChangedHandler(ralveto.Project from, ralveto.Project to)
        {
            context.ResetToDefaultState();
            if (to != null)
            {
                view.saveAsSetDropdown.SetSearchSetForUpdate(null);
            }
        }

        /// <summary>
        /// Stores the set as the dropdown's update target; it later comes back as the argument of
        /// UpdateCurrentSetButton_OnClick.
        /// </summary>
        public void SetSearchSetToUpdate(MarkerSearchSet set)
        {
            view.saveAsSetDropdown.SetSearchSetForUpdate(set);
        }

        public override void RefreshCanvasHack()
        {
            view.layoutElement.RefreshCanvasHack();
        }

        protected override void EnterClosedState()
        {
            base.EnterClosedState();
            // A closed window hides the view and drops its handlers the same way a deactivated one
            // does.
            Close();
        }

        protected override void EnterVisibleDeactivatedState()
        {
            base.EnterVisibleDeactivatedState();
            // A window that stays visible but loses activation is still treated as closed here.
            Close();
        }

        protected override void EnterVisibleActiveState()
        {
            base.EnterVisibleActiveState();
            Show();
        }

        /// <summary>
        /// Handlers are attached before the mode changes; a loading mode reports IsVisible true, so
        /// a pending load survives the window being reshown.
        /// </summary>
        private void Show()
        {
            Subscribe();
            view.SetVisible(true);
            if (!this.currentMode.IsVisible)
            {
                ChangeCurrentMode(RegularMode_Getter);
            }
        }

        /// <summary>
        /// Leaving a visible mode (regular or loading) for minimized closes it, and for ModeLoading
        /// that cancels the pending load and hides the loading view.
        /// </summary>
        private void Close()
        {
            Unsubscribe();
            view.SetVisible(false);
            if (this.currentMode.IsVisible)
            {
                ChangeCurrentMode(MinimizedMode_Getter);
            }
        }

        /// <summary>
        /// Keep this list identical to Unsubscribe so that Close removes every handler added here;
        /// conditionList.OnInteracted is attached once in InitHotkeys instead.
        /// </summary>
        private void Subscribe()
        {
            view.saveAsSetDropdown.OnInteracted += CallOnInteracted;
            view.saveAsSetDropdown.OnSaveAsNewSetClick += SaveAsNewSetButton_OnClick;
            view.saveAsSetDropdown.OnUpdateExistingSetClick += UpdateExistingButton_OnClick;
            view.saveAsSetDropdown.OnUpdateCurrentSetClick += UpdateCurrentSetButton_OnClick;
            view.saveAsSetDropdown.OnRefreshSetToUpdateRequested += OnRefreshSetToUpdateRequested;
            view.flagsDropdown.OnInteracted += CallOnInteracted;
            view.flagsDropdown.OnToggleConditionFlagState += FlagsDropdown_OnTogglePropertyConditionFlag;
            view.clearBtn.onClick.AddListener(ClearBtn_OnClick);
            view.findAllBtn.onClick.AddListener(FindAllButton_OnClick);
            view.pruneBelowResultTgl.OnClick.AddListener(PruneBelowResultTgl_OnClick);
            view.elementsOnlyTgl.OnClick.AddListener(ElementsOnlyTgl_OnClick);
            
            conditionList.OnTestSelectionRequested += ConditionList_OnTestSelectionRequested;
            conditionList.OnAddUnpackedSSet += ConditionList_HandleAddUnpackedSSet;
            conditionList.OnAddBoxConditionRequested += ConditionList_OnAddBoxConditionRequested;
            conditionList.OnBoxConditionEditRequested += ConditionList_OnBoxConditionEditRequested;
            conditionList.OnConditionReplaceBySectionBoxRequested += ConditionList_OnConditionReplaceBySectionBoxRequested;
            conditionList.OnConditionReplaceBySearchSetConditionsRequested += ConditionList_OnConditionReplaceBySearchSetConditionsRequested;
            conditionList.OnPropertyConditionFlagsChanged += ConditionList_OnPropertyConditionFlagsChanged;
            conditionList.OnCreateSearchSetsBatchRequested += ConditionList_OnCreateSearchSetsBatchRequested;
        }

        private void Unsubscribe()
        {
            view.saveAsSetDropdown.OnInteracted -= CallOnInteracted;
            view.saveAsSetDropdown.OnSaveAsNewSetClick -= SaveAsNewSetButton_OnClick;
            view.saveAsSetDropdown.OnUpdateExistingSetClick -= UpdateExistingButton_OnClick;
            view.saveAsSetDropdown.OnUpdateCurrentSetClick -= UpdateCurrentSetButton_OnClick;
            view.saveAsSetDropdown.OnRefreshSetToUpdateRequested -= OnRefreshSetToUpdateRequested;
            view.flagsDropdown.OnInteracted -= CallOnInteracted;
            view.flagsDropdown.OnToggleConditionFlagState -= FlagsDropdown_OnTogglePropertyConditionFlag;
            view.clearBtn.onClick.RemoveListener(ClearBtn_OnClick);
            view.findAllBtn.onClick.RemoveListener(FindAllButton_OnClick);
            view.pruneBelowResultTgl.OnClick.RemoveListener(PruneBelowResultTgl_OnClick);
            view.elementsOnlyTgl.OnClick.RemoveListener(ElementsOnlyTgl_OnClick);
            
            conditionList.OnTestSelectionRequested -= ConditionList_OnTestSelectionRequested;
            conditionList.OnAddUnpackedSSet -= ConditionList_HandleAddUnpackedSSet;
            conditionList.OnAddBoxConditionRequested -= ConditionList_OnAddBoxConditionRequested;
            conditionList.OnBoxConditionEditRequested -= ConditionList_OnBoxConditionEditRequested;
            conditionList.OnConditionReplaceBySectionBoxRequested -= ConditionList_OnConditionReplaceBySectionBoxRequested;
            conditionList.OnConditionReplaceBySearchSetConditionsRequested -= ConditionList_OnConditionReplaceBySearchSetConditionsRequested;
            conditionList.OnPropertyConditionFlagsChanged -= ConditionList_OnPropertyConditionFlagsChanged;
            conditionList.OnCreateSearchSetsBatchRequested -= ConditionList_OnCreateSearchSetsBatchRequested;
        }

        protected override IAdvancedGestureHandler TryGetGestureHandler()
        {
            return context.GestureHandler;
        }

        public override IGestureHandler TryGetGestureBlockerHandler()
        {
            // Gestures are blocked both by the view's own blocker and by whatever blockers the
            // context reports.
            return new MultiGestureHandler(view.gestureBlocker, context.BlockersHandler);
        }

        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            // Only regular mode adds the condition; loading and minimized modes just log.
            currentMode.AddCondition(targetGroup, condition);
        }

        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            // Every mode forwards replacements to the context, so a replace works even while
            // minimized or loading.
            currentMode.ReplaceCondition(presenter, condition);
        }

        public void AddPropertyConditions(List<AttribValue> attribValues)
        {
            // Flags start from no bits set and take only what the toolbar dropdown forces.
            var flags = GetFlagsForAttribValuePropertyCondition();
            currentMode.AddPropertyConditions(attribValues, flags);
        }

        public void RefreshByPropertyConditions(List<AttribValue> attribValues)
        {
            // Forcing regular mode first closes any loading mode, so a pending load cannot
            // overwrite this refresh.
            ChangeCurrentMode(RegularMode_Getter);
            var flags = GetFlagsForAttribValuePropertyCondition();
            context.RefreshByPropertyConditions(attribValues, flags);
        }

        /// <summary>
        /// Example: one set switches to loading mode and its conditions later replace the list; two
        /// or more sets become tokens joined by OR added at the top level without loading; an empty
        /// list only resets. The list must not be null.
        /// </summary>
        public void RefreshBySearchSets(List<MarkerSearchSet> list)
        {
            ChangeCurrentMode(RegularMode_Getter);
            context.ResetToDefaultState();
            if (list.Count == 1)
            {
                // The lambda defers creating the loading mode until ChangeCurrentMode has closed
                // the regular mode entered above.
                ChangeCurrentMode(() => LoadingMode_Getter(list[0], HandleSearchSetLoaded));
            }
            else if (list.Count > 0)
            {
                List<Set.Token> tokens = CreateSearchSetsTokensViaOr(list);
                // A null group adds the tokens at the top of the list.
                conditionList.TryAddTokens(null, tokens);
            }
        }

        private void HandleSearchSetLoaded(Set searchSet)
        {
            // Switching to regular closes the ModeLoading, which drops its callbacks and hides the
            // loading view before the context is refreshed.
            ChangeCurrentMode(RegularMode_Getter);
            context.Refresh(searchSet);
        }

        private void HandleSearchSetLoadFailed(MarkerSearchSet mss, amazon.lib.ResultInfo result)
        {
            // The condition list keeps whatever it held before the load started; only a warning is
            // traced.
            ChangeCurrentMode(RegularMode_Getter);
            aux.Trace.Warning(GetSearchSetLoadErrorCaption(mss, result));
        }

        private ModeMinimized MinimizedMode_Getter()
        {
            return new ModeMinimized(context);
        }

        private ModeRegular RegularMode_Getter()
        {
            return new ModeRegular(context);
        }

        /// <summary>
        /// The load itself starts in Activate, so callbacks wired here are in place before any
        /// result can arrive.
        /// </summary>
        private ModeLoading LoadingMode_Getter(MarkerSearchSet markerSearchSet, Action<Set> HandleSeachSetLoadFinished)
        {
            var result = new ModeLoading(context, markerSearchSet);
            result.OnLoadFinished += HandleSeachSetLoadFinished;
            result.OnLoadFailed += HandleSearchSetLoadFailed;
            return result;
        }

        private void OnAddedNewSets(List<MarkerSearchSet> obj)
        {
            // The changed sets themselves are ignored; the whole list is rechecked.
            conditionList.RefreshSearchSetsBrokenStatus();
        }

        private void OnChangedSets(List<MarkerSearchSet> obj)
        {
            conditionList.RefreshSearchSetsBrokenStatus();
        }

        private void OnDeleteSets(List<MarkerSearchSet> obj)
        {
            conditionList.RefreshSearchSetsBrokenStatus();
        }

        // *** Button logic ***

        private void ClearBtn_OnClick()
        {
            conditionList.ResetToDefaultState();
        }

        /// <summary>
        /// Recomputed on each read from the elements-only toggle, so every builder call uses the
        /// current toggle state.
        /// </summary>
        private Set.ResolutionEnum CurrentFilter => HelperV5.GetSSetResolutionFilter(view.IsElementsOnly);

        /// <summary>
        /// async void lets the confirmation dialog be awaited; the usage statistic is recorded
        /// before any checks.
        /// </summary>
        private async void FindAllButton_OnClick()
        {
            Statistics.AddStat(StatActionType.FindItems_FindAll, "elementsOnly", view.IsElementsOnly.ToString());

            // Несмотря на то, что в UI отсутствует возможность создавать такую конструкцию,
            // мы можем встретить условия с AND-наверху
            if (confusingLogicalsWarning.Enabled && conditionList.CheckHasConfusingTopLevelLogicals())
            {
                if (await confusingLogicalsWarning.Show())
                {
                    conditionList.RegroupConfusingLogicals();
                }
            }

            // Runs whether the dialog was accepted or declined; only the regrouping depends on the
            // answer.
            TryFindAll();
        }

        private void SaveAsNewSetButton_OnClick()
        {
            var set = TryGetSetForSave();
            // A null set means TryGetSetForSave has already shown the error, so no event is
            // raised.
            if (set != null)
            {
                OnCreateSearchSetRequested?.Invoke(set);
            }
        }

        private void UpdateExistingButton_OnClick()
        {
            var set = TryGetSetForSave();
            if (set != null)
            {
                OnUpdateExistingSearchSetRequested?.Invoke(set);
            }
        }

        private void UpdateCurrentSetButton_OnClick(MarkerSearchSet setToUpdate)
        {
            var set = TryGetSetForSave();
            if (set != null)
            {
                OnUpdateCurrentSearchSetRequested?.Invoke(set, setToUpdate);
            }
        }

        private void OnRefreshSetToUpdateRequested()
        {
            OnRefreshSetToUpdateRequest?.Invoke();
        }

        /// <summary>
        /// The source is a part of the list, so this overload is used and no prune or resolution
        /// filter is applied.
        /// </summary>
        private void ConditionList_OnTestSelectionRequested(IConditionBuildSource source)
        {
            var builder = new ConditionBuilder();
            Condition condition = builder.TryBuildCondition(source, out string errorCaption);
            if (TryShowOperationCannotBeExecuted(condition, errorCaption))
                return; // no need to notify listeners, since we have cannot build correct condition
            OnTestSelectionRequested?.Invoke(condition);
        }

        private void ConditionList_HandleAddUnpackedSSet(GroupPresenter group, MarkerSearchSet obj)
        {
            // After loading, HandleAddUnpackedSSetLoaded adds the loaded set's conditions into the
            // group that requested it.
            ChangeCurrentMode(() => LoadingMode_Getter(obj, (Set SSet) => HandleAddUnpackedSSetLoaded(group, SSet)));
        }

        private void ConditionList_OnAddBoxConditionRequested(GroupPresenter group)
        {
            OnAddBoxConditionRequested?.Invoke(group);
        }

        private void ConditionList_OnBoxConditionEditRequested(SectionBoxConditionPresenter presenter)
        {
            OnBoxConditionEditRequested?.Invoke(presenter);
        }

        private void ConditionList_OnConditionReplaceBySectionBoxRequested(ISingleConditionPresenter presenter)
        {
            OnConditionReplaceBySectionBoxRequested?.Invoke(presenter);
        }

        private void ConditionList_OnConditionReplaceBySearchSetConditionsRequested(ISingleConditionPresenter obj)
        {
            // The picker's callback receives a wrapper whose Set member is the stored set to load.
            SearchSetPicker.Instance.Open(true, false,
                set =>
                    ReplaceWithUnpackedSearchSetCondition(set.Set, obj)
            );
        }

        private void ReplaceWithUnpackedSearchSetCondition(MarkerSearchSet set, ISingleConditionPresenter presenter)
        {
            ChangeCurrentMode(() => LoadingMode_Getter(set, (Set SSet) => HandleReplaceConditionWithSSetLoadedConditions(presenter, SSet)));
        }

        private void ConditionList_OnPropertyConditionFlagsChanged()
        {
            context.HandlePropertyConditionFlagChanged();
        }

        private void ConditionList_OnCreateSearchSetsBatchRequested(PropertyConditionPresenter presenter)
        {
            // Returns early when the warning was shown, so no popup opens.
            if (TryShowNoEvvirelPlusWarning(aux.UserText.SomeFeature_NoEvvirelPlusCaption))
                return;

            var builder = new ConditionBuilder();
            var batchSource = view.conditionList.ToBatchSearchSetsBuildSource();
            batchSource.SetBatchCondition(presenter);
            // Builds the whole batch source once up front; if it cannot be built, the error is
            // shown and the popup never opens.
            Set conditionToHashBySSetsBuilder = builder.TryBuildSearchSet(batchSource, view.IsPrune, CurrentFilter, out string errorCaption);
            if (TryShowOperationCannotBeExecuted(conditionToHashBySSetsBuilder, errorCaption))
                return;

            var data = presenter.SelectedCondition;
            // This callback reads CurrentFilter, IsPrune and the toolbar flags when the popup
            // returns, not when the button was pressed; a null operation falls back to EqualOp.
            Action<SSet.BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult> HandlePropertyBatchResult =
                (SSet.BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult popupResult)
                =>
            {
                var batchContext = new SSet.BatchSearchSetsCreator.BaseSearchSetContext
                {
                    batchSource = batchSource,
                    selectedConditionOperation = data.Operation ?? OpData.EqualOp,
                    resolutionFilter = CurrentFilter,
                    pruneBelowResult = view.IsPrune,
                    flags = GetFlagsForAttribValuePropertyCondition(),
                    sourcePopupForStatistics = SSet.BatchSearchSetsCreator.SourcePopup.FindItems
                };
                var batchCreator = new SSet.BatchSearchSetsCreator(popupResult, batchContext);
                batchCreator.CreateBatch_WithBlockerUi();
            };

            var popup = aux.Singleton<SSet.BatchCreateSearchSetsPopup>.Instance;
            popup.Open(HandlePropertyBatchResult);

            // Missing category or property is passed to the popup as null rather than skipped.
            PropertyCondition.NameType categoryNameType = data.Category?.NameType;
            AttribBase attribute = data.Property?.Attribute;
            popup.SetSelectedProperty(categoryNameType, attribute);
        }

        /// <summary>
        /// Returns true, after showing the error caption, when the built object is null, telling
        /// the caller to stop.
        /// </summary>
        private static bool TryShowOperationCannotBeExecuted(object objectToCheck, string errorCaption)
        {
            if (objectToCheck == null)
            {
                HelperV5.ShowOperationCannotBeExecutedMessage(errorCaption);
                return true;
            }
            return false;
        }

        private void TryFindAll()
        {
            var builder = new ConditionBuilder();
            // This overload applies the prune toggle and the elements-only resolution filter to
            // the whole list.
            Condition condition = builder.TryBuildCondition(view.conditionList, view.IsPrune, CurrentFilter, out string errorCaption);
            if (condition == null)
            {
                HelperV5.ShowOperationCannotBeExecutedMessage(errorCaption);
                return;
            }
            OnFindAllRequested?.Invoke(condition, view.IsElementsOnly);
        }

        private Set TryGetSetForSave()
        {
            var builder = new ConditionBuilder();
            // Returns null on failure after the error has been shown, so callers only need a null
            // check.
            Set set = builder.TryBuildSearchSet(view.conditionList, view.IsPrune, CurrentFilter, out string errorCaption);
            TryShowOperationCannotBeExecuted(set, errorCaption);
            return set;
        }

        private PropertyCondition.FlagsEnum GetFlagsForManuallyAddedCondition()
        {
            // Manually added conditions start from the default flags, and toolbar states override
            // them.
            PropertyCondition.FlagsEnum flags = GetDefaultPropertyConditionFlags();
            return ModifyFlagsByCurrentButtonsState(flags);
        }

        private PropertyCondition.FlagsEnum GetFlagsForAttribValuePropertyCondition()
        {
            PropertyCondition.FlagsEnum flags = default;
            return ModifyFlagsByCurrentButtonsState(flags);
        }

        /// <summary>
        /// Checks state of buttons in the downside toolbar of "Find Items" window.
        /// So the toolbar can modify flags that are supposed to be setted to each property condition
        /// </summary>
        private PropertyCondition.FlagsEnum ModifyFlagsByCurrentButtonsState(PropertyCondition.FlagsEnum originalFlags)
        {
            // Example: with case ignoring forced on and the other two flags left in SOME state,
            // the result equals the input with only the IgnoreStringValueCase bit set.
            PropertyCondition.FlagsEnum flags = originalFlags;
            flags = TryModifySingleFlagByCurrentButtonState(flags, PropertyCondition.FlagsEnum.IgnoreStringValueCase);
            flags = TryModifySingleFlagByCurrentButtonState(flags, PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths);
            flags = TryModifySingleFlagByCurrentButtonState(flags, PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics);
            return flags;
        }

        /// <summary>
        /// Sets state of flag in returned flagEnum.
        /// If the button on toolbar is not in Some state, provided flagEnum is ignored,
        /// instead, flagEnum is modified based on the state of corresponding toolbar button.
        /// </summary>
        private PropertyCondition.FlagsEnum TryModifySingleFlagByCurrentButtonState(PropertyCondition.FlagsEnum originalFlags, PropertyCondition.FlagsEnum singleFlag)
        {
            PropertyCondition.FlagsEnum flags = originalFlags;
            FlagState currentState = view.flagsDropdown.GetConditionFlagState(singleFlag);
            // SOME stands for a mixed state, so the incoming bit is kept unchanged.
            if (currentState != FlagState.SOME)
            {
                // true or false
                flags = ChangePropertyConditionFlagsState(flags, singleFlag, currentState.ToBool());
            }

            return flags;
        }

        private void HandleAddUnpackedSSetLoaded(GroupPresenter group, Set SSet)
        {
            ChangeCurrentMode(RegularMode_Getter);
            context.AddUnpackedSearchset(group, SSet);
        }

        private void HandleReplaceConditionWithSSetLoadedConditions(ISingleConditionPresenter presenter, Set sSet)
        {
            ChangeCurrentMode(RegularMode_Getter);
            context.ReplaceBySearchsetConditions(presenter, sSet);
        }

        private void FlagsDropdown_OnTogglePropertyConditionFlag(PropertyCondition.FlagsEnum singleFlag, FlagState flagState)
        {
            // Pushes the new on or off state of this one flag to all property conditions already
            // in the list.
            conditionList.SetFlagsStateToConditions(singleFlag, flagState.ToBool());
        }
        
        private void PruneBelowResultTgl_OnClick()
        {
            // Flips the toggle based on the view's current prune value.
            view.pruneBelowResultTgl.SetState(!view.IsPrune);
        }

        private void ElementsOnlyTgl_OnClick()
        {
            view.elementsOnlyTgl.SetState(!view.IsElementsOnly);
        }

        /// <summary>
        /// The old mode is closed before the new one is created, so a ModeLoading constructor
        /// turning the loading view on is not undone by the previous loading mode's Close. The
        /// guard is cleared before Activate so a load finishing inside Activate can switch mode
        /// without logging.
        /// </summary>
        private void ChangeCurrentMode(Func<IMode> modeGetter)
        {
            if (IsChangingState)
            {
                Debug.LogError("Change IFindItemsMode recursive");
            }
            IsChangingState = true;
            this.currentMode?.Close();
            this.currentMode = modeGetter.Invoke();
            this.currentModeAllowsButtons.Value = this.currentMode.buttonsAvaliable;
            IsChangingState = false;
            this.currentMode.Activate();
        }

        private void InitHotkeys()
        {
            // Attached once for the manager's lifetime, unlike the handlers in Subscribe.
            conditionList.OnInteracted += CallOnInteracted;
        }

        protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
        {
            // Only regular mode forwards input to the context; the other modes ignore it.
            currentMode.Consume(inputData);
        }

        protected override void FillWindowSpecificHotkeys(Input2Log log)
        {
            currentMode.Fill(log);
        }
    }
}
