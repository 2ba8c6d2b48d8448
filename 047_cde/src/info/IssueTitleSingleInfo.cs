/*
 * Shows and edits the issue title. Edited titles are cut to at most 255 characters by the editor's
 * validator.
 */
using aux;
using UnityEngine.Localization;
using vim;

namespace info
{
	public sealed class IssueTitleSingleInfo:
SingleIssueEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit, string>

	{
		public IssueTitleSingleInfo(MarkerComponent issue) : base(issue,
			Marker.Field.Title,
			Marker.OP.EditTitle
		){}

		private const int MaxIssueTitleLength = 255;

		protected override IssueInfoData.CommonInfo BuildViewData()
		{
			return new IssueInfoData.CommonInfo(
				GetBaseViewData(),
				MarkersHelperShared.notNullTitle(marker),
				IssueInfoData.ViewMode.NORMAL,
				false
			);
		}
		protected override IssueInfoData.TitleEdit GetEditData()
		{
			return new IssueInfoData.TitleEdit()
			{
				OnReturn = HandleEditComplete,
				OnCancel = HandleEditCancel,
				title = MarkersHelperShared.notNullTitle(marker),
				allowRestore = false,
				ValidatorFunc = 
					(string str) => str.Length <= MaxIssueTitleLength ? str : str.Substring(0, MaxIssueTitleLength),
			};
		}
		public override string GetFieldName() => aux.UserText.Title;

		protected override void ApplyChanges(string editedData)
		{
			MarkersHelperShared.ChangeTitle(marker, editedData);
		}
	}

}
