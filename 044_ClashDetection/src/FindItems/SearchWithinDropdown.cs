/*
 * A Unity dropdown for choosing the search scope: Everywhere, CustomSelection or SearchSet. Awake
 * registers the three buttons in a SmartHoverActionList, and each one raises OnUserSelectedScope
 * with its scope. Refresh shows the current scope in the label and renames the search set button.
 * The Expanded setter positions the list, raises OnInteracted when it opens, resets the hover
 * selection when it closes, and moves the underline depending on which way the list opened.
 */
using System;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace FindItems {
	public class SearchWithinDropdown : DropdownWithCanvas, IInteractableConsumer {

		[SerializeField, Header("Search Within Dropdown")] private RectTransform rt;
		[SerializeField] private RectTransform dropdownRT;
		[SerializeField] private RectTransform underlineRT;
		[SerializeField] private ZText valueLabel;
		[SerializeField] private SmartHoverTextButton everywhereBtn;
		[SerializeField] private SmartHoverTextButton selectionBtn;
		[SerializeField] private SmartHoverTextButton searchSetBtn;

		public event Action<SearchWithinScope> OnUserSelectedScope;
		public event Action OnInteracted;

		public bool IsActive => Expanded;

		private SmartHoverActionList actionList;

		private string defaultCaption;

		protected override void Awake() {
			base.Awake();
			actionList = new SmartHoverActionList();
			actionList.Add(everywhereBtn, EverywhereBtn_OnClick);
			actionList.Add(selectionBtn, SelectionBtn_OnClick);
			actionList.Add(searchSetBtn, SearchSetBtn_OnClick);

			// Taken from the everywhere button's caption and used as the label for any unknown
			// scope.
			defaultCaption = everywhereBtn.Caption;
		}

		public void Refresh(SearchWithinScope scope = SearchWithinScope.Everywhere) {
			RefreshValueLabel(scope);
			RefreshSearchSetBtn(scope);
		}

		private void RefreshValueLabel(SearchWithinScope scope) {
			switch (scope) {
				case SearchWithinScope.Everywhere:
					valueLabel.text = UserText.Everywhere;
					break;
				case SearchWithinScope.CustomSelection:
					valueLabel.text = UserText.WithinSelection;
					break;
				case SearchWithinScope.SearchSet:
					valueLabel.text = UserText.WithinSearchSet;
					break;
				// An unknown scope falls back to the default caption and logs an error instead of
				// throwing.
				default:
					valueLabel.text = defaultCaption;
					Debug.LogErrorFormat("Unknown scope {0}", scope);
					break;
			}
		}

		private void RefreshSearchSetBtn(SearchWithinScope scope) {
			// When a search set is already the scope, the button offers to pick another one.
			if (scope == SearchWithinScope.SearchSet) {
				searchSetBtn.SetCaption(UserText.WithinAnotherSearchSet);
			} else {
				searchSetBtn.SetCaption(UserText.WithinSearchSet);
			}
		}
		
		private void EverywhereBtn_OnClick() {
			OnUserSelectedScope?.Invoke(SearchWithinScope.Everywhere);
		}

		private void SelectionBtn_OnClick() {
			OnUserSelectedScope?.Invoke(SearchWithinScope.CustomSelection);
		}
		
		private void SearchSetBtn_OnClick() {
			OnUserSelectedScope?.Invoke(SearchWithinScope.SearchSet);
		}

		public void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list) {
			// Only the open list blocks gestures.
			if (Expanded) {
				list.Add(dropdownRT);
			}
		}
		
		public void Consume(input2.IReusableData inputData) {
			// Forwards input whether or not the list is expanded.
			actionList.Consume(inputData);	
		}

		public void Fill(input2.Input2Log log) {
			log.Add("Search Within Dropdown");
			actionList.Fill(log);
		}
		
		public override bool Expanded {
			get => base.Expanded;
			set {
				base.Expanded = value;
				bool isUp = false;
				if (value) {
					// Placement prefers below the button. isUp becomes true when the resulting
					// position is not the bottom one.
					var newPosY = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt);
					isUp = !DropdownHelper.IsBottom(newPosY);
					OnInteracted?.Invoke();
				} else {
					actionList.ResetSelection();
				}

				// The underline moves to the first or last sibling slot depending on direction.
				// When collapsed, isUp stays false, so it goes last.
				if (isUp) {
					underlineRT.SetAsFirstSibling();
				} else {
					underlineRT.SetAsLastSibling();
				}
			}
		}
	}
}
