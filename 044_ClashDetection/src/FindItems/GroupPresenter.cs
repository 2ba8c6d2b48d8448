/*
 * Wraps a BaseConditionList of child item presenters as one collapsible group, and keeps the
 * group's height in step with them. Most queries, edits, input and logging are passed through to
 * the list, and the list's events are raised again as this presenter's own. The constructor routes
 * the list's refresh requests into RefreshView and RefreshLayout. RefreshView creates child views
 * only while this view exists and the group is expanded, and releases them otherwise. It then
 * calls RefreshLayout, which stacks the children vertically under the header, recomputes height
 * and raises OnHeightChanged when the height changes.
 */
using System;
using System.Collections.Generic;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using vim;
using Token = ralveto.Project.Props5.Search.Set.Token;

// ReSharper disable DelegateSubtraction

namespace FindItems {

	public class GroupPresenter :
		Presenter<GroupView>,
		IConditionLikeItemPresenter,
		IInteractableConsumer {

	#region Events

		public event Action OnInteracted;
		public event Action OnHeightChanged;
		public event Action OnCloseRequested;
		public event Action<IConditionBuildSource> OnTestSelectionRequested;
		public event Action OnPropertyConditionFlagsChanged;
		public event Action<PropertyConditionPresenter> OnCreateSearchSetsBatchRequested;

		public event Action<GroupPresenter, MarkerSearchSet> OnAddUnpackedSSet;
		public event Action<GroupPresenter> OnAddBoxConditionRequested;
		public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;
		public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;
		public event Action<ISingleConditionPresenter> OnConditionReplaceBySearchSetConditionsRequested;

		public event Action<FindItemsGroupDropdown.MenuAction> OnMenuActionClicked;

	#endregion Events

		/// <summary>
		/// Owns the child presenters. It is built around searchWithinPresenter, which
		/// SubscribeForView also binds to the view's SearchWithinView.
		/// </summary>
		private BaseConditionList baseList;

		private SearchWithinPresenter searchWithinPresenter;

		/// <summary>
		/// These measurements are copied from the prefab in the constructor, so RefreshLayout can
		/// compute a height even when no view has been created.
		/// </summary>
		private RectOffset contentOffset;
		private int layoutVerticalOffset;
		private float headerHeight;
		private float searchWithinHeight;

		private float availableWidth;

		public BaseConditionList BaseList => baseList;
		public IGetEventedProperty<bool> IsFindAvailable => baseList.IsFindAvailable;

		public bool IsExpanded { get; private set; } = true;

		public float height { get; private set; }

		/// <summary>
		/// False whenever no view exists, even if the list itself is active.
		/// </summary>
		public bool IsActive => IsViewExist && (View.IsActive || baseList.IsActive);

		public GroupPresenter(
			GroupView prefab,
			FindItemsConditionListItemFactory itemFactory,
			float availableWidth,
			Func<PropertyCondition.FlagsEnum> flagsForNewConditionProvider,
			AppProfiler.Dropdown replaceWithAnotherConditionDropdown) : base(prefab) {

			// Prefab measurements are read once here; later layout never reads them from a live
			// view.
			layoutVerticalOffset = prefab.LayoutVerticalOffset;
			headerHeight = prefab.headerHeight;
			searchWithinHeight = prefab.SearchWithinView.Height;
			contentOffset = prefab.ContentOffset;
			this.availableWidth = availableWidth;

			searchWithinPresenter = new SearchWithinPresenter();

			baseList = new BaseConditionList(
				itemFactory,
				flagsForNewConditionProvider,
				replaceWithAnotherConditionDropdown,
				true,
				searchWithinPresenter
			);
			// The same horizontal content offset is given for both offset arguments; the list
			// applies them as it defines them.
			baseList.SetAvailableWidth(
				availableWidth,
				contentOffset.horizontal,
				contentOffset.horizontal);
			baseList.IsActive = true;
			baseList.OnInteracted += DispatchOnInteracted;
			baseList.OnTestSelectionRequested += DispatchOnTestSelection;
			baseList.OnCreateSearchSetsBatchRequested += DispatchOnCreateSearchSetsBatch;
			baseList.OnPropertyConditionFlagsChanged += DispatchOnPropertyConditionFlagsChanged;

			// A null group coming from the list is replaced by this group, so subscribers always
			// receive a group target.
			baseList.OnAddUnpackedSSet += (g, ss) => {
				OnAddUnpackedSSet?.Invoke(g ?? this, ss);
			};
			baseList.OnAddBoxConditionRequested += (g) => {
				OnAddBoxConditionRequested?.Invoke(g ?? this);
			};
			baseList.OnBoxConditionEditRequested += (p) => {
				OnBoxConditionEditRequested?.Invoke(p);
			};
			baseList.OnConditionReplaceBySectionBoxRequested += (p) => {
				OnConditionReplaceBySectionBoxRequested.Invoke(p);
			};
			baseList.OnConditionReplaceBySearchSetConditionsRequested += p => {
				OnConditionReplaceBySearchSetConditionsRequested.Invoke(p);
			};

			// Changes inside the list feed back into this group's layout and view, so the group
			// height follows its children.
			baseList.OnRefreshLayoutRequired += RefreshLayout;
			baseList.OnRefreshViewRequired += RefreshView;
			// Runs before any view exists, so it only sets height and layout positions.
			RefreshLayout();
		}

		public void GetBlockerErrors(List<string> errorOutputList) {
			baseList.GetBlockerErrors(errorOutputList);
		}

		public IEnumerable<DragNDropItemInfo> GetVisibleDragables() {
			return baseList.GetVisibleDragables();
		}

		public IEnumerable<DragNDropItemInfo> GetVisibleDropTargets(IItemPresenter skipItem) {
			return baseList.GetVisibleDropTargets(skipItem);
		}

		public void RefreshSearchSetsBrokenStatus() {
			baseList.RefreshSearchSetsBrokenStatus();
		}

		public FlagState CheckPropertyConditionFlag(PropertyCondition.FlagsEnum singleFlag) {
			return baseList.CheckPropertyConditionFlag(singleFlag);
		}

		public void SetFlagsState(PropertyCondition.FlagsEnum changedFlags, bool boolState) {
			baseList.SetFlagsState(changedFlags, boolState);
		}

		public void SetAvailableWidth(float availableWidth) {
			this.availableWidth = availableWidth;
			baseList.SetAvailableWidth(
				availableWidth,
				contentOffset.horizontal,
				contentOffset.horizontal);
			if (IsViewExist) {
				View.SetAvailableWidth(availableWidth);
			}
		}

		public void CollapseDropdowns() {
			baseList.CollapseDropdowns();
			View?.CollapseDropdowns();
		}

		public void AddConditions<T>(
			List<T> conditions,
			LogicalOP logical
		) where T : Condition {
			baseList.AddConditions(conditions, logical);
			RefreshView();
		}

		public void AddTokens(List<Token> expression) {
			baseList.AddTokens(expression);
			RefreshView();
		}

		public void AddTokensAsNewGroup(List<Token> expression) {
			baseList.AddGroup(expression, LogicalOP.AND, false);
			RefreshView();
		}

		public void RefreshByTokens(List<Token> expression) {
			baseList.RefreshByTokens(expression);
			RefreshView();
		}

		public void RefreshSearchWithinByForeignPresenter(SearchWithinPresenter presenter) {
			baseList.RefreshSearchWithinByForeignPresenter(presenter);
		}

		public bool FindAndReplaceConditionRecursive(IItemPresenter presenter,
			Func<BaseConditionList, IItemPresenter> newPresenterGetter) {
			return baseList.FindAndReplaceConditionRecursive(presenter, newPresenterGetter);
		}
		
		public bool CheckGroupExistsRecursive(GroupPresenter group) {
			return baseList.CheckGroupExistsRecursive(group);
		}

		public bool CheckAnyConditionNotFindAvailable() {
			return baseList.CheckAnyConditionsNotFindAvailableRecursive();
		}

		/// <summary>
		/// The view is refreshed only when something was actually removed.
		/// </summary>
		public bool RemoveNotFindAvailableConditionsRecursive() {
			bool success = baseList.RemoveNotFindAvailableConditionsRecursive();
			if (success) {
				RefreshView();
			}
			return success;
		}

		/// <summary>
		/// Adds nothing when the group is not find-available. Otherwise the children's tokens are
		/// wrapped in one bracket pair, so the group reads as a single sub-expression such as ( A
		/// AND B ).
		/// </summary>
		public void FillInConditionExpression(IConditionBuilder conditionBuilder) {
			if (IsFindAvailable.Value) {
				conditionBuilder.AddLeftBracket();
				baseList.FillInExpressionTokens(conditionBuilder);
				conditionBuilder.AddRightBracket();
			}
		}

		/// <summary>
		/// Example with verticalOffset 4, header 30, top 8, children 40 and 60, searchWithin 24 and
		/// bottom 8: children go to y 8 and 48, content is 132 and height is 174. When collapsed,
		/// content is 0 and height is 4+30+0+8=42, because the bottom padding is still added.
		/// </summary>
		private void RefreshLayout() {
			float prevHeight = height;
			float contentHeight = 0;
			if (IsExpanded) {
				contentHeight += contentOffset.top;
				foreach (var presenter in baseList.Presenters) {
					var p = presenter;
					// Each child is placed at the running y offset inside the content area, before
					// its own height is added.
					p.SetPosition(0, contentHeight);
					contentHeight += p.height;
				}
				contentHeight += searchWithinHeight;
			}
			this.height = layoutVerticalOffset + headerHeight + contentHeight + contentOffset.bottom;
			if (IsViewExist) {
				View.ContentArea.SetSizeWithCurrentAnchors(
					RectTransform.Axis.Vertical,
					contentHeight);
				View.RectTransform.SetSizeWithCurrentAnchors(
					RectTransform.Axis.Vertical,
					this.height);
			}

			// Approximately keeps float noise from raising a height change that did not really
			// happen.
			if (!Mathf.Approximately(this.height, prevHeight)) {
				OnHeightChanged?.Invoke();
			}
		}

		protected override void RefreshView() {
			if (IsViewExist) {
				View.SetAvailableWidth(availableWidth);
				View.SetExpanded(IsExpanded);
				// Child views are created inside View.ItemsContainer, so they can exist only while
				// this group's view exists.
				foreach (var presenter in baseList.Presenters) {
					if (IsExpanded) {
						if (!presenter.IsViewExist) {
							presenter.Create(View.ItemsContainer);
						}
					} else {
						if (presenter.IsViewExist) {
							presenter.Release();
						}
					}
				}
			} else {
				foreach (var presenter in baseList.Presenters) {
					if (presenter.IsViewExist) {
						presenter.Release();
					}
				}
			}

			// Runs last, because creating or releasing child views can change child heights.
			RefreshLayout();
		}

		public void SetExpanded(bool value) {
			IsExpanded = value;
			RefreshView();
		}

		protected override void SubscribeForView() {
			searchWithinPresenter.SetView(View.SearchWithinView);
			View.OnCloseRequested += View_OnCloseRequested;
			View.OnMenuActionClicked += View_OnMenuActionClicked;
			View.OnToggleExpandRequested += View_OnToggleExpandRequested;
		}

		protected override void UnsubscribeFromView() {
			searchWithinPresenter.SetView(null);
			// Child views are released here because their container, the group view, is going
			// away.
			baseList.ReleaseChildren();
			View.OnCloseRequested -= View_OnCloseRequested;
			View.OnMenuActionClicked -= View_OnMenuActionClicked;
			View.OnToggleExpandRequested -= View_OnToggleExpandRequested;
		}

		private void View_OnToggleExpandRequested() {
			SetExpanded(!IsExpanded);
		}

		private void View_OnMenuActionClicked(FindItemsGroupDropdown.MenuAction action) {
			OnMenuActionClicked?.Invoke(action);
		}

		private void View_OnCloseRequested() {
			OnCloseRequested?.Invoke();
		}

		private void DispatchOnTestSelection(IConditionBuildSource condition) {
			OnTestSelectionRequested?.Invoke(condition);
		}

		private void DispatchOnCreateSearchSetsBatch(PropertyConditionPresenter presenter) {
			OnCreateSearchSetsBatchRequested?.Invoke(presenter);
		}

		private void DispatchOnPropertyConditionFlagsChanged() {
			OnPropertyConditionFlagsChanged?.Invoke();
		}

		private void DispatchOnInteracted() {
			OnInteracted?.Invoke();
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list) {
			baseList.GetActiveGesturesBlockers(list);
			if (IsViewExist) {
				View.GetActiveGesturesBlockers(list);
			}
		}

		public RectTransform GetActiveDragableArea() {
			if (IsViewExist) {
				return View.DragArea;
			}
			return null;
		}

		public RectTransform GetActiveViewArea() {
			if (IsViewExist) {
				return View.RectTransform;
			}
			return null;
		}

		public void ForceRefreshView() {
			RefreshView();
		}

		public void AddCloneOfForeignPresenter(
			IConditionLikeItemPresenter foreignPresenter,
			LogicalOP logical = LogicalOP.AND,
			bool isLogicalNot = false,
			bool instantRefresh = false) {
			baseList.AddCloneOfForeignPresenter(foreignPresenter, logical, isLogicalNot, instantRefresh);
		}

		/// <summary>
		/// The clone is built from the list, so it copies the group's contents rather than this
		/// presenter.
		/// </summary>
		public IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner) {
			return cloner.CloneGroup(baseList);
		}

		public void Consume(input2.IReusableData inputData) {
			// The comparison with true also covers a null View. View and list may each consume the
			// same input.
			if (View?.IsActive == true) {
				View.Consume(inputData);
			}
			if (baseList.IsActive) {
				baseList.Consume(inputData);
			}
		}

		public void Fill(input2.Input2Log log) {
			View?.Fill(log);
			baseList.Fill(log);
		}
	}
}
