/*
 * Labels filter over strings, with search and clear but not deactivate. Its radio group offers
 * all, any and none modes. A mode click is only re-raised as OnModeClicked, and RefreshMode later
 * applies it. The title caption reflects the selection together with the current mode.
 */
using System.Collections.Generic;

namespace ClashDetection
{
	public class LabelsFilterPresenter :
		ListFilterPresenter<DropdownItemSimple, string, LabelsFilterItemPresenter>
	{
		public override string Title => aux.UserText.Filters_Labels;
		protected override bool AllowDeactivate => false;

		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;

		public event System.Action<ListFilterMode> OnModeClicked;
		private ListFilterModeRadioGroup modeRadioGroup;
		public LabelsFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
			// ALL_ANY_NONE gives this filter a matching mode, the "all of" mode, that the
			// priority, stamp and status filters do not offer.
			modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ALL_ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			modeRadioGroup.OnOptionClicked += mode => OnModeClicked?.Invoke(mode);
			AddRadioGroup(modeRadioGroup);
		}

		public void RefreshMode(ListFilterMode mode)
		{
			modeRadioGroup.RefreshCurrentOption(mode);
			RefreshTitleCaption();
		}

		public override void RefreshItems(IEnumerable<string> items, IEnumerable<string> selectedItems)
		{
			// Base refresh first, so the title check below reads the new selection.
			base.RefreshItems(items, selectedItems);
			RefreshTitleCaption();
		}

		public override void RefreshSelection(IEnumerable<string> selectedItems, bool reGroup)
		{
			base.RefreshSelection(selectedItems, reGroup);
			RefreshTitleCaption();
		}

		protected override LabelsFilterItemPresenter CreatePresenterFor(string item, DropdownItemSimple itemPrefab)
		{
			// The label is passed as both data and order key.
			return new LabelsFilterItemPresenter(itemPrefab, item, item);
		}


		#region Title Refresh

		protected override string GetTitleCaption()
		{
			// With nothing selected, the plain labels title is shown whatever the mode. With a
			// selection, All gives the "all of" text and NoneOf gives the "labels not" text. Any
			// other mode, such as any-of, gives an empty caption.
			if (!CheckHasAnySelection())
			{
				return aux.UserText.Filters_Labels;
			}

			switch (modeRadioGroup.Value)
			{
				case ListFilterMode.All: return aux.UserText.Filters_AllOf;
				case ListFilterMode.NoneOf: return aux.UserText.Filters_LabelsNot;
			}

			return string.Empty;
		}

		#endregion
	}
}
