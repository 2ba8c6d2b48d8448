/*
 * Builds the clash-test column headers and lets the column-switcher dropdown turn columns on and
 * off. Each click flips the column's enabled flag in both the dropdown and
 * ClashTestsColumnsHelper, then tells the base builder to re-lay out the headers.
 */
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.ResultsPanel;

namespace ClashDetection.TestPanel
{
	public class ClashTestHeadersBuilder : HeadersBuilder<ClashTestHeaderPresenter, ClashTestMainHeader>
	{
		[SerializeField]
		private TestPanelColumnSwitcherDropdown ColumnSwitcherDropdown;
		
		protected override void Awake()
		{
			base.Awake();
			ColumnSwitcherDropdown.OnColumnClicked += Dropdown_OnColumnClicked;
		}

		/// <summary>
		/// The current state is read once. Its negation is then written to the dropdown and to the
		/// helper, so the two stay in step before the base builder is notified.
		/// </summary>
		private void Dropdown_OnColumnClicked(eHeaderType type)
		{
			var result = ClashTestsColumnsHelper.GetData(type);
			ColumnSwitcherDropdown.SetIsColumnEnabled(type, !result.IsEnabled);
			
			ClashTestsColumnsHelper.SetIsHeaderEnabled(type, !result.IsEnabled);
			OnColumnIsEnabledStateChanged();
		}

		protected override float GetMainHeaderWidth()
		{
			return ClashTestsColumnsHelper.MainHeaderWidth;
		}
	}
}
