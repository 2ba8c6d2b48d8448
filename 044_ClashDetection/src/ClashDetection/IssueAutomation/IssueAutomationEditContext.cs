/*
 * Builds one edit controller for each editor view of the popup and keeps at most one of them as
 * the current editing session. Each Open method opens its controller and then makes it current,
 * which collapses the previously current controller if it is a different one; its collapse reports
 * a cancel to its own callback. CancelEditIfAny collapses the current controller without replacing
 * it. Input goes only to the current controller and only while it is active. IsActive and Fill
 * cover every controller.
 */
using System.Collections.Generic;
using System.Linq;
using Date;
using info;
using Evvirel.Clashes;
using static vim.Marker;
using vim;
using ClashDetection.IssueAutomation.Advanced;
using input2;
using UnityEngine;

namespace ClashDetection.IssueAutomation
{
	public class IssueAutomationEditContext : IToggleConsumer
	{
		/// <summary>
		/// The controller whose dropdown was opened last and not yet replaced or cancelled; input
		/// is routed only to it.
		/// </summary>
		private IEditController currentEditController;

		private StampEditController StampEditController { get; }

		private CustomTypeEditController CustomTypeEditController { get; }

		private PriorityEditController PriorityEditController { get; }

		private DeadlineEditController DeadlineEditController { get; }

		private AssigneeEditController AssigneeEditController { get; }

		private WatchersEditController WatchersEditController { get; }

		private TagsEditController TagsEditController { get; }

		private SearchSetsEditController SearchSetsEditController { get; }

		private ConditionTypeEditController ConditionTypeEditController { get; }

		private ActionTypeEditController ActionTypeEditController { get; }

		/// <summary>
		/// Every controller, in construction order, used for IsActive and for the log's order.
		/// </summary>
		private IEnumerable<IEditController> editControllers { get; }

		/// <summary>
		/// Each controller subscribes to its view's events when it is constructed, so each view is
		/// bound to exactly one controller here.
		/// </summary>
		public IssueAutomationEditContext(IssueAutomationPopup.EditorViews editorViews)
		{
			List<IEditController> list = new();

			StampEditController = new StampEditController(editorViews.stampPicker, editorViews.dropdownItemStamp);
			list.Add(StampEditController);
			CustomTypeEditController = new CustomTypeEditController(editorViews.customTypePicker, editorViews.dropdownItemCustomType);
			list.Add(CustomTypeEditController);
			PriorityEditController = new PriorityEditController(editorViews.priorityPicker);
			list.Add(PriorityEditController);
			DeadlineEditController = new DeadlineEditController(editorViews.deadlinePicker);
			list.Add(DeadlineEditController);
			AssigneeEditController = new AssigneeEditController(editorViews.dynamicDropdown);
			list.Add(AssigneeEditController);
			WatchersEditController = new WatchersEditController(editorViews.watchersPicker, editorViews.watcherDropdownItem);
			list.Add(WatchersEditController);
			TagsEditController = new TagsEditController(editorViews.tagsPicker);
			list.Add(TagsEditController);
            SearchSetsEditController = new SearchSetsEditController(editorViews.searchSetsPicker);
            list.Add(SearchSetsEditController);

			ConditionTypeEditController = new ConditionTypeEditController(editorViews.conditionTypePicker);
			list.Add(ConditionTypeEditController);

			ActionTypeEditController = new ActionTypeEditController(editorViews.actionTypePicker);
			list.Add(ActionTypeEditController);

			editControllers = list;
		}

		/// <summary>
		/// The new controller opens before the old one is collapsed. If the same controller is
		/// reopened, it is not collapsed, and OpenEdit overwrites its callback, so the earlier
		/// callback is never invoked.
		/// </summary>
		public void OpenStampEdit(List<StampSelectableData> selectableStamps, StampSelectableData currentStamp, RectTransform openBtnTransform, System.Action<bool, StampSelectableData> callback, bool canSelectNone)
		{
			StampEditController.OpenEdit(selectableStamps, currentStamp, openBtnTransform, callback, canSelectNone);
			SetCurrentController(StampEditController);
		}

		public void OpenCustomTypeEdit(bool isInherited, RectTransform openBtnTransform, System.Action<bool, string> callback)
		{
			// Only the names of the custom types are passed, in the order the helper sorts them.
			List<string> list = CustomStatusHelper.GetSortedListOfCustomTypes().Select(ct => ct.Name).ToList();
			CustomTypeEditController.OpenEdit(list, isInherited, openBtnTransform, callback);
			SetCurrentController(CustomTypeEditController);
		}

		public void OpenPriorityEdit(RefNullable<PriorityEnum> currentPriority, RectTransform openBtnTransform, System.Action<bool, RefNullable<PriorityEnum>> callback, bool canSelectNone)
		{
			PriorityEditController.OpenEdit(currentPriority, openBtnTransform, callback, canSelectNone);
			SetCurrentController(PriorityEditController);
		}

		public void OpenDeadlineEdit(DerivativeDateData currentDeadline, RectTransform openBtnTransform, System.Action<bool, DerivativeDateData> callback, bool canSelectNone)
		{
			DeadlineEditController.OpenEdit(currentDeadline, openBtnTransform, callback, canSelectNone);
			SetCurrentController(DeadlineEditController);
		}

		public void OpenAssigneeEdit(List<UserSelectableData> selectableAssignees, UserSelectableData currentAssignee, RectTransform openBtnTransform, System.Action<bool, UserSelectableData> callback, bool canSelectNone)
		{
			AssigneeEditController.OpenEdit(selectableAssignees, currentAssignee, openBtnTransform, callback, canSelectNone);
			SetCurrentController(AssigneeEditController);
		}

		public void OpenWatchersEdit(List<UserSelectableData> selectableUsers, List<UserSelectableData> selectedUsers, RectTransform openBtnTransform, System.Action<bool, HashSet<UserSelectableData>> callback, bool canSelectNone)
		{
			WatchersEditController.OpenEdit(selectableUsers, selectedUsers, openBtnTransform, callback, canSelectNone);
			SetCurrentController(WatchersEditController);
		}

		public void OpenTagsEdit(List<string> allTags, List<string> selectedTags, RectTransform openBtnTransform, System.Action<bool, List<string>> callback, bool canSelectNone)
		{
			TagsEditController.OpenEdit(allTags, selectedTags, openBtnTransform, callback, canSelectNone);
			SetCurrentController(TagsEditController);
		}

		public void OpenSearchSetsEdit(List<MarkerSearchSet> allSets, List<SSearchSetRef> selectedSets, RectTransform openBtnTransform, System.Action<bool, List<MarkerSearchSet>> callback)
		{
			SearchSetsEditController.OpenEdit(allSets, selectedSets, openBtnTransform, callback);
			SetCurrentController(SearchSetsEditController);
		}

		public void OpenConditionTypeEdit(RectTransform openBtnTransform, System.Action<bool, SAdvancedAutomationConditionEnum> callback)
		{
			ConditionTypeEditController.OpenEdit(openBtnTransform, callback);
			SetCurrentController(ConditionTypeEditController);
		}

		public void OpenActionTypeEdit(RectTransform openBtnTransform, System.Action<bool, AdvancedAutomationActionType> callback)
		{
			ActionTypeEditController.OpenEdit(openBtnTransform, callback);
			SetCurrentController(ActionTypeEditController);
		}

		/// <summary>
		/// Passing null collapses the current controller, whose callback then normally reports
		/// false, and leaves no current controller.
		/// </summary>
		public void CancelEditIfAny()
		{
			SetCurrentController(null);
		}

		private void SetCurrentController(IEditController editController)
		{
			// For example, with the priority edit current, opening tags collapses priority first;
			// reopening priority skips the collapse because it is the same instance.
			if (currentEditController != null && currentEditController != editController)
			{
				currentEditController.CollapseDropdown();
				currentEditController = null;
			}
			currentEditController = editController;
		}

		/// <summary>
		/// True if any controller is active, not only the current one, so a dropdown still closing
		/// counts.
		/// </summary>
		public bool IsActive { get => editControllers.Any(x => x.IsActive); }
		public void Consume(IReusableData inputData)
		{
			// A current controller whose view is no longer active receives no input.
			if (currentEditController != null && currentEditController.IsActive)
			{
				currentEditController.Consume(inputData);
			}
		}

		public void Fill(Input2Log log)
		{
			log.Add("Issue Automation Edit Context");
			// Indents the log one tab for the controller entries and removes the tab afterwards so
			// later entries align.
			log.AddTab();
			foreach (IEditController editController in editControllers)
			{
				editController.Fill(log);
			}
			log.RemoveTab();
		}
	}
}
