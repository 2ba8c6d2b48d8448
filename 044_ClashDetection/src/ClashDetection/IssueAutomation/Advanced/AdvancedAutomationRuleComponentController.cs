/*
 * Presents one advanced automation rule: a title, an ordered list of conditions and one action,
 * each handled by its own sub-controller, with this controller working out the rule's height and
 * layout. Refresh and Clear rebuild the sub-controllers from rule data. While a view is bound,
 * SubscribeForView hands each sub-controller its part of the view, and UnsubscribeFromView takes
 * those parts back. Sub-controller events come back here: condition add, remove, edit or expand,
 * and action height changes, each recompute only the affected cached height estimate. Value
 * changes bubble up through OnValueChanged, and CollectValue reassembles the edited rule from the
 * sub-controllers' current values.
 */
using Evvirel.Clashes;
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;
using ViewerData.GUI_5.Common.DragNDrop;

namespace ClashDetection.IssueAutomation.Advanced
{
	public class AdvancedAutomationRuleComponentController : Presenter<AdvancedAutomationRuleView>, IDrawableCustomHeight, IDragNDropItem
	{
		/// <summary>
		/// Upper bound used only to derive the flag passed to each condition's Refresh; adding is
		/// not blocked here, so the limit is enforced only through what that flag does in the
		/// condition controllers.
		/// </summary>
		private const int MaxConditionCount = 2;

		private IssueAutomationEditContext editContext;
		/// <summary>
		/// List order is display order: InsertConditionControllerAt uses the same index for the
		/// list slot and the spawned view's sibling index.
		/// </summary>
		private List<AdvancedAutomationConditionComponentController> conditionControllers = new List<AdvancedAutomationConditionComponentController>();

		private AdvancedAutomationRuleView rulePrefab;
		private AdvancedAutomationActionComponentController actionController;
		private AdvancedAutomationRuleTitleController titleController;

		private float totalAvailableWidth;
		private bool isViewOnlyMode;
		/// <summary>
		/// Position of the rule in the list; -1 until the first Refresh. Any index above 0 adds the
		/// "otherwise" label height.
		/// </summary>
		private int index = -1;

		/// <summary>
		/// Cached height parts for the index label, the conditions and the action. A negative value
		/// means not yet computed, and RefreshHeightByComponents then recomputes that part even
		/// when its flag is false.
		/// </summary>
		private float estimateHeightIndex = -1;
		private float estimateHeightConditions = -1;
		private float estimateHeightAction = -1;

		public event Action OnValueChanged;
		public event Action OnHeightChanged;
		public event Action<int> OnRemoveRequested;

		public int Id { get; }
		public float height { get; private set; }
		
		
		/// <summary>
		/// Only the title and action sub-controllers are created here; condition controllers appear
		/// on Refresh, and height starts at the prefab's defaultHeight.
		/// </summary>
		public AdvancedAutomationRuleComponentController(int id, AdvancedAutomationRuleView prefab, float totalAvailableWidth, IssueAutomationEditContext editContext) : base(prefab)
		{
			Id = id;
			this.totalAvailableWidth = totalAvailableWidth;
			this.editContext = editContext;

			rulePrefab = prefab;
			height = rulePrefab.defaultHeight;

			actionController = new AdvancedAutomationActionComponentController();
			titleController = new AdvancedAutomationRuleTitleController(id);

			titleController.OnValueChanged += TitleController_OnValueChanged;
			actionController.OnValueChanged += ActionController_OnValueChanged;
			actionController.OnSwitchTypeRequested += ActionController_OnSwitchTypeRequested;
			actionController.OnHeightUpdateRequired += ActionController_OnHeightUpdateRequired;
		}

		/// <summary>
		/// Order matters: conditions and action must hold their new data before RefreshHeight
		/// estimates them. RefreshHeight lays out only when the height changes, hence the explicit
		/// layout call afterwards.
		/// </summary>
		public void Refresh(SAdvancedAutomationRule data, bool isViewOnly, int index)
		{
			this.index = index;
			isViewOnlyMode = isViewOnly;

			titleController.Refresh(data.Title, isViewOnly);
			RebuildConditionControllers(data.Conditions);
			actionController.Refresh(data.Action, isViewOnly, AdvancedAutomationActionComponentController.Role.ConditionalAction);
			RefreshHeight();
			// Lays out the condition views the rebuild spawned, also when the total height is unchanged.
			RefreshViewLayout();
			RefreshView();
		}

		/// <summary>
		/// Called after removals or reorders. Only the index-based part is re-estimated, so moving
		/// a rule from index 0 to 1 adds otherwiseTotalHeight and raises OnHeightChanged.
		/// </summary>
		public void RefreshIndex(int index)
		{
			this.index = index;
			RefreshHeightByComponents(true, false, false);

			if (View != null)
			{
				View.RefreshIndexBasedViews(index);
			}
		}

		/// <summary>
		/// Resets height to defaultHeight but leaves the cached estimates as they were; the next
		/// RefreshHeightByComponents reuses any part whose flag is false.
		/// </summary>
		public void Clear()
		{
			isViewOnlyMode = false;
			titleController.Clear();
			RebuildConditionControllers(null);
			actionController.Clear();
			height = rulePrefab.defaultHeight;
		}

		private void ActionController_OnHeightUpdateRequired()
		{
			RefreshHeightByComponents(false, false, true);
		}

		private void RefreshHeight()
		{
			RefreshHeightByComponents(true, true, true);
		}

		/// <summary>
		/// Each flag forces one part to be recomputed; unflagged parts keep their cached value
		/// unless it is still negative.
		/// </summary>
		private void RefreshHeightByComponents(bool byIndex, bool byCondition, bool byAction)
		{
			var prevHeight = height;

			if (byIndex || estimateHeightIndex < 0)
			{
				estimateHeightIndex = rulePrefab.GetEstimateIndexBasedViewHeight(index);
			}
			
			if (byCondition || estimateHeightConditions < 0)
			{
				estimateHeightConditions = 0;
				
				var widthConditions = rulePrefab.GetFreeWidthForCondition(totalAvailableWidth);
				
				foreach (var conditionController in conditionControllers)
				{
					estimateHeightConditions += conditionController.GetEstimateHeight(widthConditions, rulePrefab.conditionPrefab);
				}
			}

			if (byAction || estimateHeightAction < 0)
			{
				var widthActions = rulePrefab.GetFreeWidthForAction(totalAvailableWidth);
				
				estimateHeightAction = actionController.GetEstimateHeight(widthActions, rulePrefab.actionView);
			}

			// Example: staticHeight 60, index 1 with otherwiseTotalHeight 20, two conditions
			// estimated at 40 each, action 50 gives 60 + 20 + 80 + 50 = 210.
			height = rulePrefab.staticHeight + estimateHeightIndex + estimateHeightConditions + estimateHeightAction;

			// Layout and the OnHeightChanged notification happen only on a real change, so
			// repeated refreshes with the same content do nothing visible.
			if (height != prevHeight)
			{
				RefreshViewLayout();
				OnHeightChanged?.Invoke();
			}
		}

		/// <summary>
		/// Stacks condition views top-down using the heights stored by the last GetEstimateHeight
		/// call, so an estimate pass must run before this one.
		/// </summary>
		private void RefreshViewLayout()
		{
			if (View != null)
			{
				View.holder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
				View.RefreshLayout(estimateHeightIndex, estimateHeightConditions, estimateHeightAction);
				
				// Running offset: with condition heights 40 and 55, the views get y = 0 and y =
				// 40.
				float y = 0;

				foreach (var conditionController in conditionControllers)
				{
					float conditionHeight = conditionController.LastEstimateHeight;
					conditionController.SetViewLayout(y, conditionHeight);
					y += conditionHeight;
				}
			}
		}

		protected override void RefreshView()
		{
			if (IsViewExist)
			{
				titleController.RefreshView();

				foreach (var conditionController in conditionControllers)
				{
					conditionController.RefreshView();
				}
				
				actionController.RefreshView();

				View.RefreshIndexBasedViews(index);
				View.holder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
			}
		}

		/// <summary>
		/// Spawns one condition view per existing controller, in list order, and passes the width
		/// on before any layout, because the spawned views take their width from it.
		/// </summary>
		protected override void SubscribeForView()
		{
			View.SetTotalAvailableWidth(totalAvailableWidth);

			titleController.SetView(View);
			
			
			for (int ci = 0; ci < conditionControllers.Count; ci++)
			{
				var conditionController = conditionControllers[ci];
				var conditionView = View.SpawnConditionView(ci);
				conditionController.SetView(conditionView, editContext);
			}

			actionController.SetView(View.actionView, editContext);
			RefreshViewLayout();

			View.OnRemoveRuleRequested += View_OnRemoveRuleRequested;
		}

		protected override void UnsubscribeFromView()
		{
			titleController.ReleaseView();
			
			foreach (var conditionController in conditionControllers)
			{
				conditionController.ReleaseView();
			}

			actionController.ReleaseView();

			View.OnRemoveRuleRequested -= View_OnRemoveRuleRequested;
		}
		
		public void RefreshLocale()
		{
			RefreshView();
		}
		
		/// <summary>
		/// An empty condition list counts as complete.
		/// </summary>
		public bool CheckIsConditionComplete()
		{
			return conditionControllers.TrueForAll(x => x.CheckIsConditionComplete());
		}

		/// <summary>
		/// Builds a fresh rule from the sub-controllers' current values; condition order follows
		/// the list order.
		/// </summary>
		public SAdvancedAutomationRule CollectValue()
		{
			var conditions = new List<SAdvancedAutomationCondition>();
			
			foreach (var conditionController in conditionControllers)
			{
				conditions.Add(conditionController.Value);
			}

			var ruleData = new SAdvancedAutomationRule
			{
				Action = actionController.Value,
				Conditions = conditions,
				Title = titleController.Value,
			};
			
			return ruleData;
		}
		
		private void TitleController_OnValueChanged()
		{
			OnValueChanged?.Invoke();
		}

		#region Condition Handler

		/// <summary>
		/// Existing controllers are unsubscribed first so that events from discarded controllers no
		/// longer reach this rule. A null or empty list leaves the rule with no conditions.
		/// </summary>
		private void RebuildConditionControllers(List<SAdvancedAutomationCondition> conditionDatas)
		{
			foreach (var controller in conditionControllers)
			{
				UnsubscribeFromConditionController(controller);

				if (IsViewExist)
				{
					controller.ReleaseView();
				}
			}
			
			conditionControllers.Clear();

			int conditionCount = conditionDatas?.Count ?? 0;
			if (conditionCount > 0)
			{
				// With MaxConditionCount 2, a single condition gets true and two or more get
				// false.
				var isNextButtonPassive = conditionCount < MaxConditionCount;
				
				for (int ci = 0; ci < conditionCount; ci++)
				{
					var conditionData = conditionDatas[ci];
					InsertConditionControllerAt(ci).Refresh(conditionData, isNextButtonPassive, isViewOnlyMode);
				}
			}
		}
		
		/// <summary>
		/// The view is spawned only when one is bound; otherwise SubscribeForView spawns it later.
		/// </summary>
		private AdvancedAutomationConditionComponentController InsertConditionControllerAt(int index)
		{
			var controller = new AdvancedAutomationConditionComponentController(index);
			SubscribeToConditionController(controller);
			
			conditionControllers.Insert(index, controller);

			if (IsViewExist)
			{
				var conditionView = View.SpawnConditionView(index);
				controller.SetView(conditionView, editContext);
			}
			
			return controller;
		}

		private void RemoveConditionControllerAt(int index)
		{
			var controller = conditionControllers[index];
			UnsubscribeFromConditionController(controller);
				
			controller.ReleaseView();
			conditionControllers.RemoveAt(index);
		}
		
		private void SubscribeToConditionController(AdvancedAutomationConditionComponentController controller)
		{
			controller.OnAddConditionRequested += ConditionController_OnAddConditionRequested;
			controller.OnRemoveConditionRequested += ConditionController_OnRemoveConditionRequested;
			controller.OnValueChanged += ConditionController_OnValueChanged;
			controller.OnExpandedChanged += ConditionController_OnExpandedChanged;
		}
		
		private void UnsubscribeFromConditionController(AdvancedAutomationConditionComponentController controller)
		{
			controller.OnAddConditionRequested -= ConditionController_OnAddConditionRequested;
			controller.OnRemoveConditionRequested -= ConditionController_OnRemoveConditionRequested;
			controller.OnValueChanged -= ConditionController_OnValueChanged;
			controller.OnExpandedChanged -= ConditionController_OnExpandedChanged;
		}

		/// <summary>
		/// The requesting index is clamped, then incremented so the new condition lands right after
		/// the requester; with one condition and a request from index 5, the clamp gives 0 and the
		/// insert goes to 1.
		/// </summary>
		private void ConditionController_OnAddConditionRequested(int index)
		{
			index = ValidateConditionIndex(index);
			index++;

			// Computed for the count after the insert: one existing condition gives 1 + 1 < 2,
			// false, for every condition including the new one.
			var nextButtonPassive = conditionControllers.Count + 1 < MaxConditionCount;
			
			foreach (var conditionController in conditionControllers)
			{
				conditionController.Refresh(conditionController.Value, nextButtonPassive, isViewOnlyMode);
			}
			
			// New conditions always start from the default data built with the Or operator.
			var newCondition = AdvancedAutomationDefaults.GetConditionData(SLogicalOPEnum.Or);
			InsertConditionControllerAt(index).Refresh(newCondition, nextButtonPassive, isViewOnlyMode);
			
			RefreshHeightByComponents(false, true, false);
			OnValueChanged?.Invoke();
		}

		/// <summary>
		/// On an empty list nothing is removed, but the remaining steps still refresh the
		/// conditions, recompute the height and raise OnValueChanged.
		/// </summary>
		private void ConditionController_OnRemoveConditionRequested(int index)
		{
			if (conditionControllers.Count == 0)
			{
				UnityEngine.Debug.LogWarning("Weird call of ConditionController_OnRemoveConditionRequested - no conditions exist");
			}
			else
			{
				index = ValidateConditionIndex(index);
				RemoveConditionControllerAt(index);
			}
			
			// Computed after removal: going from two conditions to one gives 1 < 2, true.
			var nextButtonPassive = conditionControllers.Count < MaxConditionCount;
			
			foreach (var conditionController in conditionControllers)
			{
				conditionController.Refresh(conditionController.Value, nextButtonPassive, isViewOnlyMode);
			}

			RefreshHeightByComponents(false, true, false);
			OnValueChanged?.Invoke();
		}

		private void ConditionController_OnValueChanged()
		{
			RefreshHeightByComponents(false, true, false);
			OnValueChanged?.Invoke();
		}

		private void ConditionController_OnExpandedChanged()
		{
			RefreshHeightByComponents(false, true, false);
		}

		/// <summary>
		/// Clamps into 0..Count-1. On an empty list, a negative index becomes 0 and a non-negative
		/// one becomes -1, which the add handler then increments to 0.
		/// </summary>
		private int ValidateConditionIndex(int index)
		{
			if (index < 0)
			{
				index = 0;
			}
			else if (index > conditionControllers.Count - 1)
			{
				index = conditionControllers.Count - 1;
			}
			
			return index;
		}
		
		#endregion

		#region Action Handler

		private void RefreshAction(SAdvancedAutomationAction data)
		{
			actionController.Refresh(data, isViewOnlyMode, AdvancedAutomationActionComponentController.Role.ConditionalAction);
		}

		private void ActionController_OnValueChanged()
		{
			OnValueChanged?.Invoke();
		}

		/// <summary>
		/// Rebuilds the action from default data of the chosen type. An unsupported type is only
		/// logged, yet OnValueChanged is still raised.
		/// </summary>
		private void ActionController_OnSwitchTypeRequested(AdvancedAutomationActionType actionType)
		{
			if(actionType == AdvancedAutomationActionType.Empty)
			{
				RefreshAction(AdvancedAutomationDefaults.GetEmptyActionData());
			}
			else if(actionType == AdvancedAutomationActionType.CreateIssue)
			{
				RefreshAction(AdvancedAutomationDefaults.GetCreateIssueActionData());
			}
			else
			{
				UnityEngine.Debug.LogErrorFormat("Unsupported advanced automation action type: {0}", actionType);
			}
			
			OnValueChanged?.Invoke();
		}

		#endregion

		#region Drag and Drop

		/// <summary>
		/// Returns null in view-only mode or while no view is bound; otherwise the view's drag
		/// handle, or its holder for the drop target below.
		/// </summary>
		public RectTransform GetActiveDragableRT()
		{
			return isViewOnlyMode || IsViewExist == false ? null : View.dragElement;
		}

		public RectTransform GetActiveDropTargetRT()
		{
			return isViewOnlyMode || IsViewExist == false ? null : View.holder;
		}

		#endregion
		
		private void View_OnRemoveRuleRequested()
		{
			OnRemoveRequested?.Invoke(Id);
		}
	}
}
