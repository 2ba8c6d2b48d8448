/*
 * Radio group that offers every ClashResultFilterScope value as an option, captions each option
 * through ClashDetectionDataHelper, and titles the group with the localized apply-to text plus a
 * colon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	
	[Serializable]
	public class ClashResultFilterScopeRadioGroup : FilterRadioGroupPresenter<ClashResultFilterScope>
	{
		public ClashResultFilterScopeRadioGroup(FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab)
			: base(groupPrefab, itemPrefab)
		{
			// Options are fixed at construction, in the order EnumUtil returns the enum values.
			var options = new List<ClashResultFilterScope>(aux.EnumUtil.GetValues<ClashResultFilterScope>());
			RefreshOptions(options);
		}

		protected override string GetOptionCaption(ClashResultFilterScope option)
		{
			return ClashDetectionDataHelper.GetCaption(option);
		}

		protected override string GetTitleCaption()
		{
			return string.Format("{0}:", aux.UserText.Filters_ClashResult_ApplyTo);
		}

		protected override bool IsSameOption(ClashResultFilterScope option, ClashResultFilterScope other)
		{
			// Plain enum equality decides which option is current.
			return option == other;
		}
	}
}
