/*
 * Unity component that hosts the editable condition expression and does most of its work by
 * delegating to a BaseConditionList of presenters plus a search-within presenter. Init must run
 * before any other member, since it creates those objects, the gesture handlers and the combined
 * availability properties. Events from the base list are re-raised as this component's events, and
 * layout or view changes mark the list builder dirty. Drag-and-drop moves condition-like items
 * between lists through a toggleable gesture handler. RegroupConfusingLogicals repeatedly folds a
 * top-level run joined by OR into a group.
 */
using System;
using AppProfiler;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections.Generic;
using ui6;
using ViewerData.GUI_5.Common.DragNDrop;
using vim;
using static ralveto.Project.Props5.Search;
using Vector2 = UnityEngine.Vector2;
using FindItems;
using PropertyConditionPresenter = FindItems.PropertyConditionPresenter;

public class FindItemsConditionList : MonoBehaviour, input2.IInteractableConsumer, FindItems.IConditionBuildSource
{
    [SerializeField] private CustomHeightListBuilder5 listBuilder;
    [SerializeField] private FindItemsConditionListItemFactory itemFactory;
    [SerializeField] private AppProfiler.Dropdown replaceWithAnotherConditionDropdown;
    [SerializeField] private int itemsHorizontalOffset;
    [SerializeField] private int groupsHorizontalOffset;
    
    [SerializeField] private DragPhantom dragPhantom;
    [SerializeField] private DropPhantom dropPhantom;
    [SerializeField] private GUIGesturesHandler5 staticGestureBlockers;
    [SerializeField] private FindItems.SearchWithinPicker searchWithinPicker;
    
    public event Action<FindItems.IConditionBuildSource> OnTestSelectionRequested;
    public event Action OnPropertyConditionFlagsChanged;

    public event Action<GroupPresenter, MarkerSearchSet> OnAddUnpackedSSet;
    public event Action<GroupPresenter> OnAddBoxConditionRequested;
    public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;
    public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;
    public event Action<ISingleConditionPresenter> OnConditionReplaceBySearchSetConditionsRequested;
    public event Action<PropertyConditionPresenter> OnCreateSearchSetsBatchRequested;
    public IAdvancedGestureHandler GestureHandler => gestureHandler;
    
    /// <summary>
    /// Only the toggleable wrapper is kept, so SetActive can switch drag handling on and off.
    /// </summary>
    private ToggleableGestureHandler gestureHandler;
    private IEnumerable<DragNDropItemInfo> VisibleDragables => baseList.GetVisibleDragables();
    public IGestureHandler BlockersHandler => allBlockers;
    
    private MultiGestureHandler allBlockers;
    private DynamicGesturesHandler5 dynamicblockersHandler;
    private BaseConditionList baseList;
    private SearchWithinPresenter searchWithinPresenter;
    
    public IGetEventedProperty<bool> IsClearAvailable { get; private set; }
    public IGetEventedProperty<bool> IsFindAvailable { get; private set; }

    #region Public api

    /// <summary>
    /// Must be called before any other member; it creates baseList, the search-within presenter,
    /// the gesture handlers and the availability properties used everywhere else.
    /// </summary>
    public void Init(float availableWidth, Func<PropertyCondition.FlagsEnum> flagsForManuallyAddedConditionProvider)
    {
        searchWithinPresenter = new SearchWithinPresenter();
        searchWithinPresenter.SetView(searchWithinPicker);

        baseList = new BaseConditionList(itemFactory, flagsForManuallyAddedConditionProvider, replaceWithAnotherConditionDropdown, false, searchWithinPresenter);
        // The same width setup is repeated by RefreshLayout when the window size changes.
        baseList.SetAvailableWidth(availableWidth, itemsHorizontalOffset, groupsHorizontalOffset);
        
        baseList.OnInteracted += DispatchOnInteracted;
        baseList.OnTestSelectionRequested += DispatchOnTestSelection;
        baseList.OnPropertyConditionFlagsChanged += DispatchOnPropertyConditionFlagsChanged;
        
        baseList.OnConditionReplaceBySectionBoxRequested += (p) => OnConditionReplaceBySectionBoxRequested((ISingleConditionPresenter)p);
        baseList.OnConditionReplaceBySearchSetConditionsRequested += (p) => OnConditionReplaceBySearchSetConditionsRequested((ISingleConditionPresenter)p);
        baseList.OnAddUnpackedSSet += (g, ss) => OnAddUnpackedSSet?.Invoke(g, ss);
        baseList.OnAddBoxConditionRequested += (g) => OnAddBoxConditionRequested?.Invoke(g);
        baseList.OnBoxConditionEditRequested += (p) => OnBoxConditionEditRequested?.Invoke(p);
        
        // Layout and view refresh requests both map to the same dirty flag on the list builder.
        baseList.OnRefreshLayoutRequired += RefreshList;
        baseList.OnRefreshViewRequired += RefreshList;

        baseList.OnCreateSearchSetsBatchRequested += DispatchCreateBatch;

        var dragSetup = new DragNDropGestureHandler.Context()
        {
            dragPhantom = dragPhantom,
            dropPhantom = dropPhantom,
            mainScroll = listBuilder.scrollView
        };

        // Drop targets come through GetVisibleDropTargets, which lets the handler exclude the
        // dragged item via skipItem.
        var gestureHandler = new FindItemsConditionListGestureHandler(
            VisibleDragables, GetVisibleDropTargets,
            dragSetup);
        gestureHandler.OnMoveItemByDragRequested += FiGestureHandler_OnMoveItemRequested;
        // The local gestureHandler shadows the field here; the field receives only the wrapper.
        this.gestureHandler = new ToggleableGestureHandler(gestureHandler);
        
        // The list builder renders baseList.Presenters; RefreshList later marks it dirty so it
        // redraws from that same collection.
        listBuilder.LinkList(new ElementsHolderCustom<IItemPresenter>(baseList.Presenters));
        
        dynamicblockersHandler = new DynamicGesturesHandler5();
        dynamicblockersHandler.Init(baseList.GetActiveGesturesBlockers);
        // Blockers combine those the base list reports at query time with the static set from the
        // inspector.
        allBlockers = new MultiGestureHandler(new IGestureHandler[] {dynamicblockersHandler, staticGestureBlockers});
        
        IsFindAvailable = new aux.AnyTrueProps(baseList.IsFindAvailable, searchWithinPresenter.IsFindAvailable);
        IsClearAvailable = new aux.AnyTrueProps(baseList.IsClearAvailable, searchWithinPresenter.IsClearAvailable);
    }

    private IEnumerable<DragNDropItemInfo> GetVisibleDropTargets(IItemPresenter skipItem)
    {
        return baseList.GetVisibleDropTargets(skipItem);
    }

    /// <summary>
    /// Appends the base list's error messages to the caller's list.
    /// </summary>
    public void GetBlockerErrors(List<string> errorOutputList) => baseList.GetBlockerErrors(errorOutputList);

    public void RefreshSearchSetsBrokenStatus() => baseList.RefreshSearchSetsBrokenStatus();

    public FlagState CheckPropertyConditionFlag(PropertyCondition.FlagsEnum singleFlag)
    {
        return baseList.CheckPropertyConditionFlag(singleFlag);
    }

    public void SetFlagsStateToConditions(PropertyCondition.FlagsEnum changedFlags, bool boolState)
    {
        baseList.SetFlagsState(changedFlags, boolState);
    }

    /// <summary>
    /// Example: logicals AND, AND give false; AND then OR give true and the loop stops at that OR.
    /// Condition presenters are skipped.
    /// </summary>
    public bool CheckHasConfusingTopLevelLogicals()
    {
        bool isAndFound = false, isOrFound = false, isConfusingFound = false; 
        foreach (var presenter in baseList.Presenters)
        {
            if (presenter is LogicalTokenPresenter logicalPresenter) {
                var logicalOP = logicalPresenter.logical;
                if (logicalOP == LogicalOP.AND)
                    isAndFound = true;
                if (logicalOP == LogicalOP.OR)
                    isOrFound = true;
                
                if (isOrFound && isAndFound) {
                    isConfusingFound = true;
                    break;
                }
            }
        }
        return isConfusingFound;
    }
    
    public void FillInConditionExpression(IConditionBuilder conditionBuilder)
    {
        baseList.FillInExpressionTokens(conditionBuilder);
    }

    /// <summary>
    /// The base list is rebuilt from the tokens, then the builder is marked dirty so the new
    /// presenters are drawn.
    /// </summary>
    public void Refresh(List<ralveto.Project.Props5.Search.Set.Token> expression)
    {
        baseList.RefreshByTokens(expression);
        RefreshList();
    }

    public void TryAddTokens(GroupPresenter targetGroup, List<ralveto.Project.Props5.Search.Set.Token> expression)
    {
        // A null target means the root list, where the tokens are added and the view is marked
        // dirty here. A non-null group is used only if it is still found in the tree; otherwise
        // nothing is added. The group path calls no RefreshList.
        if (targetGroup == null) {
            baseList.AddTokens(expression);
            RefreshList();
        }
        else if (baseList.CheckGroupExistsRecursive(targetGroup))
            targetGroup.AddTokens(expression);
    }

    public void TryAddTokensAsNewGroup(GroupPresenter targetGroup, List<ralveto.Project.Props5.Search.Set.Token> expression)
    {
        // At root the tokens become one new group joined with LogicalOP.AND; the group path
        // follows the same existence check as TryAddTokens.
        if (targetGroup == null) {
            baseList.AddGroup(expression, LogicalOP.AND, false);
            RefreshList();
        }
        else if (baseList.CheckGroupExistsRecursive(targetGroup))
            targetGroup.AddTokensAsNewGroup(expression);
    }

    public void TryAddConditions<T>(GroupPresenter targetGroup, List<T> conditions)
        where T : ralveto.Project.Props5.Search.Condition
    {
        // Conditions are joined with AND on both paths; a group no longer in the tree is ignored.
        if (targetGroup == null) {
            baseList.AddConditions(conditions, LogicalOP.AND);
            RefreshList();
        }
        else if (baseList.CheckGroupExistsRecursive(targetGroup))
            targetGroup.AddConditions(conditions, LogicalOP.AND);
    }
    
    public void ReplaceCondition(ISingleConditionPresenter presenter, ralveto.Project.Props5.Search.Condition condition)
    {
        baseList.FindAndReplaceConditionRecursive(presenter, condition);
    }
    
    public void ReplaceConditionByConditionsAsNewGroup(ISingleConditionPresenter presenter, List<ralveto.Project.Props5.Search.Set.Token> expression)
    {
        baseList.FindAndReplaceConditionRecursiveByGroup(presenter, expression);
    }
    
    /// <summary>
    /// Resets the base list and marks the view dirty so the reset is drawn.
    /// </summary>
    public void ResetToDefaultState()
    {
        baseList.ResetToDefaultState();
        RefreshList();
    }

    public bool CheckAnyConditionNotFindAvailable()
    {
        return baseList.CheckAnyConditionsNotFindAvailableRecursive();
    }

    public void RemoveNotFindAvailableConditions()
    {
        // The view is marked dirty only when the recursive removal reports a structural change.
        var structureChanged = baseList.RemoveNotFindAvailableConditionsRecursive();
        if (structureChanged)
            RefreshList();
    }

    public void RegroupConfusingLogicals()
    {
        // Each pass must take the found OR run off the top level; otherwise the same run would be
        // found again and the loop would not end.
        while(FindPresentersSequenceSeparatedByORLogical(out var conditionLike, out var presenterSequence)) {
            baseList.FindAndReplaceChildConditionByGroupOfForeignPresenters(conditionLike, presenterSequence);
            // Example: for A AND B OR C AND D the sequence is [AND, B, OR, C]; dropping its first
            // entry leaves B, OR and C to remove. For A OR B it is [A, OR, B], and the dropped
            // entry is A, the condition passed to the replace call.
            presenterSequence.RemoveAt(0);
            baseList.RemoveChildrenConditions(presenterSequence);
        }
    }

    public void SetActive(bool active)
    {
        // All four parts are switched together so input, gestures, blockers and rendering stay in
        // step; IsActive below reads back only the builder and base list.
        baseList.IsActive = active;
        gestureHandler.IsActive = active;
        dynamicblockersHandler.SetActive(active);
        listBuilder.IsActive = active;
    }

    public void RefreshLayout(Vector2 windowEstimateSize)
    {
        // Only the estimated width is used; the height is ignored.
        var availableWidth = windowEstimateSize.x;
        baseList.SetAvailableWidth(availableWidth, itemsHorizontalOffset, groupsHorizontalOffset);
    }

    /// <summary>
    /// Closes the search-within picker's dropdown as well as every dropdown in the base list.
    /// </summary>
    public void CollapseDropdowns()
    {
        searchWithinPicker.CollapseDropdown();
        baseList.CollapseDropdowns();
    }

    #endregion
    
    #region Private API

    private void RefreshList()
    {
        listBuilder.SetDirty();
    }
    
    /// <summary>
    /// Finds the first top-level OR and collects its run: the logical before the preceding
    /// condition (if any), that condition, then every OR and condition up to the next AND. Example:
    /// A AND B OR C AND D yields [AND, B, OR, C] with B as firstConditionLike. If no condition
    /// precedes the OR, firstConditionLike becomes the first condition after it. Returns false when
    /// there is no OR.
    /// </summary>
    private bool FindPresentersSequenceSeparatedByORLogical(out IConditionLikeItemPresenter firstConditionLike, out List<IItemPresenter> presenterSequence)
    {
        presenterSequence = null;
        firstConditionLike = null;
        LogicalTokenPresenter lastPredecessor = null;
        IConditionLikeItemPresenter lastConditionLike = null;
        foreach (var presenter in baseList.Presenters) {
            if (presenter is LogicalTokenPresenter logicalPresenter) {
                var logicalOP = logicalPresenter.logical;
                if (presenterSequence == null) {
                    if (logicalOP == LogicalOP.OR) {
                        presenterSequence = new();
                        if (lastPredecessor != null) {
                            presenterSequence.Add(lastPredecessor);
                        }

                        if (lastConditionLike != null) {
                            firstConditionLike = lastConditionLike;
                            presenterSequence.Add(lastConditionLike);
                        }
                    }
                }
                else if (logicalOP == LogicalOP.AND) {
                    break;
                }
                // Runs for every logical, including the OR that opened the run; before the run
                // starts the null-conditional skips the add.
                presenterSequence?.Add(logicalPresenter);
                // Tracked even before the run starts, so at the first OR it holds the logical
                // before the preceding condition.
                lastPredecessor = logicalPresenter;
            }
            else if (presenter is IConditionLikeItemPresenter conditionLikePresenter) {
                if (presenterSequence != null) {
                    if (firstConditionLike == null) {
                        firstConditionLike = conditionLikePresenter;
                    }
                    presenterSequence.Add(conditionLikePresenter);
                }
                // Updated for every condition-like presenter, so at the first OR it holds the
                // condition just before it.
                lastConditionLike = conditionLikePresenter;
            }
        }

        // Once the list exists it holds at least the opening OR, so in practice the result depends
        // on whether an OR was found.
        return presenterSequence != null && presenterSequence.Count > 0;
    }

    #endregion

    #region Event handlers and dispatchers
    
    #region Drag
    private void FiGestureHandler_OnMoveItemRequested(DragNDropItemInfo dragable, DragNDropItemInfo target, bool isPreferBelowTarget)
    {
        // Only condition-like items move; anything else is ignored. The item leaves its source
        // list before insertion, keeping its logical and NOT flag, and the move is counted in
        // statistics.
        if (dragable.item is IConditionLikeItemPresenter dragableItem) {
            dragable.list.RemoveItemByDragNDrop(dragableItem);
            target.list.InsertItemByDragNDrop(dragableItem, dragable.logical, dragable.isLogicalNot, target.item, isPreferBelowTarget);
            Statistics.AddStat(StatActionType.TabPropSearch_DragAndDrop);
        }
    }
    #endregion

    private void DispatchOnTestSelection(FindItems.IConditionBuildSource source)
    {
        // The statistic is recorded before listeners run.
        Statistics.AddStat(StatActionType.TabPropSearch_TestSelection);
        OnTestSelectionRequested?.Invoke(source);
    }

    private void DispatchCreateBatch(PropertyConditionPresenter presenter)
    {
        OnCreateSearchSetsBatchRequested?.Invoke(presenter);
    }

    private void DispatchOnPropertyConditionFlagsChanged()
    {
        OnPropertyConditionFlagsChanged?.Invoke();
    }

    #endregion
    
    #region IGestureConsumer implementation

    public event Action OnInteracted;
    private void DispatchOnInteracted()
    {
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// True only when both the builder and the base list are active.
    /// </summary>
    public bool IsActive => listBuilder.IsActive && baseList.IsActive;

    public void Consume(input2.IReusableData inputData)
    {
        // Unlike the dropdown views, input is passed on without checking IsActive.
        baseList.Consume(inputData);
    }

    public void Fill(input2.Input2Log log)
    {
        baseList.Fill(log);
    }

    #endregion

    public BatchSearchSetsBuildSource ToBatchSearchSetsBuildSource()
    {
        // The batch source reads the search-within settings together with the base list's current
        // presenters.
        return new BatchSearchSetsBuildSource(searchWithinPresenter, baseList.Presenters);
    }

}
