/*
 * Combines the scope dropdown, a test-selection button and labels that describe the current
 * selection. Refresh passes the scope to the dropdown. For every scope except Everywhere it also
 * fills in the caption, the optional comment, the broken icon and a combined tooltip. Awake wires
 * the button and the dropdown events. A scope picked in the dropdown collapses it before being
 * raised again as OnUserSelectScope.
 */
using System;
using System.Collections.Generic;
using System.Text;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace FindItems {

	public class SearchWithinPicker : MonoBehaviour, IInteractableConsumer {

		[SerializeField] private SearchWithinDropdown dropdown;
		[SerializeField] private Button testSelectionButton;
		[SerializeField] private ZText selectionDescriptionLabel;
		[SerializeField] private ZText otherCountLabel;
		[SerializeField] private Image brokenIcon;
		[SerializeField] private StaticTooltip selectionTooltip;
		[SerializeField] private LayoutElement layoutElement;

		public event Action OnInteracted;
		public event Action OnTestSelection;
		public event Action<SearchWithinScope> OnUserSelectScope;

		/// <summary>
		/// Reported from the layout element's preferred height, not from the live rect.
		/// </summary>
		public float Height => layoutElement.preferredHeight;
		public bool IsActive => dropdown.IsActive;

		private void Awake() {
			testSelectionButton.onClick.AddListener(CallTestSelection);
			dropdown.OnUserSelectedScope += Dropdown_OnUserSelectedScope;
			dropdown.OnInteracted += Dropdown_OnInteracted;
		}

		public void Refresh(
			SearchWithinScope scope,
			string selectionCaption=null,
			string selectionComment=null,
			string brokenSelectionTooltip=null) {
			
			var isEverywhere = scope == SearchWithinScope.Everywhere;
			
			dropdown.Refresh(scope);
			testSelectionButton.gameObject.SetActive(!isEverywhere);

			// In Everywhere scope only the button is hidden; the labels and tooltip keep their
			// previous content.
			if (!isEverywhere) {
				selectionDescriptionLabel.text = selectionCaption;

				var hasComment = !string.IsNullOrEmpty(selectionComment);
				otherCountLabel.gameObject.SetActive(hasComment);
				// The text is set even when the label is hidden.
				otherCountLabel.text = selectionComment;

				var hasBrokenSelectionTooltip = !string.IsNullOrEmpty(brokenSelectionTooltip);
				brokenIcon.gameObject.SetActive(hasBrokenSelectionTooltip);

				// Example: caption Walls, comment +3 and broken text Missing give the tooltip
				// "Walls +3", a newline, then "Missing".
				var tooltip = new StringBuilder();
				tooltip.Append(selectionCaption);
				if (hasComment) {
					tooltip.Append(' ');
					tooltip.Append(selectionComment);
				}
				if (hasBrokenSelectionTooltip) {
					tooltip.Append('\n');
					tooltip.Append(brokenSelectionTooltip);
				}
				selectionTooltip.SetText(tooltip.ToString());
			}

         }

		public void CollapseDropdown() {
			dropdown.Expanded = false;
		}

		private void CallTestSelection() {
			OnTestSelection?.Invoke();
		}

		private void Dropdown_OnUserSelectedScope(SearchWithinScope scope) {
			// The dropdown is closed before the event is raised, so listeners already see it
			// collapsed.
			dropdown.Expanded = false;
			OnUserSelectScope?.Invoke(scope);
		}

		private void Dropdown_OnInteracted() {
			OnInteracted?.Invoke();
		}
		
		public void GetActiveGesturesBlocker(List<RectTransform> list) {
			dropdown.GetActiveGesturesBlockers(list);
		}

		public void Consume(input2.IReusableData inputData) {
			// Input reaches the dropdown only while it is expanded.
			if (dropdown.IsActive) {
				dropdown.Consume(inputData);
			}
		}

		public void Fill(input2.Input2Log log) {
			dropdown.Fill(log);
		}
	}

}
