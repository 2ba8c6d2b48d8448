/*
 * Runs the deadline filter's header and date dropdown: it spawns both from prefabs on Activate,
 * mirrors an externally supplied date rule into their captions and toggle state, and recycles them
 * on Deactivate. User actions (picking a rule, an invalid rule, clearing, closing, expanding) are
 * not applied here; they are raised as events, and the owner is expected to answer by calling
 * RefreshSelection. The stored selectedRule lives on across activations, so a rule set while
 * inactive shows up on the next Activate. An Esc hotkey, registered once in the constructor,
 * collapses the dropdown through the Consume and Fill input-consumer calls.
 */
using Date.Filter;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;

namespace ClashDetection
{
	/// <summary>
	/// Both prefabs are kept for the presenter's lifetime, while header and dropdown hold the
	/// spawned instances and are null whenever the filter is inactive.
	/// </summary>
	public class DeadlineFilterPresenter :
		IDateFilterPresenter,
		input2.IToggleConsumer

	{
		public string Title => aux.UserText.Filters_Deadline;

		public event Action<IDateFilterRule> OnChangeSelectionRequested;
		public event Action OnInvalidSelectionRequested;
		public event Action OnSelectionCompleted;
		public event Action OnClearSelectionRequested;
		public event Action OnDeactivateRequested;
		public event Action OnInteracted;

		private readonly FilterDropdownHeader headerPrefab;
		private FilterDropdownHeader header;
		private readonly DateFilterDropdown dropdownPrefab;
		private DateFilterDropdown dropdown;
		/// <summary>
		/// Holds one Esc trigger, added in the constructor; Consume and Fill both read this list.
		/// </summary>
		private readonly List<input2.TriggerData> triggers = new();

		public DeadlineFilterPresenter(FilterDropdownHeader headerPrefab, DateFilterDropdown dropdownPrefab)
		{
			this.headerPrefab = headerPrefab;
			this.dropdownPrefab = dropdownPrefab;
			InitHotkeys();
		}

		#region ui
		public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
		{
			// Acts only when neither view exists, so a second Activate without a Deactivate spawns
			// nothing new.
			if (header == null && dropdown == null)
			{
				header = headerPrefab.Spawn(headerHolder);
				dropdown = dropdownPrefab.Spawn(dropdownHolder);
				dropdown.SetRuleSet(true);
				header.SetCloseFilterAvailable(true);

				// Captions and toggle state are filled before Subscribe, from whatever
				// selectedRule was stored earlier.
				RefreshHeaderToggleState();
				RefreshTitleCaption();
				RefreshSelectionCaption();

				Subscribe();
			}
		}

		public void RefreshLocale()
		{
			RefreshTitleCaption();
			RefreshSelectionCaption();
		}

		#endregion

		#region core api

		private IDateFilterRule selectedRule;
		/// <summary>
		/// Stores the rule even while inactive; the view calls below skip themselves when header or
		/// dropdown is null. updateSelectionUI is only passed on to the dropdown.
		/// </summary>
		public void RefreshSelection(IDateFilterRule dateFilterRule, bool updateSelectionUI = true)
		{
			selectedRule = dateFilterRule;

			RefreshSelectionCaption();
			RefreshHeaderToggleState();
			if (dropdown != null)
			{
				dropdown.RefreshSelection(dateFilterRule, updateSelectionUI);
			}
		}

		public void Deactivate()
		{
			// Runs only when both views exist, which mirrors the guard in Activate.
			if (header != null && dropdown != null)
			{
				Unsubscribe();

				header.Recycle(true);
				header = null;

				// Clears the dropdown's selection before recycling, matching what a collapse does
				// in Dropdown_OnExpandedChanged.
				dropdown.RefreshSelection(null);
				dropdown.Recycle(true);
				dropdown = null;
			}
		}

		#endregion

		private void RefreshTitleCaption()
		{
			if (header != null) header.SetTitle(Title);
		}

		private void RefreshSelectionCaption()
		{
			if (header != null)
			{
				string caption = GetSelectionCaption();
				header.SetValueCaption(caption);
			}
		}

		private void RefreshHeaderToggleState()
		{
			if (header != null)
			{
				// The header stays toggled while the dropdown is open or while any rule is
				// selected, even one whose From and To are both null.
				bool isActive = (dropdown != null && dropdown.Expanded) || selectedRule != null;
				header.SetToggled(isActive);
			}
		}

		/// <summary>
		/// A null rule gives the All caption. The To date is moved back one day, so a To of the
		/// 15th is shown as the 14th. With only To set, the caption reads "until X"; with only
		/// From, "X and after"; with both, "between X and Y"; with neither, the not-set text.
		/// </summary>
		private string GetSelectionCaption()
		{
			if (selectedRule == null)
			{
				return aux.UserText.All;
			}

			DateTime? fromDate = selectedRule.From?.DateForMatching;
			DateTime? toDate = selectedRule.To?.DateForMatching.AddDays(-1);

			if (!fromDate.HasValue && !toDate.HasValue)
			{
				return aux.UserText.Filters_Deadline_NotSet;
			}
			if (!fromDate.HasValue)
			{
				string stringDate = DateFilterDateTimeFormatter.ToFilterViewDateString(toDate.Value);
				return string.Format(aux.UserText.Filters_Deadline_UntilXFormat, stringDate);
			}
			if (!toDate.HasValue)
			{
				string stringDate = DateFilterDateTimeFormatter.ToFilterViewDateString(fromDate.Value);
				return string.Format(aux.UserText.Filters_Deadline_XAndAfterFormat, stringDate);
			}

			string fromDateStr = DateFilterDateTimeFormatter.ToFilterViewDateString(fromDate.Value);
			string toDateStr = DateFilterDateTimeFormatter.ToFilterViewDateString(toDate.Value);
			return string.Format(aux.UserText.Filters_Deadline_BetweenXYFormat, fromDateStr, toDateStr);
		}

		private void RefreshDropdownPosition()
		{
			// Positions the dropdown while it is at its maximum height, so the placement takes the
			// tallest size into account, then shrinks it to its preferred height.
			dropdown.RefreshHeight(dropdown.maxPossibleHeight);
			DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdown.RectTransform, header.RectTransform);
			dropdown.RefreshHeight(dropdown.MainViewPreferredHeight);
		}

		/// <summary>
		/// Every handler added here is removed in Unsubscribe; the two lists must stay paired so a
		/// recycled view does not keep calling this presenter.
		/// </summary>
		private void Subscribe()
		{
			header.OnCloseFilterClick += Header_OnCloseFilterClick;
			header.OnToggleExpandedClick += Header_OnToggleExpandedClick;

			dropdown.OnClearClick += Dropdown_OnClearClick;
			dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
			dropdown.OnUserSelectedRule += Dropdown_OnUserSelectedRule;
			dropdown.OnUserSelectedInvalidRule += Dropdown_OnUserSelectedInvalidRule;
		}

		private void Unsubscribe()
		{
			header.OnCloseFilterClick -= Header_OnCloseFilterClick;
			header.OnToggleExpandedClick -= Header_OnToggleExpandedClick;

			dropdown.OnClearClick -= Dropdown_OnClearClick;
			dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
			dropdown.OnUserSelectedRule -= Dropdown_OnUserSelectedRule;
			dropdown.OnUserSelectedInvalidRule -= Dropdown_OnUserSelectedInvalidRule;
		}

		private void Dropdown_OnUserSelectedInvalidRule()
		{
			OnInvalidSelectionRequested?.Invoke();
		}

		/// <summary>
		/// Only forwards the rule; selectedRule changes when the owner calls RefreshSelection.
		/// </summary>
		private void Dropdown_OnUserSelectedRule(IDateFilterRule rule)
		{
			OnChangeSelectionRequested?.Invoke(rule);
		}

		private void Dropdown_OnExpandedChanged()
		{
			RefreshHeaderToggleState();

			// On open, the dropdown is loaded with the stored rule and repositioned. On close, its
			// selection is cleared and OnSelectionCompleted is raised.
			if (dropdown.Expanded)
			{
				dropdown.RefreshSelection(selectedRule);
				RefreshDropdownPosition();
				OnInteracted?.Invoke();
			}
			else
			{
				dropdown.RefreshSelection(null);
				OnSelectionCompleted?.Invoke();
			}
		}

		private void Header_OnToggleExpandedClick()
		{
			// Only flips the flag; the follow-up work lives in Dropdown_OnExpandedChanged.
			dropdown.Expanded = !dropdown.Expanded;
		}

		private void Header_OnCloseFilterClick()
		{
			OnDeactivateRequested?.Invoke();
		}

		private void Dropdown_OnClearClick()
		{
			OnClearSelectionRequested?.Invoke();
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			dropdown?.GetActiveGesturesBlockers(list);
		}

		#region IInteractableConsumer
		/// <summary>
		/// True only while the dropdown exists and is expanded.
		/// </summary>
		public bool IsActive => dropdown != null && dropdown.Expanded;

		private void InitHotkeys()
		{
			triggers.Add(new input2.TriggerData(
				name: "Esc",
				callback: HandleEscapeHotkey,
				new input2.HotKeyConfig(KeyCode.Escape)));
		}

		private void HandleEscapeHotkey()
		{
			dropdown.Expanded = false;
		}
		#endregion

		#region IConsumer

		public void Consume(input2.IReusableData inputData)
		{
			// Matches the incoming input against the Esc trigger in triggers.
			input2.Strategy.Consume(inputData, triggers);
		}


		public void Fill(input2.Input2Log log)
		{
			log.Add("Deadline filter");
			UIHelperShared.Fill(log, triggers, true);
		}
		#endregion
	}
}
