/*
 * Maintains one level of a search-condition editor as a flat, ordered list of item presenters. The
 * list holds conditions and nested groups, logical tokens that join neighbouring conditions, and
 * an add-token item that ResetToDefaultState places and AddPresenter inserts in front of.
 * AddTokens parses token expressions into that list: bracketed runs become groups or a
 * search-within block, and pending AND, OR and NOT tokens attach to the next condition. Insertions
 * go through AddPresenterAt and removals through RemoveWithLogicalSilentAt, which keep a logical
 * token between adjacent conditions and allow a token at index 0 only while it carries NOT.
 * Presenter events are wired at creation and are either handled here (replace, duplicate, negate,
 * remove) or re-raised as this class's own events, while input is routed through an
 * interaction-ordered consumer queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppProfiler;
using aux;
using input2;
using input2.tools;
using UnityEngine;
using ui6;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.Set;
using vim;
using static FindItems.SectionBoxConditionPresenter;
using static vim.Marker;
using PropertyCondition = ralveto.Project.Props5.Search.PropertyCondition;
using Plane = vim.Marker.Plane;
using ralveto;
using vim.SearchProto;
using Dropdown = AppProfiler.Dropdown;
using Condition = ralveto.Project.Props5.Search.Condition;
using SectionBoxCondition = ralveto.Project.Props5.Search.SectionBoxCondition;
using SetCondition = ralveto.Project.Props5.Search.SetCondition;
using SmartSelectionCondition = ralveto.Project.Props5.Search.SmartSelectionCondition;
using Vector2 = UnityEngine.Vector2;
using Bind3d = vim.Marker.Bind3d;

namespace FindItems
{
    /// <summary>
    /// Implements the input-consumer, cloner and drag-and-drop interfaces. Other lists can
    /// therefore drop items into this one, or ask it to rebuild their presenters here with this
    /// list's factory settings and event wiring.
    /// </summary>
    public class BaseConditionList : IInteractableConsumer, IConditionLikeItemCloner, IBaseListDragNDropAPI
    {
        /// <summary>
        /// Cached results of the presenter-level checks. RefreshAvailabilityProps recomputes them
        /// after every add, remove or availability change, and the public IsFindAvailable and
        /// IsClearAvailable combine them with the search-within presenter.
        /// </summary>
        private readonly EventedProperty<bool> isAnyConditionFindAvailable = new EventedProperty<bool>();
        private readonly EventedProperty<bool> isAnyConditionClearAvailable = new EventedProperty<bool>();
        private FindItemsConditionListItemFactory itemFactory;
        /// <summary>
        /// The ordered item list: condition-like presenters and groups alternate with
        /// LogicalTokenPresenter links, optionally preceded by a NOT-only token at index 0. The
        /// same list instance is handed to BaseConditionListPresenter, so it sees every mutation
        /// made here.
        /// </summary>
        private List<IItemPresenter> allPresenters = new List<IItemPresenter>();
        /// <summary>
        /// Routes input to registered presenters. Condition-like, add-token and search-within
        /// presenters are registered but logical tokens are not, which is why ResetToDefaultState
        /// unregisters only the former.
        /// </summary>
        private ConsumersQueueOrederedByInteractions consumersQueue = new ConsumersQueueOrederedByInteractions("Base condition list");
        
        private bool isInGroup;
        private float baseAvailableWidth;
        /// <summary>
        /// Horizontal indents subtracted from baseAvailableWidth when sizing items and groups.
        /// SetAvailableWidth sets them, and they are read again whenever new presenters are
        /// created.
        /// </summary>
        private int itemsHorizontalOffset;
        private int groupsHorizontalOffset;
        /// <summary>
        /// Supplies the flags given to manually added property conditions. It is also the fallback
        /// state in CheckPropertyConditionFlag and is passed down to nested groups.
        /// </summary>
        private Func<PropertyCondition.FlagsEnum> flagsForManuallyAddedConditionProvider;
        /// <summary>
        /// Reusable option buffer for the shared replace dropdown, cleared and refilled each time
        /// the replace menu opens.
        /// </summary>
        private List<DropdownOptions> replaceWithAnotherConditionDropdownOptions = new List<DropdownOptions>();
        public Dropdown replaceWithAnotherConditionDropdown;
        
        private SearchWithinPresenter searchWithinPresenter;

        /// <summary>
        /// Raised whenever a child presenter, a group or the search-within presenter reports
        /// interaction.
        /// </summary>
        public event Action OnInteracted;

        /// <summary>
        /// OnRefreshViewRequired follows insertions and leading-NOT changes, while
        /// OnRefreshLayoutRequired follows removals and item height changes.
        /// </summary>
        public event Action OnRefreshViewRequired;
        public event Action OnRefreshLayoutRequired;
        public event Action OnPropertyConditionFlagsChanged;
        /// <summary>
        /// The request events below are raised for this list's own items and, through the lambdas
        /// in CreateGroupPresenter, for any nested group, so one subscriber on the outer list
        /// receives all of them. This list passes null as the group when a request comes from its
        /// own add-token.
        /// </summary>
        public event Action<GroupPresenter, MarkerSearchSet> OnAddUnpackedSSet;
        public event Action<GroupPresenter> OnAddBoxConditionRequested;
        public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;
        public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;
        public event Action<ISingleConditionPresenter> OnConditionReplaceBySearchSetConditionsRequested;
        public event Action<IConditionBuildSource> OnTestSelectionRequested;
        public event Action<PropertyConditionPresenter> OnCreateSearchSetsBatchRequested;

        /// <summary>
        /// Evaluates availability, blocker errors and expression output over allPresenters together
        /// with the search-within presenter.
        /// </summary>
        private readonly BaseConditionListPresenter baseConditionListPresenter;

        public IGetEventedProperty<bool> IsFindAvailable { get; }
        public IGetEventedProperty<bool> IsClearAvailable { get; }
        public IReadOnlyList<IItemPresenter> Presenters => allPresenters;

        /// <summary>
        /// The search-within presenter is registered for input, and its interaction and
        /// test-selection events are forwarded. ResetToDefaultState runs last, so the list starts
        /// with only a fresh add-token and with availability already computed.
        /// </summary>
        public BaseConditionList(FindItemsConditionListItemFactory itemFactory,
            Func<PropertyCondition.FlagsEnum> flagsForManuallyAddedConditionProvider,
            Dropdown replaceWithAnotherConditionDropdown,
            bool isInGroup,
            SearchWithinPresenter searchWithinPresenter)
        {
            this.itemFactory = itemFactory;
            this.flagsForManuallyAddedConditionProvider = flagsForManuallyAddedConditionProvider;
            this.replaceWithAnotherConditionDropdown = replaceWithAnotherConditionDropdown;
            this.isInGroup = isInGroup;
            this.searchWithinPresenter = searchWithinPresenter;
            
            baseConditionListPresenter = new BaseConditionListPresenter(this.searchWithinPresenter, allPresenters);
            consumersQueue.Register(searchWithinPresenter);

            // Clear and Find availability each combine two sources: the conditions in this list
            // and the search-within presenter.
            IsClearAvailable = new AnyTrueProps(isAnyConditionClearAvailable, searchWithinPresenter.IsClearAvailable);
            IsFindAvailable = new AnyTrueProps(isAnyConditionFindAvailable, searchWithinPresenter.IsFindAvailable);
            searchWithinPresenter.OnInteracted += CallOnInteracted;
            searchWithinPresenter.OnTestSelection += SearchWithinPicker_OnTestSelectionRequested;

            ResetToDefaultState();
        }

        /// <summary>
        /// Recomputes both cached availability flags from the current presenters. It is called
        /// after each structural change so the combined public properties stay current.
        /// </summary>
        private void RefreshAvailabilityProps()
        {
            isAnyConditionFindAvailable.Value = baseConditionListPresenter.CheckAnyConditionFindAvailable();
            isAnyConditionClearAvailable.Value = baseConditionListPresenter.CheckAnyConditionClearAvailable();
        }

        /// <summary>
        /// DND list interface
        /// </summary>
        public IEnumerable<DragNDropItemInfo> GetVisibleDragables()
        {
            // Lazily yields every condition-like item whose view exists. An expanded group yields
            // its own visible children first and then itself. Each item's operator and NOT flag
            // come from the token right before it; a missing token, or an EMPTY one such as a
            // leading NOT, is reported as AND.
            for (int i = 0; i < allPresenters.Count; ++i)
            {
                var presenter = allPresenters[i];
                if (!presenter.IsViewExist) continue;
                var dragableItem = presenter as IConditionLikeItemPresenter;
                if (dragableItem == null) continue;

                bool isGroup = dragableItem is GroupPresenter;
                if (isGroup)
                {
                    GroupPresenter groupPresenter = dragableItem as GroupPresenter;
                    if (groupPresenter.IsExpanded)
                    {
                        var childrenDragables = groupPresenter.GetVisibleDragables();
                        foreach (var childDragabele in childrenDragables)
                        {
                            yield return childDragabele;
                        }
                    }
                }

                // Example: for [NOT(EMPTY), C1, OR, C2], C1 is reported as AND with NOT, and C2 as
                // OR without NOT.
                LogicalTokenPresenter logicalToken = i > 0 ? allPresenters[i - 1] as LogicalTokenPresenter : null;
                bool isLogicalNot = logicalToken?.IsNot ?? false;
                var logicalANDOR = logicalToken != null && logicalToken.logical != LogicalOP.EMPTY
                    ? logicalToken.logical
                    : LogicalOP.AND;

                yield return new DragNDropItemInfo()
                {
                    item = dragableItem,
                    list = this,
                    logical = logicalANDOR,
                    isLogicalNot = isLogicalNot
                };
            }
        }

        /// <summary>
        /// DND list interface
        /// </summary>
        public IEnumerable<DragNDropItemInfo> GetVisibleDropTargets(IItemPresenter skipItem)
        {
            // Yields drop targets in list order, skipping the dragged item and items without
            // views. Unlike GetVisibleDragables, the add-token is included as a target. Expanded
            // groups contribute their children before themselves.
            for (int i = 0; i < allPresenters.Count; ++i)
            {
                var presenter = allPresenters[i];
                if(presenter == skipItem) continue;
                if(!presenter.IsViewExist) continue;
                if (!(presenter is IConditionLikeItemPresenter || presenter is AddTokenPresenter)) continue;

                bool isGroup = presenter is GroupPresenter;
                if (isGroup)
                {
                    GroupPresenter groupPresenter = presenter as GroupPresenter;
                    if (groupPresenter.IsExpanded)
                    {
                        var childrenDragables = groupPresenter.GetVisibleDropTargets(skipItem);
                        foreach (var childDragabele in childrenDragables)
                        {
                            yield return childDragabele;
                        }
                    }
                }

                // Each target's screen rectangle covers the item and the logical token above it,
                // so a drop over a link counts toward the item below that link.
                var screenRect = GetDropAreaScreenRect(i, presenter);
            
                yield return new DragNDropItemInfo()
                {
                    screenRect = screenRect,
                    item = presenter,
                    list = this
                };
            }
        }

        /// <summary>
        /// Builds a screen-space rectangle from the item's RectTransform corners through the UI
        /// camera. Local rect.min is the bottom-left corner and rect.max the top-right. Replacing
        /// the max corner with the token's top-right therefore stretches the area upward over the
        /// token above; an item at index 0 keeps its own bounds.
        /// </summary>
        private Rect GetDropAreaScreenRect(int i, IItemPresenter item)
        {
            var itemRectTransform = item.GetActiveViewArea();
            var worldRectMin = itemRectTransform.TransformPoint(itemRectTransform.rect.min);
            var worldRectMax = itemRectTransform.TransformPoint(itemRectTransform.rect.max);

            //increase droparea from logical element above to bottom of current item
            LogicalTokenPresenter logicalTokenPresenter = null;
            if (i > 0 && CheckIsLogicalAt(i - 1, out logicalTokenPresenter))
            {
                var logicalRectTransform = logicalTokenPresenter.GetActiveViewArea();
                if (logicalRectTransform != null)
                {
                    var logicalWorldRectMax = logicalRectTransform.TransformPoint(logicalRectTransform.rect.max);
                    worldRectMax = logicalWorldRectMax;
                }
            }

            // Unity screen y grows upward, so the converted bottom-left and top-right corners fit
            // Rect.MinMaxRect's min and max arguments.
            Vector2 minCoord = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, worldRectMin);
            Vector2 maxCoord = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, worldRectMax);

            return Rect.MinMaxRect(minCoord.x, minCoord.y, maxCoord.x, maxCoord.y);
        }

        /// <summary>
        /// Delegates to the list presenter, which appends messages to the caller's list rather than
        /// returning a new one.
        /// </summary>
        public void GetBlockerErrors(List<string> errorOutputList)
        {
            baseConditionListPresenter.GetBlockerErrors(errorOutputList);
        }

        /// <summary>
        /// Rechecks the search-within sets, then re-applies each search-set presenter's current
        /// condition so its broken status updates. Groups repeat the walk for their own items.
        /// </summary>
        public void RefreshSearchSetsBrokenStatus()
        {
            searchWithinPresenter.RefreshSearchSetsBrokenStatus();

            foreach (var p in allPresenters)
            {
                var sp = p as SearchSetConditionPresenter;
                if (sp != null)
                {
                    sp.Refresh(sp.SetCondition);
                }
                else
                {
                    var gp = p as GroupPresenter;
                    gp?.RefreshSearchSetsBrokenStatus();
                }
            }
        }

        /// <summary>
        /// Combines one flag across all property conditions, including those in groups, into ALL,
        /// NONE or SOME. The first contributing item sets the initial state. Any later item that
        /// differs, or a group reporting SOME, turns the result to SOME and ends the scan. Example:
        /// flag present, then absent, gives ALL, then NONE, which differs, so SOME. With no
        /// contributing item, the flag's presence in the default flags decides.
        /// </summary>
        public FlagState CheckPropertyConditionFlag(PropertyCondition.FlagsEnum singleFlag)
        {
            FlagState? state = null;
            foreach (var presenter in allPresenters)
            {
                FlagState additionalState;
                var propertyConditionPresenter = presenter as PropertyConditionPresenter;
                if (propertyConditionPresenter != null)
                {
                    additionalState = (propertyConditionPresenter.SelectedFlags & singleFlag) != 0 ? FlagState.ALL : FlagState.NONE;
                }
                else
                {
                    var groupPresenter = presenter as GroupPresenter;
                    if (groupPresenter == null) continue;
                    additionalState = groupPresenter.CheckPropertyConditionFlag(singleFlag);
                }

                if (state == null) state = additionalState; //assign initial
                if (additionalState == FlagState.SOME || additionalState != state)
                {
                    state = FlagState.SOME;
                    break;
                }
            }

            return state ?? ((flagsForManuallyAddedConditionProvider.Invoke() & singleFlag) != 0 ? FlagState.ALL : FlagState.NONE);
        }

        /// <summary>
        /// Sets or clears the given flags on every property condition here and, recursively, in
        /// groups. HelperV5 computes each new flag set from the presenter's current flags.
        /// </summary>
        public void SetFlagsState(PropertyCondition.FlagsEnum changedFlags, bool boolState)
        {
            foreach (var presenter in allPresenters)
            {
                var propertyConditionPresenter = presenter as PropertyConditionPresenter;
                if (propertyConditionPresenter != null)
                {
                    PropertyCondition.FlagsEnum newFlags = HelperV5.ChangePropertyConditionFlagsState(propertyConditionPresenter.SelectedFlags, changedFlags, boolState);
                    propertyConditionPresenter.RefreshFlags(newFlags);
                }
                else
                {
                    var groupPresenter = presenter as GroupPresenter;
                    groupPresenter?.SetFlagsState(changedFlags, boolState);
                }
            }
        }

        /// <summary>
        /// Releases all items, unregisters input consumers, clears the search-within state and
        /// leaves only a new add-token. ReleaseChildren runs before Clear because afterward the
        /// presenters are no longer reachable from the list.
        /// </summary>
        public void ResetToDefaultState()
        {
            ReleaseChildren();
            foreach (IItemPresenter presenter in allPresenters)
            {
                if (presenter is IConditionLikeItemPresenter conditionLike)
                    consumersQueue.Unregister(conditionLike);
                else if (presenter is AddTokenPresenter addToken)
                    consumersQueue.Unregister(addToken);
            }
            
            searchWithinPresenter.Clear();
            allPresenters.Clear();
            // After a reset the add-token is the only item, and AddPresenter later inserts in
            // front of it.
            allPresenters.Add(CreateAddTokenPresenter());
            RefreshAvailabilityProps();
        }

        /// <summary>
        /// Replaces the whole content with the parsed expression; AddTokens alone would append to
        /// the existing items.
        /// </summary>
        public void RefreshByTokens(List<Token> expression)
        {
            ResetToDefaultState();
            AddTokens(expression);
        }
        
        public void RefreshSearchWithinByForeignPresenter(SearchWithinPresenter presenter)
        {
            searchWithinPresenter.Refresh(presenter);
        }

        /// <summary>
        /// Parses a flat token stream into presenters for this list. Bracket depth is tracked so
        /// that a top-level bracketed run, without its outer brackets, reaches
        /// ProcessSubGroupTokens as one unit while nested brackets stay inside it. Outside
        /// brackets, AND, OR and NOT tokens wait for the next condition or group. Example: C1 OR
        /// NOT C2 adds C1 with AND and C2 with OR plus NOT. A null expression adds nothing.
        /// </summary>
        public void AddTokens(List<Token> expression)
        {
            var logicalTokens = new List<Token>();
            List<Token> subGroupTokens = new List<Token>();
            int groupDepth = 0;
            if (expression != null)
            {
                foreach (Token token in expression)
                {
                    // An opening bracket at depth 0 starts a run and is dropped; deeper ones are
                    // part of the run. Example: ( A ( B ) ) yields the run A ( B ).
                    if (token.Type == TokenEnum.LeftBracket)
                    {
                        if (groupDepth > 0)
                            subGroupTokens.Add(token);
                        groupDepth++;
                        continue;
                    }

                    if (groupDepth > 0)
                    {
                        // Only the bracket that returns depth to 0 closes the run; inner closing
                        // brackets are kept as content.
                        if (token.Type == TokenEnum.RightBracket)
                        {
                            groupDepth--;
                            if (groupDepth == 0)
                            {
                                ProcessSubGroupTokens(logicalTokens, subGroupTokens);
                                subGroupTokens.Clear();
                                continue;
                            }
                        }

                        subGroupTokens.Add(token);
                        continue;
                    }

                    // AddLogicalToken itself puts AND, OR and NOT tokens into the pending list and
                    // returns true for them.
                    if (AddLogicalToken(token, logicalTokens))
                    {
                        logicalTokens.Add(token);
                    }
                    else if (token.Type == TokenEnum.Condition)
                    {
                        var logicTokens = GetLogicalTokensAndClear(logicalTokens);
                        LogicalOP logicalOP = logicTokens.logicalOp;
                        bool logicalNOT = logicTokens.logicalNot;
                        AddCondition(token.condition, logicalOP, logicalNOT);
                    }
                    else
                    {
                        Debug.LogError("Exception: Failed to process expression token " + token.Type);
                    }
                }

                // Unbalanced input is only logged; the tokens of a run that never closed are never
                // added.
                if (groupDepth != 0)
                {
                    Debug.LogErrorFormat(
                        "Exception: Parsing expression tokens ended with group depth {0} - should be 0",
                        groupDepth);
                }
            }
        }

        /// <summary>
        /// A run starting with SEARCH_IN describes the search-within scope plus a body rather than
        /// a group. Any other run becomes a nested GroupPresenter that takes the pending logical
        /// tokens as its link to the previous item.
        /// </summary>
        private void ProcessSubGroupTokens(List<Token> logicalTokens, List<Token> subGroupTokens)
        {
            Token firstTokenInGroup = subGroupTokens.FirstOrDefault();
            if (firstTokenInGroup?.Type == TokenEnum.SEARCH_IN)
            {
                ProcessSearchInBlock(subGroupTokens);
                return;
            }
            
            var logicTokens = GetLogicalTokensAndClear(logicalTokens);
            LogicalOP logicalOP = logicTokens.logicalOp;
            bool logicalNOT = logicTokens.logicalNot;
            AddGroup(subGroupTokens, logicalOP, logicalNOT);
        }

        /// <summary>
        /// Header tokens go to the search-within presenter. Body tokens are parsed into this same
        /// list by recursing into AddTokens, so the body's conditions appear at this level, not in
        /// a new group.
        /// </summary>
        private void ProcessSearchInBlock(List<Token> subGroupTokens)
        {
            ParseSearchInBlock(subGroupTokens, out var headerTokens, out var bodyTokens);

            if (headerTokens.Count > 0)
            {
                searchWithinPresenter.Refresh(headerTokens);
            }
            
            if (bodyTokens.Count > 0)
            {
                AddTokens(bodyTokens);
            }
        }

        /// <summary>
        /// Splits a run of the form SEARCH_IN ( header ) AND ( body ) into header and body tokens.
        /// The opening bracket of each section is skipped by the depth-1 continue. The closing
        /// bracket is skipped because it returns depth to 0 and ends the section. Inner brackets
        /// stay in the section, and tokens at depth 0 other than SEARCH_IN and AND are ignored.
        /// </summary>
        private void ParseSearchInBlock(List<Token> subGroupTokens, out List<Token> headerTokens, out List<Token> bodyTokens)
        {
            headerTokens = new List<Token>();
            bodyTokens = new List<Token>();
            bool onSLToken = false;
            bool onSSBlock = false;
            int groupDepth = 0;
            foreach (var token in subGroupTokens)
            {
                // Depth changes before the section checks below, so a section ends on the token
                // that brings depth back to 0.
                if (token.Type == TokenEnum.LeftBracket)
                {
                    groupDepth++;
                    if (groupDepth == 1) continue;
                }
                else if (token.Type == TokenEnum.RightBracket)
                {
                    groupDepth--;
                }
                    
                if (onSLToken)
                {
                    if (groupDepth == 0)
                    {
                        onSLToken = false;
                    }
                    else
                    {
                        headerTokens.Add(token);
                    }
                }
                else if (onSSBlock)
                {
                    if (groupDepth == 0)
                    {
                        onSSBlock = false;
                    }
                    else
                    {
                        bodyTokens.Add(token);
                    }
                }
                else
                {
                    // Outside a section, SEARCH_IN opens the header section and AND opens the body
                    // section for the next bracketed run.
                    if (token.Type == TokenEnum.SEARCH_IN)
                    {
                        onSLToken = true;
                    }
                    else if(token.Type == TokenEnum.AND)
                    {
                        onSSBlock = true;
                    }
                }
            }

            if (groupDepth != 0)
            {
                Debug.LogErrorFormat("Exception: Parsing search in block tokens ended with depth {0} - should be 0", groupDepth);
            }
        }

        private bool AddLogicalToken(Token token, List<Token> logicalTokens)
        {
            if (token.Type == TokenEnum.AND || token.Type == TokenEnum.OR || token.Type == TokenEnum.NOT)
            {
                logicalTokens.Add(token);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reduces the pending tokens to one operator and a NOT flag: any OR wins over AND, any NOT
        /// negates, and an empty list yields AND without NOT. Example: [OR, NOT] gives (OR, true).
        /// The list is cleared so the next condition starts fresh.
        /// </summary>
        private (LogicalOP logicalOp, bool logicalNot) GetLogicalTokensAndClear(List<Token> logicalTokens)
        {
            var logicalOP = logicalTokens.Exists((x) => x.Type == TokenEnum.OR)
                ? LogicalOP.OR
                : LogicalOP.AND;

            var logicalNOT = logicalTokens.Exists((x) => x.Type == TokenEnum.NOT);

            logicalTokens.Clear();
            return (logicalOP, logicalNOT);
        }
        
        /// <summary>
        /// Works on direct children only. When the presenter isn't in this list, the getter isn't
        /// called; when the getter returns null, nothing is inserted.
        /// </summary>
        private void ReplacePresenterWithOther(ISingleConditionPresenter presenterToBeReplaced, Func<IItemPresenter> newPresenterGetter)
        {
            Statistics.AddStat(StatActionType.CONDITION_REPLACE);
            
            int indexInList = allPresenters.IndexOf(presenterToBeReplaced);
            if (indexInList >= 0)
            {
                var newPresenter = newPresenterGetter();
                if (newPresenter != null)
                {
                    ReplacePresenterWithOther(newPresenter, indexInList);
                }
            }
        }

        /// <summary>
        /// Builds a group from the condition-like items of another list, then puts it where the
        /// given presenter was. Each foreign item takes the operator and NOT of the most recent
        /// logical token seen before it, or OR while none has been seen.
        /// </summary>
        public void FindAndReplaceChildConditionByGroupOfForeignPresenters(IConditionLikeItemPresenter presenter, List<IItemPresenter> foreignPresenters)
        {
            GroupPresenter newGroup = CreateGroupPresenter();

            LogicalTokenPresenter logicalPresenter = null;
            foreach (var foreignItemPresenter in foreignPresenters)
            {
                var logical = (foreignItemPresenter as LogicalTokenPresenter);
                if (logical != null)
                {
                    logicalPresenter = logical;
                    continue;
                }

                var conditionLikePresenter = foreignItemPresenter as IConditionLikeItemPresenter;
                if (conditionLikePresenter != null)
                {
                    var logicalOp = logicalPresenter?.logical ?? LogicalOP.OR;
                    var logicalNOT = logicalPresenter?.IsNot ?? false;
                    newGroup.AddCloneOfForeignPresenter(conditionLikePresenter, logicalOp, logicalNOT);
                }
            }

            // The group takes the AND/OR operator of the token linking the replaced presenter to
            // its predecessor. AND is used at index 0 or when that slot isn't a token.
            LogicalOP newAnsestorLogicalOP = LogicalOP.AND;
            var index = allPresenters.IndexOf(presenter);
            if (index > 0)
            {
                var ancestorToken = allPresenters[index - 1] as LogicalTokenPresenter;
                if (ancestorToken != null) newAnsestorLogicalOP = ancestorToken.logical;
            }
                
            if (index >= 0)
            {
                // Removing the presenter also removes that linking token, so the group goes one
                // slot earlier, where the token was, and AddPresenterAt builds a new link with the
                // saved operator.
                RemoveWithLogicalSilentAt(index);
                AddPresenterAt(index > 0 ? index - 1 : index, newGroup, newAnsestorLogicalOP, instantRefresh: true);
                newGroup.ForceRefreshView();
            }
        }

        /// <summary>
        /// The getter receives the list that owns the match, so the group is created with that
        /// list's factory settings and event wiring even when the match is nested.
        /// </summary>
        public void FindAndReplaceConditionRecursiveByGroup(ISingleConditionPresenter presenter, List<Token> subGroupTokens)
        {
            Func<BaseConditionList, IItemPresenter> newPresenterGetter = (list) =>
            {
                var group = list.CreateGroupPresenter();
                group.RefreshByTokens(subGroupTokens);
                return group;
            };
            FindAndReplaceConditionRecursive(presenter, newPresenterGetter);
        }

        public bool FindAndReplaceConditionRecursive(IItemPresenter presenter, Condition condition)
        {
            Func<BaseConditionList, IItemPresenter> newPresenterGetter = (list) =>
            {
                return list.TryCreateConditionPresenterFromData(condition);
            };
            
            return FindAndReplaceConditionRecursive(presenter, newPresenterGetter);
        }

        /// <summary>
        /// Searches this list first, then each group depth-first, stopping at the first match, and
        /// returns whether a replacement happened. newPresenterGetter is called with the owning
        /// list, so the new presenter is built and registered by the list it will live in.
        /// </summary>
        public bool FindAndReplaceConditionRecursive(IItemPresenter presenter, Func<BaseConditionList, IItemPresenter> newPresenterGetter)
        {
            var index = allPresenters.IndexOf(presenter);
            if (index >= 0)
            {
                var newPresenter = newPresenterGetter(this);
                ReplacePresenterWithOther(newPresenter, index);
                return true;
            }

            foreach (var ownPresenter in Presenters)
            {
                if (ownPresenter is GroupPresenter ownGroup)
                {
                    if (ownGroup.FindAndReplaceConditionRecursive(presenter, newPresenterGetter))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// CreateCloneIn is given this list, so the copy can be built with this list's creation
        /// methods and handlers rather than the source list's.
        /// </summary>
        public void AddCloneOfForeignPresenter(IConditionLikeItemPresenter foreignPresenter, LogicalOP logical = LogicalOP.AND,
            bool isLogicalNot = false, bool instantRefresh = false)
        {
            var presenter = foreignPresenter.CreateCloneIn(this);
            AddPresenter(presenter, logical, isLogicalNot, instantRefresh);
        }

        /// <summary>
        /// Places a copy at an exact index for drag-and-drop; AddPresenterAt adds the logical links
        /// around it.
        /// </summary>
        private void InsertCloneOfForeignPresenter(int i, IConditionLikeItemPresenter foreignPresenter,
            LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = false)
        {
            var presenter = foreignPresenter.CreateCloneIn(this);
            AddPresenterAt(i, presenter, logical, isLogicalNot);
        }

        /// <summary>
        /// Returns true if the target group appears anywhere among this list's groups or their
        /// descendants.
        /// </summary>
        public bool CheckGroupExistsRecursive(GroupPresenter targetGroup)
        {
            foreach (var presenter in Presenters)
            {
                var group = presenter as GroupPresenter;
                if(group == null) continue;
                if (group == targetGroup) return true;
                if (group.CheckGroupExistsRecursive(targetGroup)) return true;
            }
            return false;
        }

        /// <summary>
        /// Swaps the item at index for a new presenter while keeping its link. The operator and NOT
        /// of the token before it are saved, then the item and that token are removed. The new
        /// presenter is inserted at the token's old slot, where AddPresenterAt recreates the link.
        /// Example: replacing C2 in [C1, OR, C2, AND, C3] gives [C1, OR, N, AND, C3].
        /// </summary>
        private void ReplacePresenterWithOther(IItemPresenter conditionPresenter, int index)
        {
            if (conditionPresenter != null)
            {
                LogicalOP logical = LogicalOP.EMPTY;
                bool isNot = false;
                bool prevIndexExists = false;
                // A leading NOT token counts as the token before index 1. Its EMPTY operator and
                // NOT are saved, so the replacement gets a new leading NOT at index 0.
                if (index > 0)
                {
                    if (allPresenters[index-1] is LogicalTokenPresenter logicOprPresenter)
                    {
                        prevIndexExists = true;
                        logical = logicOprPresenter.logical;
                        isNot = logicOprPresenter.IsNot;
                    }
                    else
                    {
                        Debug.LogError("unexpected");
                    }
                }
                

                bool instantRefresh = true;
                RemoveWithLogicalSilentAt(index);
                AddPresenterAt(prevIndexExists ? index-1 : index, conditionPresenter, logical, isNot, instantRefresh);
            }
            else
            {
                Debug.LogError("Failed to process condition expression token");
            }
        }
        
        /// <summary>
        /// Appends every condition with the same operator and no NOT; conditions that can't become
        /// presenters are logged and skipped.
        /// </summary>
        public void AddConditions<T>(List<T> conditions, LogicalOP logical) where T : Condition
        {
            foreach (T c in conditions)
            {
                AddCondition(c, logical, false);
            }
        }
        
        /// <summary>
        /// The group is filled from the tokens before it is added, and it is added without an
        /// immediate view refresh.
        /// </summary>
        public void AddGroup(List<Token> subGroupTokens, LogicalOP logicalOP, bool isLogicalNot)
        {
            GroupPresenter presenter = CreateGroupPresenter();
            presenter.RefreshByTokens(subGroupTokens);
            AddPresenter(presenter, logicalOP, isLogicalNot, false);
        }

        /// <summary>
        /// Logs and skips conditions with no matching presenter, so one unsupported condition
        /// doesn't stop the rest of an expression from loading.
        /// </summary>
        private void AddCondition(Condition condition, LogicalOP logicalOP, bool isLogicalNot)
        {
            var presenter = TryCreateConditionPresenterFromData(condition);
            if (presenter == null)
            {
                Debug.LogError("Failed to process condition expression token");
                return;
            }

            AddPresenter(presenter, logicalOP, isLogicalNot, false);
        }

        /// <summary>
        /// Stores the width and offsets for presenters created later and resizes the existing ones.
        /// Groups get the width minus the group offset, other items the width minus the item
        /// offset. Example: 400 with offsets 20 and 10 gives items 380 and groups 390.
        /// </summary>
        public void SetAvailableWidth(float baseAvailableWidth, int itemsHorizontalOffset, int groupsHorizontalOffset)
        {
            this.baseAvailableWidth = baseAvailableWidth;
            this.itemsHorizontalOffset = itemsHorizontalOffset;
            this.groupsHorizontalOffset = groupsHorizontalOffset;
            foreach (IItemPresenter presenter in allPresenters)
            {
                if(presenter is GroupPresenter)
                    presenter.SetAvailableWidth(baseAvailableWidth - groupsHorizontalOffset);
                else
                    presenter.SetAvailableWidth(baseAvailableWidth - itemsHorizontalOffset);
            }
        }

        public void CollapseDropdowns()
        {
            foreach (IItemPresenter presenter in allPresenters)
                presenter.CollapseDropdowns();
        }

        public bool CheckAnyConditionsNotFindAvailableRecursive()
        {
            return baseConditionListPresenter.CheckAnyConditionNotFindAvailable();
        }

        /// <summary>
        /// Removes single conditions whose find check fails and cleans nested groups. It walks from
        /// the end backward, so removing an item and its preceding token doesn't shift items not
        /// yet visited. Returns true only if this list itself shrank; removals inside groups don't
        /// count.
        /// </summary>
        public bool RemoveNotFindAvailableConditionsRecursive()
        {
            int initialCount = allPresenters.Count;
            if (initialCount > 0)
            {
                for (int i = initialCount - 1; i >= 0; i--)
                {
                    var presenter = allPresenters[i];
                    var conditionPresenter = presenter as ISingleConditionPresenter;
                    if(conditionPresenter != null)
                    {
                        if (!conditionPresenter.IsFindAvailable.Value)
                        {
                            RemoveConditionLikePresenter(conditionPresenter);
                        }
                    }
                    else
                    {
                        var groupPresenter = presenter as GroupPresenter;
                        groupPresenter?.RemoveNotFindAvailableConditionsRecursive();
                    }
                }
            }

            return allPresenters.Count < initialCount;
        }

        /// <summary>
        /// Inputs that aren't condition-like are ignored. Each removed condition takes its
        /// preceding link with it.
        /// </summary>
        public void RemoveChildrenConditions(IEnumerable<IItemPresenter> childrenToRemove)
        {
            foreach (var childToRemove in childrenToRemove)
            {
                var conditionPresenter = childToRemove as IConditionLikeItemPresenter;
                if (conditionPresenter != null)
                {
                    RemoveConditionLikePresenter(conditionPresenter);
                }
            }
        }

        /// <summary>
        /// Releases every item but leaves it in the list; ResetToDefaultState clears the list right
        /// after.
        /// </summary>
        public void ReleaseChildren()
        {
            foreach (IItemPresenter presenter in allPresenters)
                presenter.Release();
        }

        /// <summary>
        /// Toggles the link's operator while keeping NOT: OR becomes AND, and AND or EMPTY becomes
        /// OR.
        /// </summary>
        private void Presenter_OnToggleAndOrRequested(LogicalTokenPresenter presenter)
        {
            LogicalOP logical = presenter.logical == LogicalOP.OR ? LogicalOP.AND : LogicalOP.OR;
            presenter.SetState(logical, presenter.IsNot);
        }

        /// <summary>
        /// Clicking NOT on a token clears its negation. If that was the leading token at index 0,
        /// it is removed and a view refresh is requested.
        /// </summary>
        private void Presenter_OnClicked_NOT(LogicalTokenPresenter presenter)
        {
            presenter.SetState(presenter.logical, false);
            if(CheckRemoveFirstPresenterIfLogical())
                OnRefreshViewRequired?.Invoke();
        }

        /// <summary>
        /// Maps a condition model to a presenter by its ConditionType and also checks its runtime
        /// class. A class mismatch or an unknown type logs an error and returns null, which callers
        /// treat as failure.
        /// </summary>
        private IItemPresenter TryCreateConditionPresenterFromData(Condition condition)
        {
            switch (condition.ConditionType)
            {
                case ConditionEnum.Property:
                    var propertyCondition = condition as PropertyCondition;
                    if (propertyCondition != null)
                    {
                        var propData = new PropertyConditionData(propertyCondition);
                        return CreatePropertyConditionPresenter(propData, propertyCondition.Flags);
                    }

                    Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported property class");
                    return null;

                case ConditionEnum.Set:
                    var setCondition = condition as SetCondition;
                    if (setCondition != null)
                    {
                        return CreateSearchSetConditionPresenter(setCondition);
                    }

                    Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported set class");
                    return null;

                case ConditionEnum.SmartSelection:
                    var smartSelectionCondition = condition as SmartSelectionCondition;
                    if (smartSelectionCondition != null)
                    {
                        return CreateSelectionConditionPresenter(smartSelectionCondition, smartSelectionCondition.Mode);
                    }

                    Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported smartSelection class");
                    return null;

                case ConditionEnum.SectionBox:

                    var sectionBoxCondition = condition as SectionBoxCondition;
                    if (sectionBoxCondition != null)
                    {
                        return CreateSectionBoxConditionPresenter(sectionBoxCondition);
                    }

                    Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported sectionBox class");
                    return null;
                default:
                    Debug.LogError($"Exception TryCreateConditionPresenterFromData unsupported" +
                        $" type: {condition.ConditionType}");
                    return null;
            }
        }

        /// <summary>
        /// Groups are sized with the group offset and share this list's flag provider and replace
        /// dropdown. Their request events are re-raised on this list. Unlike single conditions,
        /// availability is attached with OnChanged only, without an initial call.
        /// </summary>
        private GroupPresenter CreateGroupPresenter()
        {
            GroupPresenter presenter = itemFactory.CreateGroup(baseAvailableWidth - groupsHorizontalOffset, flagsForManuallyAddedConditionProvider, replaceWithAnotherConditionDropdown);
            consumersQueue.Register(presenter);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnHeightChanged += Presenter_OnHeightChanged;
            presenter.OnTestSelectionRequested += Presenter_OnTestSelection;
            presenter.OnCreateSearchSetsBatchRequested += Presenter_OnUserBatchSearchSetsRequested;
            presenter.OnAddUnpackedSSet += (g, ss) =>
            {
                OnAddUnpackedSSet?.Invoke(g, ss);
            };
            presenter.OnAddBoxConditionRequested += group =>
            {
                OnAddBoxConditionRequested?.Invoke(group);
            };
            presenter.OnBoxConditionEditRequested += (p) =>
            {
                OnBoxConditionEditRequested?.Invoke(p);
            };
            presenter.OnConditionReplaceBySectionBoxRequested += (p) =>
            {
                OnConditionReplaceBySectionBoxRequested?.Invoke(p);
            };
            presenter.OnConditionReplaceBySearchSetConditionsRequested += (p) =>
            {
                OnConditionReplaceBySearchSetConditionsRequested?.Invoke(p);
            };
            presenter.OnCloseRequested += () => RemoveConditionLikePresenter(presenter);
            presenter.OnMenuActionClicked += (action) => Group_OnMenuActionClicked(presenter, action);
            presenter.IsFindAvailable.OnChanged += Presenter_OnIsFindAvailableChanged;
            return presenter;
        }

        /// <summary>
        /// Logical tokens aren't registered as input consumers; this list handles their AND/OR
        /// toggle and NOT clicks.
        /// </summary>
        private LogicalTokenPresenter CreateLogicalPresenter()
        {
            LogicalTokenPresenter presenter = itemFactory.CreateLogicalItem();
            presenter.OnToggleAndOrRequested += () => Presenter_OnToggleAndOrRequested(presenter);
            presenter.OnClicked_NOT += () => Presenter_OnClicked_NOT(presenter);
            return presenter;
        }

        /// <summary>
        /// Wires the common single-condition events. Close removes the presenter with its link,
        /// menu actions go to ConditionPresenter_OnMenuActionProcessing, and availability changes
        /// refresh the list's flags.
        /// </summary>
        private SelectionConditionPresenter CreateSelectionConditionPresenter(SmartSelectionCondition smartSelectionCondition,
            SmartSelectionCondition.ModeEnum mode)
        {
            SelectionConditionPresenter presenter = itemFactory.CreateSelectionItem(isInGroup);
            consumersQueue.Register(presenter);
            presenter.Refresh(smartSelectionCondition, mode);
            presenter.OnTestSelectionRequested += () => Presenter_OnTestSelection(presenter);
            presenter.OnCloseRequested += () => RemoveConditionLikePresenter(presenter);
            presenter.OnMenuActionClicked += (t) => ConditionPresenter_OnMenuActionProcessing(presenter, t);
            presenter.OnInteracted += CallOnInteracted;
            presenter.IsFindAvailable.SetHandlerAndCall(Presenter_OnIsFindAvailableChanged);
            return presenter;
        }

        /// <summary>
        /// Group menus offer only test selection and negation; any other action is logged.
        /// </summary>
        private void Group_OnMenuActionClicked(GroupPresenter presenter, FindItemsGroupDropdown.MenuAction actionType)
        {
            switch (actionType)
            {
                case FindItemsGroupDropdown.MenuAction.TEST_SELECTION:
                    Presenter_OnTestSelection(presenter);
                    return;
                case FindItemsGroupDropdown.MenuAction.NEGATE:
                    NegateCondition(presenter);
                    return;
                default:
                    Debug.LogError($"unexpected group actionType: {actionType}");
                    return;
            }
        }

        /// <summary>
        /// REPLACE_WITH_NEW_CONDITION fills the shared dropdown with six replacement choices and
        /// opens it at the mouse. Each choice closes over this presenter and runs later, when the
        /// user picks it.
        /// </summary>
        private void ConditionPresenter_OnMenuActionProcessing(ISingleConditionPresenter presenter, FindItemsSettingsDropdown.MenuAction actionType)
        {
            switch (actionType)
            {
                case FindItemsSettingsDropdown.MenuAction.DUPLICATE:
                    Presenter_OnDuplicate(presenter);
                    return;
                case FindItemsSettingsDropdown.MenuAction.TEST_SELECTION:
                    Presenter_OnTestSelection(presenter);
                    return;
                case FindItemsSettingsDropdown.MenuAction.NEGATE:
                    NegateCondition(presenter);
                    return;
                case FindItemsSettingsDropdown.MenuAction.REPLACE_WITH_NEW_CONDITION:
                    // The buffer is reused across openings, so it is cleared to drop options bound
                    // to a previously clicked presenter.
                    replaceWithAnotherConditionDropdownOptions.Clear();
                    replaceWithAnotherConditionDropdownOptions.Add(new DropdownOptions(UserText.GetLocalizedString("Property condition"),
                        null, null, () => ReplaceWithPropertyCondition(presenter)));
                    replaceWithAnotherConditionDropdownOptions.Add(new DropdownOptions(UserText.GetLocalizedString("Current selection"),
                        null, null, () => ReplaceWithCurrentSelection(presenter)));
                    replaceWithAnotherConditionDropdownOptions.Add(new DropdownOptions(UserText.GetLocalizedString("Search below current selection"),
                        null, null, () => ReplaceWithBelowCurrentSelection(presenter)));
                    replaceWithAnotherConditionDropdownOptions.Add(new DropdownOptions(UserText.GetLocalizedString("Search set"),
                        null, null, () => ReplaceWithSearchset(presenter)));
                    replaceWithAnotherConditionDropdownOptions.Add(new DropdownOptions(UserText.GetLocalizedString("Search set conditions"),
                        null, null, () => ReplaceWithSearchsetConditions(presenter)));
                    replaceWithAnotherConditionDropdownOptions.Add(new DropdownOptions(UserText.GetLocalizedString("Section box"),
                        null, null, () => ReplaceWithSectionBox(presenter)));

                    replaceWithAnotherConditionDropdown.SetOptions(replaceWithAnotherConditionDropdownOptions);
                    replaceWithAnotherConditionDropdown.OpenByMouse();
                    return;
                default:
                    Debug.LogError("unexpected " + actionType);
                    return;
            }
        }

        /// <summary>
        /// The parameterless CreatePropertyConditionPresenter gives an empty property condition
        /// with the default flags.
        /// </summary>
        private void ReplaceWithPropertyCondition(ISingleConditionPresenter presenter)
        {
            ReplacePresenterWithOther(presenter, CreatePropertyConditionPresenter);
        }

        /// <summary>
        /// Without a current selection the creator returns null, and ReplacePresenterWithOther
        /// leaves the old condition in place.
        /// </summary>
        private void ReplaceWithCurrentSelection(ISingleConditionPresenter presenter)
        {
            ReplacePresenterWithOther(presenter, () => 
                CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Selected));
        }
        
        private void ReplaceWithBelowCurrentSelection(ISingleConditionPresenter presenter)
        {
            ReplacePresenterWithOther(presenter, () => 
                CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Below));
        }
        
        /// <summary>
        /// The picker answers through the callback; a null set replaces nothing.
        /// </summary>
        private void ReplaceWithSearchset(ISingleConditionPresenter presenter)
        {
            SearchSetPicker.Instance.Open(
                true,
                false,
                result => HandleReplacePresenterWithPickedSet(result.Set, presenter),
                null);
        }

        /// <summary>
        /// Replacement by unpacked search-set conditions or by a section box is handed to event
        /// subscribers, and this list doesn't change until they act.
        /// </summary>
        private void ReplaceWithSearchsetConditions(ISingleConditionPresenter presenter)
        {
            OnConditionReplaceBySearchSetConditionsRequested?.Invoke(presenter);
        }

        private void ReplaceWithSectionBox(ISingleConditionPresenter presenter)
        {
            OnConditionReplaceBySectionBoxRequested?.Invoke(presenter);
        }

        private void HandleReplacePresenterWithPickedSet(MarkerSearchSet mss, ISingleConditionPresenter presenter)
        {
            if (mss != null)
            {
                ReplacePresenterWithOther(presenter, () => SearchSetPresenterCreator(mss));
            }
        }

        /// <summary>
        /// Besides the common wiring, box presenters can push their planes into the 3D section box
        /// or take the current 3D box as their new condition.
        /// </summary>
        private SectionBoxConditionPresenter CreateSectionBoxConditionPresenter(SectionBoxCondition condition)
        {
            SectionBoxConditionPresenter presenter = itemFactory.CreateSectionBoxItem(isInGroup);
            consumersQueue.Register(presenter);
            presenter.Refresh(condition);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnTestSelectionRequested += () => Presenter_OnTestSelection(presenter);
            presenter.OnCloseRequested += () => RemoveConditionLikePresenter(presenter);
            presenter.OnEdit_Requested += () => BoxPresenter_OnEditRequested(presenter);
            presenter.OnMenuActionClicked += (t) => ConditionPresenter_OnMenuActionProcessing(presenter, t);
            presenter.OnApplyTo3D_Requested += () => Presenter_OnApplyTo3D_Requested(presenter);
            presenter.OnUseCurrent3DSectionBoxAsCondition_Requested += (planes) =>
                Presenter_OnUseCurrent3DSectionBoxAsCondition_Requested(presenter, planes);
            presenter.IsFindAvailable.SetHandlerAndCall(Presenter_OnIsFindAvailableChanged);
            return presenter;
        }

        private void BoxPresenter_OnEditRequested(SectionBoxConditionPresenter presenter)
        {
            OnBoxConditionEditRequested?.Invoke(presenter);
        }

        /// <summary>
        /// Only a six-plane box is accepted; null or any other count is logged and the condition is
        /// kept. The planes are bound to the scene, wrapped in a new SectionBoxCondition and sent
        /// through the generic factory to replace this presenter.
        /// </summary>
        private void Presenter_OnUseCurrent3DSectionBoxAsCondition_Requested(SectionBoxConditionPresenter presenter, List<Plane> planes)
        {
            if (planes?.Count == 6)
            {
                Bind3d bind = new SceneBinding(planes).GetBind();
                SectionBoxCondition condition = new SectionBoxCondition(planes, bind);
                ReplacePresenterWithOther(presenter, () => TryCreateConditionPresenterFromData(condition));
            }
            else
            {
                Debug.LogError("Exception: UseCurrent3DSectionBoxAsCondition unexpected box data");
            }
        }

        /// <summary>
        /// Pushes this condition's planes into the shared section box model.
        /// </summary>
        private void Presenter_OnApplyTo3D_Requested(SectionBoxConditionPresenter presenter)
        {
            Singleton<SectionBoxModel>.Instance.SetSectionBox(presenter.GetPlanesCopy());
        }

        /// <summary>
        /// Returns null when HelperV5 can't convert the set, so callers can skip it.
        /// </summary>
        private SearchSetConditionPresenter SearchSetPresenterCreator(MarkerSearchSet mss)
        {
            SetCondition setCondition = HelperV5.Convert(mss);
            if (setCondition != null)
            {
                return CreateSearchSetConditionPresenter(setCondition);
            }

            return null;
        }
        
        private SearchSetConditionPresenter CreateSearchSetConditionPresenter(SetCondition setCondition)
        {
            SearchSetConditionPresenter presenter = itemFactory.CreateSearchSetConditionItem(isInGroup);
            consumersQueue.Register(presenter);
            presenter.Refresh(setCondition);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnTestSelectionRequested += () => Presenter_OnTestSelection(presenter);
            presenter.OnCloseRequested += () => RemoveConditionLikePresenter(presenter);
            presenter.OnMenuActionClicked += (t) => ConditionPresenter_OnMenuActionProcessing(presenter, t);
            presenter.IsFindAvailable.SetHandlerAndCall(Presenter_OnIsFindAvailableChanged);
            return presenter;
        }

        /// <summary>
        /// Creates a blank property condition presenter with the default flags; the overload below
        /// then refreshes it with concrete data.
        /// </summary>
        private PropertyConditionPresenter CreatePropertyConditionPresenter()
        {
            PropertyConditionPresenter presenter =
                itemFactory.CreatePropertyConditionItem(isInGroup, baseAvailableWidth - itemsHorizontalOffset);
            presenter.RefreshFlags(flagsForManuallyAddedConditionProvider.Invoke());
            consumersQueue.Register(presenter);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnHeightChanged += Presenter_OnHeightChanged;
            presenter.OnCloseRequested += () => RemoveConditionLikePresenter(presenter);
            presenter.OnMenuActionClicked += (t) => ConditionPresenter_OnMenuActionProcessing(presenter, t);
            presenter.OnUserFlagsChanged += Presenter_OnPropertyConditionFlagsChanged;
            presenter.OnUserResetRequested += () => Presenter_OnPropertyConditionUserResetRequested(presenter);
            presenter.OnUserBatchSearchSetsRequested += () => Presenter_OnUserBatchSearchSetsRequested(presenter);
            presenter.IsFindAvailable.SetHandlerAndCall(Presenter_OnIsFindAvailableChanged);
            return presenter;
        }

        private void Presenter_OnPropertyConditionFlagsChanged()
        {
            OnPropertyConditionFlagsChanged?.Invoke();
        }

        /// <summary>
        /// Resetting clears the condition to an empty PropertyConditionData and applies the default
        /// flags, not the flags it had before.
        /// </summary>
        private void Presenter_OnPropertyConditionUserResetRequested(PropertyConditionPresenter presenter)
        {
            PropertyCondition.FlagsEnum flags = flagsForManuallyAddedConditionProvider.Invoke();
            presenter.Refresh(new PropertyConditionData(), flags);
        }

        private void Presenter_OnUserBatchSearchSetsRequested(PropertyConditionPresenter presenter)
        {
            OnCreateSearchSetsBatchRequested?.Invoke(presenter);
        }

        private PropertyConditionPresenter CreatePropertyConditionPresenter(PropertyConditionData propertyCondition, PropertyCondition.FlagsEnum flags)
        {
            PropertyConditionPresenter presenter = CreatePropertyConditionPresenter();
            presenter.Refresh(propertyCondition, flags);
            return presenter;
        }

        /// <summary>
        /// Group, property and selection requests add items directly. Search-set requests go
        /// through the picker, and section-box and unpacked-set requests through events.
        /// </summary>
        private AddTokenPresenter CreateAddTokenPresenter()
        {
            AddTokenPresenter presenter = itemFactory.CreateAddTokenItem();
            consumersQueue.Register(presenter);
            presenter.OnAddPropertyConditionRequested += Presenter_OnAddPropertyConditionRequested;
            presenter.OnAddCurrentSelectionRequested += Presenter_OnAddCurrentSelectionRequested;
            presenter.OnAddBelowCurrentSelectionRequested += Presenter_OnAddBelowCurrentSelectionRequested;
            presenter.OnAddSearchSetRequested += Presenter_OnAddSearchSetRequested;
            presenter.OnAddSearchSetConditionsRequested += Presenter_OnAddSearchSetConditionsRequested;
            presenter.OnAddSectionBoxRequested += Presenter_OnAddSelectionBoxRequested;
            presenter.OnAddGroupRequested += Presenter_OnAddGroupRequested;            
            presenter.OnInteracted += CallOnInteracted;
            return presenter;
        }

        /// <summary>
        /// Handles user-driven removal: the presenter leaves the input queue and is released and
        /// removed with its preceding link. Availability is then recomputed and a layout refresh
        /// requested.
        /// </summary>
        private void RemoveConditionLikePresenter(IConditionLikeItemPresenter presenter)
        {
            consumersQueue.Unregister(presenter);
            RemoveWithLogicalSilent(presenter);
            RefreshAvailabilityProps();
            OnRefreshLayoutRequired?.Invoke();
        }

        private void SearchWithinPicker_OnTestSelectionRequested()
        {
            OnTestSelectionRequested?.Invoke(searchWithinPresenter);
        }

        private void Presenter_OnTestSelection(IConditionBuildSource presenter)
        {
            OnTestSelectionRequested?.Invoke(presenter);
        }

        private void Presenter_OnIsFindAvailableChanged(bool isPresenterFindAvailable)
        {
            RefreshAvailabilityProps();
        }

        /// <summary>
        /// The clone is inserted at the original's index, so it appears just before the original.
        /// It takes over the original's old link, and a new AND token joins it to the original.
        /// Example: duplicating C2 in [C1, OR, C2] gives [C1, OR, C2', AND, C2].
        /// </summary>
        private void Presenter_OnDuplicate(ISingleConditionPresenter presenter)
        {
            Statistics.AddStat(StatActionType.CONDITION_DUPLICATE);
            
            var index = allPresenters.IndexOf(presenter);
            var duplicated = presenter.CreateCloneIn(this);
            AddPresenterAt(index, duplicated);
        }

        private void Presenter_OnHeightChanged()
        {
            OnRefreshLayoutRequired?.Invoke();
        }

        /// <summary>
        /// Adds a blank property condition before the add-token.
        /// </summary>
        private void Presenter_OnAddPropertyConditionRequested()
        {
            PropertyConditionPresenter presenter = CreatePropertyConditionPresenter();
            AddPresenter(presenter);
            
            Statistics.AddStat(StatActionType.TOOLBAR_PROPERTY_CONDITION_ADD);
        }

        private void Presenter_OnAddCurrentSelectionRequested()
        {
            TryAddCurrentSelectionCondition();
            
            Statistics.AddStat(StatActionType.TOOLBAR_SMART_SELECTION_ADD);
        }
        
        private void Presenter_OnAddBelowCurrentSelectionRequested()
        {
            TryAddBelowCurrentSelectionCondition();
            
            Statistics.AddStat(StatActionType.TOOLBAR_SMART_SELECTION_BELOW_ADD);
        }
        

        /// <summary>
        /// TryAddSearchSetConditions receives the picker result and chooses between one condition
        /// and a group.
        /// </summary>
        private void Presenter_OnAddSearchSetRequested()
        {
            SearchSetPicker.Instance.Open(
                true,
                true,
                TryAddSearchSetConditions,
                null);

            Statistics.AddStat(StatActionType.TOOLBAR_SMART_SELECTION_SEARCHSET_ADD);
        }

        private void Presenter_OnAddSearchSetConditionsRequested()
        {
            SearchSetPicker.Instance.Open(
                true,
                false,
                TryAddUnpackedSearchSetCondition,
                null);
            
            Statistics.AddStat(StatActionType.TOOLBAR_SMART_SELECTION_SEARCHSET_CONDITIONS_ADD);
        }

        private void Presenter_OnAddSelectionBoxRequested()
        {
            OnAddBoxConditionRequested?.Invoke(null);
            
            Statistics.AddStat(StatActionType.TOOLBAR_SMART_SELECTION_SECTIONBOX_ADD);
        }

        private void Presenter_OnAddGroupRequested()
        {
            GroupPresenter presenter = CreateGroupPresenter();
            AddPresenter(presenter);
            
            Statistics.AddStat(StatActionType.TOOLBAR_SMART_SELECTION_GROUP_ADD);
        }

        private void TryAddCurrentSelectionCondition()
        {
            SelectionConditionPresenter presenter = CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Selected);
            if (presenter != null)
                AddPresenter(presenter);
        }
        
        private void TryAddBelowCurrentSelectionCondition()
        {
            SelectionConditionPresenter presenter = CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Below);
            if (presenter != null)
                AddPresenter(presenter);
        }

        /// <summary>
        /// Despite its name it doesn't throw. With no current selection, or an empty one, it shows
        /// an information message and returns null.
        /// </summary>
        private SelectionConditionPresenter CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum mode)
        {
            SceneBuilder.SmartSelection baseSelection = SceneBuilder.Instance.TreeModel.GetCurrentSelection();
            if (baseSelection == null || baseSelection.Empty)
            {
                Trace.Information(UserText.CannotAddConditionNoSelection);
                return null;
            }

            return CreateSelectionConditionPresenter(baseSelection, mode);
        }

        /// <summary>
        /// A result count of one or less adds a single search-set condition. Several sets become a
        /// group of the converted sets joined by OR. Example: three sets give a group S1 OR S2 OR
        /// S3. Sets that fail conversion are left out.
        /// </summary>
        private void TryAddSearchSetConditions(SearchSetPicker.PickerResult result)
        {
            if (result.Count <= 1)
            {
                SearchSetConditionPresenter presenter = SearchSetPresenterCreator(result.Set);
                if (presenter != null)
                {
                    AddPresenter(presenter);
                }
            }
            else
            {
                // The group is added to this list first and filled afterward through its own
                // AddConditions.
                GroupPresenter presenter = CreateGroupPresenter();
                AddPresenter(presenter);

                List<Condition> sscList = new List<Condition>();
                foreach (var ms in result.Sets)
                {
                    var ssc = HelperV5.Convert(ms);
                    if (ssc != null)
                    {
                        sscList.Add(ssc);
                    }
                }

                presenter.AddConditions(sscList, LogicalOP.OR);
            }
        }
        
        private void TryAddUnpackedSearchSetCondition(SearchSetPicker.PickerResult result)
        {
            OnAddUnpackedSSet?.Invoke(null, result.Set);
        }

        /// <summary>
        /// Inserts before the last item, which after ResetToDefaultState is the add-token. Example:
        /// [C1, AND, C2, Add] has Count 4, so the new item goes to index 3.
        /// </summary>
        private void AddPresenter(IItemPresenter presenter, LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = true)
        {
            int i = allPresenters.Count - 1;
            AddPresenterAt(i, presenter, logical, isLogicalNot, instantRefresh);
        }

        /// <summary>
        /// Inserts an item, then fixes the links around it. An AND link joins it to a following
        /// condition, and an EMPTY leading-NOT token just after it becomes an AND NOT link. A link
        /// with the requested operator and NOT joins it to a preceding condition. A negated item at
        /// index 0 gets a leading NOT. Example: inserting N at 0 in [NOT, C1] gives [N, AND NOT,
        /// C1].
        /// </summary>
        private void AddPresenterAt(int i, IItemPresenter presenter, LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = true)
        {
            allPresenters.Insert(i, presenter);
            CreateLogicalBetweenConditionsIfNone(i, LogicalOP.AND, false);
            TurnNotIntoLogical(i + 1, LogicalOP.AND);
            // Runs after the two steps above, while i still points at the new item; the link is
            // inserted at i, between the previous condition and the new one.
            CreateLogicalBetweenConditionsIfNone(i - 1, logical, isLogicalNot);
            if (isLogicalNot)
            {
                CreateLogicalNOT_IfFirst(i);
            }
            RefreshAvailabilityProps();
            if(instantRefresh)
                OnRefreshViewRequired?.Invoke();
        }

        /// <summary>
        /// At index 0 a leading NOT token is inserted. Otherwise the token before the item has its
        /// NOT toggled, and if that was a leading NOT now cleared, the token is removed. A view
        /// refresh is requested only when a token was inserted or removed.
        /// </summary>
        private void NegateCondition(IItemPresenter presenter)
        {
            var index = allPresenters.IndexOf(presenter);
            if (index >= 0)
            {
                bool negateResult = false;
                if (CreateLogicalNOT_IfFirst(index))
                {
                    negateResult = true;
                }
                else
                {
                    var prevLogicalIndex = index - 1;
                    if (InRange(prevLogicalIndex) && allPresenters[prevLogicalIndex] is LogicalTokenPresenter logicalPresenter)
                    {
                        logicalPresenter.SetState(logicalPresenter.logical, !logicalPresenter.IsNot);
                        if (CheckRemoveFirstPresenterIfLogical())
                            negateResult = true;
                    }
                    else
                    {
                        Debug.LogError("NegateCondition unexpected");
                    }
                }
                
                if(negateResult)
                    OnRefreshViewRequired?.Invoke();
            }
        }

        /// <summary>
        /// A leading token has operator EMPTY because nothing precedes it; it only carries NOT.
        /// </summary>
        private bool CreateLogicalNOT_IfFirst(int i)
        {
            if (i == 0)
            {
                CreateLogicalPresenterAndInsert(0, LogicalOP.EMPTY, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Inserts a link only when positions first and first+1 are both condition-like, so a pair
        /// already separated by a token never gets a second one.
        /// </summary>
        private bool CreateLogicalBetweenConditionsIfNone(int first, LogicalOP logical, bool isNot)
        {
            if (InRange(first) && InRange(first + 1)
                               && IsConditionOrGroup(allPresenters[first]) && IsConditionOrGroup(allPresenters[first + 1]))
            {
                CreateLogicalPresenterAndInsert(first + 1, logical, isNot);
                return true;
            }
            return false;
        }

        private bool IsConditionOrGroup(IItemPresenter presenter)
        {
            return presenter is IConditionLikeItemPresenter;
        }

        private void CreateLogicalPresenterAndInsert(int i, LogicalOP logical, bool isNot)
        {
            LogicalTokenPresenter presenter = CreateLogicalPresenter();
            presenter.SetState(logical, isNot);
            allPresenters.Insert(i, presenter);
        }

        /// <summary>
        /// Turns a former leading token into a normal link once an item has been inserted before
        /// it, keeping its NOT flag.
        /// </summary>
        private bool TurnNotIntoLogical(int i, LogicalOP logical)
        {
            if (InRange(i))
            {
                var presenter = allPresenters[i];
                if (presenter is LogicalTokenPresenter logicalPresenter)
                {
                    if (logicalPresenter.logical == LogicalOP.EMPTY)
                    {
                        logicalPresenter.SetState(logical, logicalPresenter.IsNot);
                        return true;
                    }
                }
            }

            return false;
        }
        
        private bool InRange(int i)
        {
            return ListUtil.IsIndexInRange(allPresenters, i);
        }

        private void RemoveWithLogicalSilent(IItemPresenter presenter)
        {
            var index = allPresenters.IndexOf(presenter);
            if (index >= 0)
            {
                RemoveWithLogicalSilentAt(index);
            }
        }

        /// <summary>
        /// Removes the item and the token linking it to its predecessor, then tidies index 0. It
        /// neither unregisters input nor raises events. Example: removing C1 from [C1, AND NOT, C2]
        /// leaves the token as C2's leading NOT with operator EMPTY, while a plain AND token would
        /// be dropped.
        /// </summary>
        private void RemoveWithLogicalSilentAt(int i)
        {
            if (InRange(i))
            {
                var presenter = allPresenters[i];
                ReleaseAndRemoveAt(i, presenter);
                RemovePresenterIfLogical(i - 1);
                CheckRemoveFirstPresenterIfLogical();
            }
        }
        
        private bool CheckIsLogicalAt(int i, out LogicalTokenPresenter logical)
        {
            if (InRange(i))
            {
                logical = allPresenters[i] as LogicalTokenPresenter;
            }
            else
            {
                logical = null;
            }

            return logical != null;
        }

        private void RemovePresenterIfLogical(int i)
        {
            if (CheckIsLogicalAt(i, out var logial))
            {
                ReleaseAndRemoveAt(i, logial);
            }
        }

        /// <summary>
        /// Enforces the index-0 rule. A token there without NOT is released and removed, returning
        /// true; a token with NOT is kept with its operator reset to EMPTY, returning false.
        /// </summary>
        private bool CheckRemoveFirstPresenterIfLogical()
        {
            if (CheckIsLogicalAt(0, out var logical))
            {
                if (!logical.IsNot)
                {
                    ReleaseAndRemoveAt(0, logical);
                    return true;
                }

                if (logical.logical != LogicalOP.EMPTY)
                {
                    logical.SetState(LogicalOP.EMPTY, logical.IsNot);
                }
            }

            return false;
        }
        
        private void ReleaseAndRemoveAt(int i, IItemPresenter presenter)
        {
            presenter.Release();
            allPresenters.RemoveAt(i);
        }

        /// <summary>
        /// Each presenter appends its gesture-blocking rectangles to the caller's list.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            foreach (var presenter in allPresenters)
            {
                presenter.GetActiveGesturesBlockers(list);
            }
        }

        /// <summary>
        /// The list presenter builds the expression from the same shared allPresenters list.
        /// </summary>
        public void FillInExpressionTokens(IConditionBuilder conditionBuilder)
        {
            baseConditionListPresenter.FillInConditionExpression(conditionBuilder);
        }

        #region IBaseListDragNDropAPI

        /// <summary>
        /// Uses the same removal path as a user close, including unregistering input and requesting
        /// a layout refresh.
        /// </summary>
        void IBaseListDragNDropAPI.RemoveItemByDragNDrop(IConditionLikeItemPresenter presenter)
        {
            RemoveConditionLikePresenter(presenter);
        }

        /// <summary>
        /// Converts a drop target and side into an insertion index. Below a condition, the copy
        /// goes right after it. Above a condition, it takes the slot of the token above, so the
        /// dropped operator links it to the previous item and that token links it to the target. On
        /// a token, above inserts before the token and below after the following condition.
        /// Example: dropping X above C2 in [C1, OR, C2] gives [C1, new link, X, OR, C2].
        /// </summary>
        void IBaseListDragNDropAPI.InsertItemByDragNDrop(IConditionLikeItemPresenter presenter, LogicalOP logical, bool isLogicalNot, IItemPresenter targetChild, bool preferBelowChild)
        {
            var index = allPresenters.IndexOf(targetChild);
            if (preferBelowChild) index++;
            
            if (IsConditionOrGroup(targetChild))
            {
                if (!preferBelowChild && index > 0)
                    index--;
            }
            else if (targetChild is LogicalTokenPresenter)
            {
                if (preferBelowChild)
                    index++;
            }

            InsertCloneOfForeignPresenter(index, presenter, logical, isLogicalNot);
        }
        
        #endregion

        #region IBaseCloneAPI

        /// <summary>
        /// The Clone overloads rebuild another list's presenter as one created and wired by this
        /// list. Selection keeps its base selection and mode, section-box and property conditions
        /// get duplicated condition data, and a search set is rebuilt from its set condition.
        /// </summary>
        public IConditionLikeItemPresenter Clone(SelectionConditionPresenter presenter)
        {
            return CreateSelectionConditionPresenter(presenter.BaseSmartSelection, presenter.CurrentSelectedMode);
        }

        public IConditionLikeItemPresenter Clone(SectionBoxConditionPresenter presenter)
        {
            var newBox = HelperV5.Duplicate(presenter.condition);
            return CreateSectionBoxConditionPresenter(newBox);
        }

        public IConditionLikeItemPresenter Clone(PropertyConditionPresenter presenter)
        {
            var newPresenter = presenter.SelectedCondition.Clone();
            return CreatePropertyConditionPresenter(newPresenter, presenter.SelectedFlags);
        }

        public IConditionLikeItemPresenter Clone(SearchSetConditionPresenter presenter)
        {
            var newSearchSetPresenter = CreateSearchSetConditionPresenter(presenter.SetCondition);
            return newSearchSetPresenter;
        }

        /// <summary>
        /// Copies the condition-like items of another list into a new group. Each takes the
        /// operator and NOT of the latest token seen before it, or AND when none. The group then
        /// copies that list's search-within state and forces its view to refresh.
        /// </summary>
        public IConditionLikeItemPresenter CloneGroup(BaseConditionList conditionList)
        {
            GroupPresenter groupPresenter = CreateGroupPresenter();
            LogicalTokenPresenter logicalTokenPresenter = null;
            foreach (var presenter in conditionList.allPresenters)
            {
                var logicalPresenter = presenter as LogicalTokenPresenter;
                if (logicalPresenter != null)
                {
                    logicalTokenPresenter = logicalPresenter;
                    continue;
                }
                
                var conditionLikePresenter = presenter as IConditionLikeItemPresenter;
                if (conditionLikePresenter != null)
                {
                    groupPresenter.AddCloneOfForeignPresenter(conditionLikePresenter,
                        logicalTokenPresenter?.logical ?? LogicalOP.AND, logicalTokenPresenter?.IsNot ?? false);
                }
            }

            var foreignSearchWithinPresenter = conditionList.searchWithinPresenter;
            groupPresenter.RefreshSearchWithinByForeignPresenter(foreignSearchWithinPresenter);
            
            groupPresenter.ForceRefreshView();
            return groupPresenter;
        }

        #endregion

        #region input2

        /// <summary>
        /// Part of the input-consumer contract; Consume and Fill are forwarded to consumersQueue.
        /// </summary>
        public bool IsActive { get; set; }

        public void Consume(IReusableData inputData)
        {
            consumersQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            consumersQueue.Fill(log);
        }
        
        private void CallOnInteracted()
        {
            OnInteracted?.Invoke();
        }
        #endregion
    }
}
