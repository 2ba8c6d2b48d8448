/*
 * Radio group that offers every ClashResultEntitiesMatch value as an option, captions each option
 * through ClashDetectionDataHelper, and titles the group with the localized matches text plus a
 * colon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	
	[Serializable]
	public class ClashResultEntitiesMatchRadioGroup : FilterRadioGroupPresenter<ClashResultEntitiesMatch>
	{
		public ClashResultEntitiesMatchRadioGroup(FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab)
			: base(groupPrefab, itemPrefab)
		{
			// Options are fixed at construction, in the order EnumUtil returns the enum values.
			var options = new List<ClashResultEntitiesMatch>(aux.EnumUtil.GetValues<ClashResultEntitiesMatch>());
			RefreshOptions(options);
		}

		protected override string GetOptionCaption(ClashResultEntitiesMatch option)
		{
			return ClashDetectionDataHelper.GetCaption(option);
		}

		protected override string GetTitleCaption()
		{
			return string.Format("{0}:", aux.UserText.Filters_ClashResult_Matches);
		}

		protected override bool IsSameOption(ClashResultEntitiesMatch option, ClashResultEntitiesMatch other)
		{
			// Plain enum equality decides which option is current.
			return option == other;
		}
	}
}
