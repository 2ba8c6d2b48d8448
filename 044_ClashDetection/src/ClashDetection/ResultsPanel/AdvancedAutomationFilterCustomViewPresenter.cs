/*
 * Runs the advanced-automation rule filter shown inside a custom filter dropdown. Its state (the
 * "no advanced automation" flag, the default-state flag, the match mode and the rule list) is kept
 * even while no view exists, and CreateView applies it when the view is spawned. A
 * CustomListPresenter builds one RuleFilterItemPresenter per rule wrapper and tests rows against
 * search, while the nested RadioGroup holds the Any/NoneOf mode. User actions are not applied here
 * but raised as events; the shown selection and mode change only through RefreshSelection and
 * SetFilterMode. ReleaseView unhooks and recycles what CreateView set up, after which CreateView
 * can spawn a new view.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using input2;
using Object = UnityEngine.Object;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Inspector-wired parts of the spawned filter view; MaxListsHolderHeight is the upper limit
    /// RefreshContentHeight applies to the rule list holder.
    /// </summary>
    public class AdvancedAutomationFilterCustomView : MonoBehaviour
    {
        public float MaxListsHolderHeight;
        public Button ButtonTestAutomationRules;
        public CustomListView CustomList;
        public LayoutElement CustomListLayoutHolder;
        public FilterRadioGroupView RadioGroupView;
        public GameObject FilterModeContent;
        public GameObject DefaultView;
        public GameObject NoAdvancedAutomationView;
        public StaticTooltip RunButtonTooltip;
    }
    
    /// <summary>
    /// Every field except view survives ReleaseView, so a reopened dropdown shows the same mode,
    /// flags and items.
    /// </summary>
    public class AdvancedAutomationFilterCustomViewPresenter : IFilterCustomViewPresenter, IToggleConsumer
    {
        private AdvancedAutomationFilterCustomView prefab;
        private AdvancedAutomationFilterCustomView view;
        private CustomListPresenter<DropdownItemSimple, IAdvancedAutomationRuleWrapper, RuleFilterItemPresenter> customListPresenter;
        /// <summary>
        /// Cached because SetNoAdavancedAutomationValue can run while no view exists; CreateView
        /// applies it to the new view.
        /// </summary>
        private bool isNoAdvancedAutomationViewEnabled;
        /// <summary>
        /// Picks the run-button tooltip text and hides the mode content while true; cached for the
        /// same reason as the flag above.
        /// </summary>
        private bool isDefaultState;
        private RadioGroup modeRadioGroup;
        
        /// <summary>
        /// True only between CreateView and ReleaseView.
        /// </summary>
        public bool IsActive => view != null;
        /// <summary>
        /// Falls back to Any when no radio option is current.
        /// </summary>
        public ListFilterMode CurrentFilterMode => modeRadioGroup.CurrentValue;
        
        public event Action OnTestAutomationRulesClicked;
        public event Action<IEnumerable<IAdvancedAutomationRuleWrapper>, bool> OnItemsSelectionStateChanged;
        public event Action<ListFilterMode> OnFilterModeChanged;
        
        public AdvancedAutomationFilterCustomViewPresenter(FiltersPanel.Prefabs prefabs)
        {
            prefab = prefabs.customFilters.ruleCustomView;
            
            // Starts with Any toggled. A click only raises OnFilterModeChanged and does not move
            // the toggle; the toggle moves when SetFilterMode is called.
            modeRadioGroup = new RadioGroup(ListFilterMode.Any, prefabs.radio.groupItem);
            modeRadioGroup.OnModeItemClicked += mode => OnFilterModeChanged?.Invoke(mode);
            
            var simplePrefab = prefabs.listFilterItems.simpleItem;
            var delimiter = prefabs.listFilterCommon.delimiter;
            // CreatePresenter and CheckPresenterMatchSearch are the callbacks the list uses to
            // build a row per rule and to test a row against search.
            customListPresenter = new CustomListPresenter<DropdownItemSimple, 
                    IAdvancedAutomationRuleWrapper, RuleFilterItemPresenter>(
                true, CreatePresenter, CheckPresenterMatchSearch, simplePrefab, delimiter);

            // Selection requests are forwarded, not applied; the list's shown selection changes
            // through RefreshSelection.
            customListPresenter.OnChangeSelectItemsRequested += (items, state) =>
            {
                OnItemsSelectionStateChanged?.Invoke(items, state);
            };
        }

        public string GetSelectionCaption()
        {
            return customListPresenter.GetSelectionCaption();
        }

        /// <summary>
        /// A rule counts as selected when its row is toggled; an empty list gives false.
        /// </summary>
        public bool HasAnySelectedItem()
        {
            return customListPresenter.AllPresenters.Any(presenter => presenter.IsToggled);
        }
        
        public void SetFilterMode(ListFilterMode mode)
        {
            modeRadioGroup.Select(mode);
        }
        
        /// <summary>
        /// Exactly one of the two panels is active at a time; the value is kept for a view spawned
        /// later.
        /// </summary>
        public void SetNoAdavancedAutomationValue(bool value)
        {
            isNoAdvancedAutomationViewEnabled = value;
            if (view != null)
            {
                view.NoAdvancedAutomationView.SetActive(value);
                view.DefaultView.SetActive(!value);
            }
        }

        /// <summary>
        /// Dereferences view without a check, so a spawned view is required; ReleaseView calls it
        /// before clearing view.
        /// </summary>
        public void SetIsListBuilderActive(bool value)
        {
            view.CustomList.ListBuilder.IsActive = value;
        }
        
        /// <summary>
        /// Does nothing while a view exists, so repeated calls keep the first view.
        /// </summary>
        public void CreateView(CustomFilterDropdown dropdown)
        {
            if (view == null)
            {
                view = dropdown.SpawnCustomView<AdvancedAutomationFilterCustomView>(prefab);
                
                modeRadioGroup.SetView(view.RadioGroupView);
                
                view.NoAdvancedAutomationView.SetActive(isNoAdvancedAutomationViewEnabled);
                view.DefaultView.SetActive(!isNoAdvancedAutomationViewEnabled);
                
                // The holder is sized right after the list is bound, using the list's current
                // content height.
                customListPresenter.SetView(view.CustomList);
                RefreshContentHeight();

                // Removed again in ReleaseView before the view is recycled, so the recycled view
                // stops calling this presenter.
                view.ButtonTestAutomationRules.onClick.AddListener(ButtonTestAutomationRulesClickedHandler);
                RefreshRunButtonTooltipCaption(isDefaultState);
                view.FilterModeContent.SetActive(!isDefaultState);
                RefreshView();
            }
        }

        /// <summary>
        /// A null rule set becomes an empty list. Selected items are always passed empty here;
        /// selection is applied separately through RefreshSelection.
        /// </summary>
        public void RefreshItems(IEnumerable<IAdvancedAutomationRuleWrapper>? allRules)
        {
            if (allRules == null)
            {
                customListPresenter.RefreshItems(new List<IAdvancedAutomationRuleWrapper>(), new List<IAdvancedAutomationRuleWrapper>(0));
            }
            else
            {
                customListPresenter.RefreshItems(allRules, new List<IAdvancedAutomationRuleWrapper>(0));    
            }
        }

        /// <summary>
        /// The flag is stored first so a view created later by CreateView gets the same tooltip and
        /// visibility.
        /// </summary>
        public void SetDefaultState(bool value)
        {
            isDefaultState = value;
            if (view != null)
            {
                RefreshRunButtonTooltipCaption(value);
                view.FilterModeContent.SetActive(!value);
            }
        }

        public void RefreshSelection(IEnumerable<IAdvancedAutomationRuleWrapper> selectedRules, bool reGroup)
        {
            customListPresenter.RefreshSelection(selectedRules, reGroup);
        }
        
        /// <summary>
        /// Tear-down mirrors CreateView. view is cleared last because SetIsListBuilderActive
        /// dereferences it.
        /// </summary>
        public void ReleaseView()
        {
            if (view != null)
            {
                customListPresenter.ReleaseView();
                SetIsListBuilderActive(false);
                modeRadioGroup.ReleaseView();
                view.ButtonTestAutomationRules.onClick.RemoveListener(ButtonTestAutomationRulesClickedHandler);
                view.Recycle();
                view = null;
            }
        }

        /// <summary>
        /// The radio group updates its title and captions only while it has a view.
        /// </summary>
        public void RefreshLocale()
        {
            modeRadioGroup.RefreshLoc();
            
            customListPresenter.RefreshLocale();
        }
        
        private void RefreshView()
        {
        }

        /// <summary>
        /// Clamps the holder height between one UI element height and MaxListsHolderHeight, the
        /// maximum applied last. Example with element 30 and max 300: content 40 gives 40, content
        /// 0 gives 30, content 500 gives 300.
        /// </summary>
        private void RefreshContentHeight()
        {
            if (view != null)
            {
                var expectedListHeight = Mathf.Max(customListPresenter.ContentHeight, HelperV5.UIElementHeight);
                expectedListHeight = Mathf.Min(expectedListHeight, view.MaxListsHolderHeight);
                // Setting both minimum and preferred height makes the layout request and keep this
                // height.
                view.CustomListLayoutHolder.minHeight = view.CustomListLayoutHolder.preferredHeight = expectedListHeight;
            }
        }

        /// <summary>
        /// The rule's OrderNumber becomes the row's order-in-group string, e.g. 3 becomes "3".
        /// </summary>
        private RuleFilterItemPresenter CreatePresenter(IAdvancedAutomationRuleWrapper data, DropdownItemSimple itemPrefab)
        {
            return new RuleFilterItemPresenter(itemPrefab, data, data.OrderNumber.ToString());
        }

        /// <summary>
        /// A null pattern means no search, so every row matches; otherwise the pattern is tested
        /// against the row caption, which is the rule title.
        /// </summary>
        private bool CheckPresenterMatchSearch(RuleFilterItemPresenter presenter, [AllowNull] Regex wildcardRegex)
        {
            return wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption);
        }
        
        // HANDLERS:
        
        private void ButtonTestAutomationRulesClickedHandler()
        {
            OnTestAutomationRulesClicked?.Invoke();
        }
        
        /// <summary>
        /// Requires a spawned view; the flag chooses the first-time or the already-pressed tooltip
        /// text.
        /// </summary>
        private void RefreshRunButtonTooltipCaption(bool isDefaultMode)
        {
            view.RunButtonTooltip.SetText(isDefaultMode 
                ? UserText.Filters_AdvancedAutomation_RunButtonTip_FirstTime
                : UserText.Filters_AdvancedAutomation_RunButtonTip_AlreadyPressed);
        }
        
        public void Fill(Input2Log log)
        {
            
        }

        public void Consume(IReusableData inputData)
        {
            customListPresenter.Consume(inputData);
        }

        /// <summary>
        /// Two-option mode selector; it keeps its item presenters for its whole life and only
        /// spawns or releases their views.
        /// </summary>
        private class RadioGroup
        {
            private FilterRadioGroupView view;
            private readonly FilterRadioGroupItem itemPrefab;
            
            private ItemPresenter[] allPresenters;
            private ItemPresenter currentOption;

            public event Action<ListFilterMode> OnModeItemClicked;
            
            /// <summary>
            /// Any when nothing is selected, e.g. after Select was given a mode with no matching
            /// option.
            /// </summary>
            public ListFilterMode CurrentValue => currentOption?.Mode ?? ListFilterMode.Any;
            
            public RadioGroup(ListFilterMode defaultMode, FilterRadioGroupItem itemPrefab)
            {
                this.itemPrefab = itemPrefab;
                
                // Only Any and NoneOf are offered, in that order.
                allPresenters = new[]
                {
                    SpawnPresenter(ListFilterMode.Any),
                    SpawnPresenter(ListFilterMode.NoneOf),
                };
                
                // Runs before any view exists, so it only sets the toggled flag that
                // ItemPresenter.SpawnView applies later.
                Select(defaultMode);
            }
            
            public void RefreshLoc()
            {
                if (view != null)
                {
                    view.SetTitle(UserText.Filters_Including + ":");
                    foreach (var presenter in allPresenters)
                    {
                        presenter.RefreshCaption();
                    }
                }
            }
            
            /// <summary>
            /// Item views are spawned in option order; ItemPresenter.SpawnView skips presenters
            /// that already have a view.
            /// </summary>
            public void SetView(FilterRadioGroupView view)
            {
                this.view = view;
                
                view.SetTitle(UserText.Filters_Including + ":");
                foreach (var presenter in allPresenters)
                {
                    presenter.SpawnView(view, itemPrefab);
                }
            }
        
            public void ReleaseView()
            {
                if (view != null)
                {
                    foreach (var presenter in allPresenters)
                    {
                        presenter.ReleaseView();
                    }
                    view = null;
                }
            }
        
            /// <summary>
            /// The old option is untoggled before the new one is toggled, so at most one is on. A
            /// mode with no option leaves none selected; selecting the current mode untoggles and
            /// then retoggles it.
            /// </summary>
            public void Select(ListFilterMode mode)
            {
                ItemPresenter newSelect = null;
                foreach (var presenter in allPresenters)
                {
                    if (presenter.Mode == mode)
                    {
                        newSelect = presenter;
                        break;
                    }
                }

                currentOption?.SetIsToggled(false);
                currentOption = newSelect;
                currentOption?.SetIsToggled(true);
            }

            /// <summary>
            /// mode is captured per presenter so each click reports its own option.
            /// </summary>
            private ItemPresenter SpawnPresenter(ListFilterMode mode)
            {
                var result = new ItemPresenter(mode);
                result.OnClick += () => OnModeItemClicked?.Invoke(mode);
                return result;
            }
        
            /// <summary>
            /// Keeps its toggled state apart from the view so a state set while no view exists is
            /// shown on spawn.
            /// </summary>
            private class ItemPresenter
            {
                private FilterRadioGroupItem view;
                private bool isToggled;
                
                public ListFilterMode Mode { get; }
                public event Action OnClick;
                
                public ItemPresenter(ListFilterMode mode)
                {
                    Mode = mode;
                }
            
                /// <summary>
                /// Skipped when a view exists, so a second call neither duplicates the view nor
                /// adds the listener twice.
                /// </summary>
                public void SpawnView(FilterRadioGroupView groupView, FilterRadioGroupItem prefab)
                {
                    if (view == null)
                    {
                        view = groupView.SpawnItemView(prefab);

                        view.OnClick.AddListener(ClickedHandler);
                        view.SetState(isToggled);
                        RefreshCaption();
                    }
                }
        
                public void ReleaseView()
                {
                    if (view != null)
                    {
                        view.OnClick.RemoveListener(ClickedHandler);
                        view.Recycle();
                        view = null;
                    }
                }
            
                public void RefreshCaption()
                {
                    view?.SetCaption(Mode.GetCaption());
                }
            
                public void SetIsToggled(bool value)
                {
                    isToggled = value;
                    view?.SetState(value);
                }

                private void ClickedHandler()
                {
                    OnClick?.Invoke();
                }
            }
        }
    }
}
