/*
 * Controls the tags field of an advanced create-issue action, where tags come split into the
 * action's own list and an inherited list. The editor is offered every project tag plus any listed
 * tag the project lacks.
 */
using info;
using Evvirel.Clashes;
using aux;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class TagsFieldController : CreateIssueMultiFieldController
	{
		protected override void GetValueFromData(SAdvancedAutomationActionCreateIssue data, out List<string> mainList, out List<string> inheritedList)
			=> IssueAutomationHelperShared.GetTagsUniqueSeparate(data, out mainList, out inheritedList);

		public override IssueInfoData.ListInfo GetViewData()
		{
			var baseData = GetBaseData();
			return new IssueInfoData.ListInfo
			{
				mainList = mainList,
				inheritedList = inheritedList,
				baseData = baseData,
				isExpanded = isExpanded,
				OnExpandClick = HandleExpandClick,
			};
		}
		protected override bool TryOpenEditView(RectTransform sourceTransform)
		{
			var markers = Singleton<Markers2>.Instance;
			var allTags = new List<string>(markers.GetTags());
			// Only the action's own tags are preselected, and the set drops duplicates; inherited
			// tags are added to the options but left unselected.
			var selectedTags = new HashSet<string>();
			if (mainList != null)
			{
				foreach (var tag in mainList)
				{
					// A tag missing from the project is appended so the editor can still show it.
					if (!markers.TagExists(tag))
					{
						allTags.Add(tag);
					}
					selectedTags.Add(tag);
				}
			}
			if (inheritedList != null)
			{
				foreach (var tag in inheritedList)
				{
					if (!markers.TagExists(tag))
					{
						allTags.Add(tag);
					}
				}
			}

			editContext.OpenTagsEdit(allTags, selectedTags.ToList(), sourceTransform, EditController_OnComplete, CheckCanSelectNone());
			return true;
		}

		private void EditController_OnComplete(bool isApplyChanges, List<string> selectedTags)
		{
			if (isApplyChanges)
			{
				ApplyEditResult(selectedTags);
			}
			HandleEditViewClosed();
		}
	}
}
