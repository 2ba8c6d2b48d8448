/*
 * Wraps one shared search-set dropdown used by every rule. Each `OpenEdit` call fills and opens
 * the dropdown next to the clicked button and stores the caller's callback. When the user
 * completes a selection, the result goes to whichever callback was stored most recently.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using info;
using static ralveto.Project.Props5.Search;
using vim;

namespace ClashDetection.IgnoreClashes
{
	public class SearchSetsSelectionController
	{
		private SimpleSearchSetPickerDropdown editView;
		/// <summary>
		/// Only the latest opener's callback is held, so the last `OpenEdit` call decides who
		/// receives the result.
		/// </summary>
		private Action<List<MarkerSearchSet>> callback;

		public SearchSetsSelectionController(SimpleSearchSetPickerDropdown editView)
		{
			this.editView = editView;
			editView.OnSelectionCompleted += EditSelectedSetsChangedHandler;
		}
		public void OpenEdit(List<MarkerSearchSet> allSets, List<SetRef> selectedSets, RectTransform editButtonRT, bool multiSelectionEnabled, Action<List<MarkerSearchSet>> callback)
		{
			// This replaces any earlier callback, so an edit left open for one list no longer
			// reports to that list once another opens the dropdown.
			this.callback = callback;

			editView.Refresh(allSets, selectedSets, multiSelectionEnabled);
			editView.Expanded = true;
			// The dropdown is placed next to the button that opened it.
			DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, editButtonRT);
		}
		private void EditSelectedSetsChangedHandler(List<MarkerSearchSet> sets)
		{
			callback?.Invoke(sets);
		}
	}
}
