/*
 * Shows the issue's tags as a sorted, de-duplicated list that can be expanded, and edits them
 * against all project tags. The expanded state lives in this field object and survives rebuilds.
 * Applying first registers any new tags in the project and then writes the list to the issue.
 */
using aux;
using System.Collections.Generic;
using System.Linq;
using vim;


namespace info
{
	public sealed class IssueTagsSingleEditableInfo :
		SingleIssueEditInfoField<IssueInfoData.ListInfo, IssueInfoData.TagsEdit, List<string>>
	{
		public IssueTagsSingleEditableInfo(MarkerComponent issue) : base(issue,
			Marker.Field.Tags,
			Marker.OP.EditTags
		) { }

		private bool isExpanded;
		protected override IssueInfoData.ListInfo BuildViewData()
		{
			var tagsAll = MarkersHelperShared.notNullTags(marker);
			// Example: the tags b, a, b become a, b after Distinct and Sort.
			var tags = tagsAll.Distinct().ToList();
			tags.Sort();
			return new IssueInfoData.ListInfo()
			{
				mainList = tags,
				inheritedList = null,
				baseData = GetBaseViewData(),
				isExpanded = isExpanded,
				OnExpandClick = OnExpandClickHandler
			};
		}

		private void OnExpandClickHandler()
		{
			isExpanded = !isExpanded;
			RefreshData();
		}

		protected override IssueInfoData.TagsEdit GetEditData()
		{
			var tagsSelected = MarkersHelperShared.notNullTags(marker);
			// The project set is cloned before the union, so the shared set is not altered. Tags
			// found only on this issue still appear as choices.
			var allTags = Markers2.Instance.CloneTagsSet();
			allTags.UnionWith(tagsSelected);
			return new IssueInfoData.TagsEdit()
			{
				addAccessGranted = RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value
					&& MarkersHelperShared.IsEnabled(Marker.OP.ManageIssueTagsAcrossProject),
				allTags = allTags,
				selected = tagsSelected,
				OnReturn = HandleEditComplete,
				OnCancel = HandleEditCancel
			};
		}
		public override string GetFieldName() => aux.UserText.Tags;
		protected override void ApplyChanges(List<string> editedData)
		{
			Markers2.Instance.CreateTagsInProjectIfAnyNew(editedData);
			MarkersHelperShared.ChangeTags(marker, editedData);
		}

	}
}
