/*
 * Tags filter with search, clear and deactivate, and an all/any/none mode radio group. A mode
 * click is only re-raised as OnModeClicked, and RefreshMode applies it. Order keys are built so
 * the no-tag entry gets its own prefix, apart from real tags. The title caption follows the same
 * selection-and-mode rules as the labels filter.
 */
using System.Collections.Generic;

namespace ClashDetection
{
	public class TagsFilterPresenter :
		ListFilterPresenter<DropdownItemSimple, string, TagsFilterItemPresenter>
	{
		public override string Title => aux.UserText.Filters_Tags;
		protected override bool AllowDeactivate => true;

		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;

		public event System.Action<ListFilterMode> OnModeClicked;
		private ListFilterModeRadioGroup modeRadioGroup;
		public TagsFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
			// ALL_ANY_NONE includes the "all of" mode, just as in the labels filter.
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

		protected override TagsFilterItemPresenter CreatePresenterFor(string item, DropdownItemSimple itemPrefab)
		{
			// The no-tag sentinel gets the key "0:___" and every other tag gets "1:" plus its
			// name. If keys are compared as strings, this puts the no-tag entry ahead of all real
			// tags.
			string orderInGroup = item == "_No_Tag_Key_"
				? $"0:___"
				: $"1:{item}";
			return new TagsFilterItemPresenter(itemPrefab, item, orderInGroup);
		}


		#region Title Refresh

		protected override string GetTitleCaption()
		{
			// With no selection, the plain tags title is shown. With a selection, All gives "all
			// of", NoneOf gives "tags not", and any-of gives an empty caption.
			if (!CheckHasAnySelection())
			{
				return aux.UserText.Filters_Tags;
			}

			switch (modeRadioGroup.Value)
			{
				case ListFilterMode.All: return aux.UserText.Filters_AllOf;
				case ListFilterMode.NoneOf: return aux.UserText.Filters_TagsNot;
			}

			return string.Empty;
		}

		#endregion
	}
}
