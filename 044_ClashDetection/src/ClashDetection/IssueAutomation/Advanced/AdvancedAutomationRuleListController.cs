/*
 * Keeps the ordered list of rule controllers for the advanced automation editor. It rebuilds them
 * from data, adds a rule with default data when the add button is clicked, and removes rules on
 * their own request. Drag reorders are applied on request from a gesture handler that works on the
 * same list. Removing or reordering rules reindexes every remaining rule, so its index-based
 * layout and height stay in step. Rule value changes, height changes and list changes are
 * forwarded through separate events, and CollectRuleValues reads the rules back in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvirel.Clashes;
using UnityEngine.UI;
using ViewerData.GUI_5.Common.DragNDrop;

namespace ClashDetection.IssueAutomation.Advanced
{
	public class AdvancedAutomationRuleListController
	{
		private AdvancedAutomationRuleView rulePrefab;
		private IssueAutomationEditContext editContext;
		private Button addRuleBtn;
		private float totalAvailableWidth;
		
		private DragNDropGestureHandler<AdvancedAutomationRuleComponentController> gestureHandler;
		/// <summary>
		/// The gesture handler is given this exact list object. RemoveAllRuleControllers clears it
		/// in place rather than replacing it, so both always see the same list.
		/// </summary>
		private List<AdvancedAutomationRuleComponentController> ruleControllers = new List<AdvancedAutomationRuleComponentController>();
		/// <summary>
		/// Lookup by rule Id, used by removal. Ids are separate from list positions, which change
		/// with drags and removals.
		/// </summary>
		private Dictionary<int, AdvancedAutomationRuleComponentController> ruleControllersById = new Dictionary<int, AdvancedAutomationRuleComponentController>();
		private SAdvancedAutomationActionCreateIssue defaultIssueValues;
		
		private bool isViewOnlyMode;

		public event Action OnRuleListChanged;
		public event Action OnRuleValueChanged;
		public event Action OnHeightChanged;

		public IAdvancedGestureHandler GestureHandler => gestureHandler;
		public bool IsEmpty => ruleControllers.Count == 0;

		public IReadOnlyList<AdvancedAutomationRuleComponentController> RuleContollers => ruleControllers;

		public AdvancedAutomationRuleListController(AdvancedAutomationRuleView rulePrefab, IssueAutomationEditContext editContext, DragNDropGestureHandler.Context dragNDropContext, Button addRuleBtn, float totalAvailableWidth)
		{
			this.rulePrefab = rulePrefab;
			this.editContext = editContext;
			this.addRuleBtn = addRuleBtn;
			this.totalAvailableWidth = totalAvailableWidth;

			// View-only mode does not remove this listener; Refresh only sets the button passive.
			addRuleBtn.onClick.AddListener(AddRuleBtn_OnClick);

			gestureHandler = new DragNDropGestureHandler<AdvancedAutomationRuleComponentController>(ruleControllers, dragNDropContext);
			gestureHandler.OnMoveItemByDragRequested += GestureHandler_OnMoveItemByDragRequested;
		}
		
		public void Refresh(List<SAdvancedAutomationRule> ruleList, bool isViewOnly)
		{
			isViewOnlyMode = isViewOnly;
			UIHelperShared.SetPassive(addRuleBtn, isViewOnlyMode);

			RebuildRuleControllers(ruleList);
		}

		public void Clear()
		{
			isViewOnlyMode = false;
			UIHelperShared.SetPassive(addRuleBtn, isViewOnlyMode);
			RebuildRuleControllers(null);
		}

		public void RefreshLocale()
		{
			foreach (var ruleController in ruleControllers)
			{
				ruleController.RefreshLocale();
			}
		}

		public bool CheckAllConditionsAreComplete()
		{
			if(IsEmpty == false)
			{
				return ruleControllers.TrueForAll(x => x.CheckIsConditionComplete());
			}
			
			return true;
		}

		public List<SAdvancedAutomationRule> CollectRuleValues()
		{
			var ruleValues = new List<SAdvancedAutomationRule>();
			
			foreach (var ruleController in ruleControllers)
			{
				var ruleValue = ruleController.CollectValue();
				ruleValues.Add(ruleValue);
			}

			return ruleValues;
		}

		public void SetDefaultIssueValues(SAdvancedAutomationActionCreateIssue defaultIssueValues)
		{
			this.defaultIssueValues = defaultIssueValues;
		}

		#region Rule Handler

		/// <summary>
		/// Rebuilt rules get Ids 1..n in data order, and each one gets its list position as its
		/// index.
		/// </summary>
		private void RebuildRuleControllers(List<SAdvancedAutomationRule> ruleList)
		{
			RemoveAllRuleControllers();

			int ruleCount = ruleList?.Count ?? 0;
			if (ruleCount > 0)
			{
				for (int i = 0; i < ruleCount; i++)
				{
					var ruleData = ruleList[i];
					int ruleId = i + 1;
					
					AddRuleController(ruleId).Refresh(ruleData, isViewOnlyMode, i);
				}
			}
		}
		
		private AdvancedAutomationRuleComponentController AddRuleController(int id)
		{
			var controller = new AdvancedAutomationRuleComponentController(id, rulePrefab, totalAvailableWidth, editContext);
			SubscribeToRuleController(controller);
			
			ruleControllers.Add(controller);
			ruleControllersById.Add(id, controller);
			return controller;
		}

		/// <summary>
		/// Every remaining rule is reindexed, so the rule that moves up to index 0 loses its
		/// "otherwise" label height.
		/// </summary>
		private void RemoveRuleController(int id)
		{
			var controller = ruleControllersById[id];
			UnsubscribeFromRuleController(controller);
			
			controller.Release();
			ruleControllers.Remove(controller);
			ruleControllersById.Remove(id);

			for(int i = 0; i < ruleControllers.Count; i++)
			{
				ruleControllers[i].RefreshIndex(i);
			}
		}
		
		/// <summary>
		/// Each controller is unsubscribed before release so that its events stop reaching this
		/// list.
		/// </summary>
		private void RemoveAllRuleControllers()
		{
			foreach (var controller in ruleControllers)
			{
				UnsubscribeFromRuleController(controller);
				controller.Release();
			}
			
			ruleControllers.Clear();
			ruleControllersById.Clear();
		}

		private void SubscribeToRuleController(AdvancedAutomationRuleComponentController controller)
		{
			controller.OnValueChanged += RuleController_OnValueChanged;
			controller.OnRemoveRequested += RuleController_OnRemoveRequested;
			controller.OnHeightChanged += RuleController_OnHeightChanged;
		}
		
		private void UnsubscribeFromRuleController(AdvancedAutomationRuleComponentController controller)
		{
			controller.OnValueChanged -= RuleController_OnValueChanged;
			controller.OnRemoveRequested -= RuleController_OnRemoveRequested;
			controller.OnHeightChanged -= RuleController_OnHeightChanged;
		}

		private void RuleController_OnValueChanged()
		{
			OnRuleValueChanged?.Invoke();
		}

		private void RuleController_OnRemoveRequested(int id)
		{
			RemoveRuleController(id);
			OnRuleListChanged?.Invoke();
		}
		
		private void RuleController_OnHeightChanged()
		{
			OnHeightChanged?.Invoke();
		}

		/// <summary>
		/// New Ids come from the highest existing Id, not from the count: with Ids 1 and 3 left
		/// after a removal, the next Id is 4, so the Id dictionary never receives a duplicate key.
		/// </summary>
		private void AddRuleBtn_OnClick()
		{
			int maxId = ruleControllers.Count == 0
				? 0
				: ruleControllers.Max(x => x.Id);
			
			maxId++;
			var index = ruleControllers.Count;
			var ruleData = AdvancedAutomationDefaults.GetRuleData(maxId, defaultIssueValues);
			AddRuleController(maxId).Refresh(ruleData, isViewOnlyMode, index);
			OnRuleListChanged?.Invoke();
		}

		/// <summary>
		/// The item is removed first, so IndexOf sees the shortened list. Example: dragging A below
		/// C in [A, B, C] removes A to give [B, C], C is at 1, +1 gives 2, and the result is [B, C,
		/// A].
		/// </summary>
		private void GestureHandler_OnMoveItemByDragRequested(AdvancedAutomationRuleComponentController item, AdvancedAutomationRuleComponentController target, bool isPreferBelowTarget)
		{
			ruleControllers.Remove(item);
			int newIndex = ruleControllers.IndexOf(target);

			if (isPreferBelowTarget)
			{
				newIndex++;
			}

			// Clamping covers a target not found in the list: IndexOf gives -1, which becomes 0
			// after the clamp, or 0 after the below increment.
			if (newIndex < 0)
			{
				newIndex = 0;
			}
			else if (newIndex > ruleControllers.Count)
			{
				newIndex = ruleControllers.Count;
			}
			
			ruleControllers.Insert(newIndex, item);

			for (int i = 0; i < ruleControllers.Count; i++)
			{
				ruleControllers[i].RefreshIndex(i);
			}
			
			OnRuleListChanged?.Invoke();
		}
		
		#endregion
	}
}
