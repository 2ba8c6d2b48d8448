/*
 * Base for the clash property drop-down filters. It adds a scope radio group and a mode radio
 * group under the list, forwards their clicks as events, and recomputes the header caption
 * whenever items, selection or mode are refreshed. Subclasses supply the item presenters and the
 * caption, and read the active mode through currentMode. Radio clicks only raise events here; the
 * groups show a new option when the owner pushes it back through RefreshScope or RefreshMode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ui6;
using aux;

namespace ClashDetection.ResultsPanel
{
	public abstract class ClashPropFilterPresenter<DATA, PRESENTER> : ListFilterPresenter<DropdownItemSimple, DATA, PRESENTER>, IClashPropFilterPresenter<DATA>
		where PRESENTER : class, IListItemPresenter6<DATA>
	{
		
		// =======================================================================================
		// Clash Filter specific
		// =======================================================================================

		public event Action<ClashResultFilterScope> OnScopeClicked;
		public event Action<ListFilterMode> OnModeClicked;
		



		// =======================================================================================
		// ListFilterPresenter
		// =======================================================================================
		
		private ClashResultFilterScopeRadioGroup scopeRadioGroup;
		/// <summary>
		/// Its Value is what currentMode reads, so subclass captions depend on this group holding
		/// the pushed mode.
		/// </summary>
		private ListFilterModeRadioGroup modeRadioGroup;



		protected override bool AllowDeactivate => true;
		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;
		
		
		/// <summary>
		/// Most likely to have valid value after SetDropdown
		/// </summary>
		protected ListFilterMode currentMode => modeRadioGroup.Value;



		public ClashPropFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs)
		{
			scopeRadioGroup = new ClashResultFilterScopeRadioGroup(commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
			AddRadioGroup(scopeRadioGroup);
			
			// Only the ANY_NONE set is offered, so the subclass captions only need to tell NoneOf
			// apart from the rest.
			modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			modeRadioGroup.OnOptionClicked += ModeRadioGroup_OnOptionClicked;
			AddRadioGroup(modeRadioGroup);
		}


		public override void RefreshItems(IEnumerable<DATA> items, IEnumerable<DATA> selectedItems)
		{
			base.RefreshItems(items, selectedItems);
			// The caption is recomputed after the base refresh because subclasses derive it from
			// CheckHasAnySelection, which must already see the new selection.
			RefreshTitleCaption();
		}
		
		public override void RefreshSelection(IEnumerable<DATA> selectedItems, bool reGroup)
		{
			base.RefreshSelection(selectedItems, reGroup);
			RefreshTitleCaption();
		}
		
		public void RefreshScope(ClashResultFilterScope scope)
		{
			// Scope is not part of any caption built by the subclasses, so no caption refresh
			// follows.
			scopeRadioGroup.RefreshCurrentOption(scope);
		}
		
		public void RefreshMode(ListFilterMode mode)
		{
			modeRadioGroup.RefreshCurrentOption(mode);
			// Switching between Any and NoneOf changes the negated title, so the caption is
			// rebuilt here.
			RefreshTitleCaption();
		}
		
		private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
		{
			// The chosen option is only forwarded, and with no subscriber the click does nothing.
			OnScopeClicked?.Invoke(scope);
		}
		
		private void ModeRadioGroup_OnOptionClicked(ListFilterMode mode)
		{
			OnModeClicked?.Invoke(mode);
		}
	}
}
