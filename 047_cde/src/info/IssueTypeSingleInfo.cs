/*
 * Shows the issue's custom type and changes it through a helper that may show a replacement popup,
 * then rebuilds the view. Saving also raises OnValueEdited with the edited value for outside
 * listeners. The edit button is enabled only when a different visible type could be chosen.
 */
using System;
using vim;

namespace info
{
	public sealed class IssueTypeSingleInfo: SingleIssueEditInfoField<IssueInfoData.CustomType, IssueInfoData.TypeEdit, string>
	{
		public event Action<string> OnValueEdited;
		public IssueTypeSingleInfo(MarkerComponent issue) : base(issue,
			Marker.Field.CustomType,
			new IssueTypeAccessChecker(issue.data)
		)
		{ }

		protected override IssueInfoData.CustomType BuildViewData()
		{
			return new IssueInfoData.CustomType()
			{
				customTypeName = CustomStatusHelper.GetCustomTypeName(marker),
				isInherited = false,
				IsMultiple = false,
				baseData = GetBaseViewData()
			};
		}

		protected override IssueInfoData.TypeEdit GetEditData()
		{
			return new IssueInfoData.TypeEdit()
			{
				canSelectNone = false,
				OnReturn = HandleEditComplete,
				OnCancel = HandleEditCancel,
			};
		}
		
		public override string GetFieldName() => "Type".LocalizeString();

		protected override async void ApplyChanges(string changedValue)
		{
			if (changedValue != null)
			{
				// ApplyChanges is async void, so callers cannot await the popup. RefreshData runs
				// only after the helper's task completes.
				await MarkersHelperShared.TryChangeTypeWithReplacementPopup(issue.data, changedValue);
				RefreshData();
			}
		}

		protected override void SaveChanges(string editedData)
		{
			base.SaveChanges(editedData);
			
			// Raised after the base save with the same value, whether or not that value is null.
			OnValueEdited?.Invoke(editedData);
		}

		protected override bool EditButtonInteractable()
		{
			if (!base.EditButtonInteractable())
				return false;
			var type = CustomStatusHelper.GetCustomType(marker);
			if (type != null)
			{
				// Types of the Navisworks clash kind can never be edited here.
				if (CustomStatusHelper.IsNavisworksClashType(type.Value))
					return false;
				var types = CustomStatusHelper.GetAllVisibleTypes();
				bool currentTypeIsActive = type.Value.IsActive;
				// An inactive current type can be replaced by any visible type. An active one
				// needs at least two visible types; for example, one visible type gives false.
				if (!currentTypeIsActive)
					return types.Count > 0;
				return types.Count > 1;
			}
			else
			{
				var types = CustomStatusHelper.GetAllVisibleTypes();
				// An issue without a type can get one as soon as any type is visible.
				return types.Count > 0;
			}
		}
	}

}
