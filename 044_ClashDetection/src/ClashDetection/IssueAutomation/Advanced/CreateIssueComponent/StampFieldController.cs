/*
 * Controls the stamp field of an advanced create-issue action, which stores a stamp reference.
 * GetViewData looks the stamp up and warns when the referenced template is not found.
 * TryOpenEditView builds the list of project stamps and resolves the current reference into a
 * selection. It refuses to open when that list is empty.
 */
using ClashDetection.IssueAutomation;
using info;
using Evvirel.Clashes;
using aux;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class StampFieldController : CreateIssueSingleFieldController<IssueAutomationHelperShared.StampRef, StampEditableInfo.RefreshData, StampEditableInfo>
	{
		protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Stamp;
		protected override IssueAutomationHelperShared.StampRef GetValueFromData(SAdvancedAutomationActionCreateIssue data)
			=> IssueAutomationHelperShared.GetStampRef(data);

		public override StampEditableInfo.RefreshData GetViewData()
		{
			var val = value;
			var stamp = IssueAutomationHelperShared.FindStamp(val);

			// missing-template warning
			string warning = null;
			// The warning appears only when a reference is set but no stamp matches it; its text
			// uses the abbreviation resolved from the reference.
			if (val != null && stamp == null)
			{
				string abr = IssueAutomationHelperShared.ResolveAbr(val, stamp);
				warning = UserText.ClashDetection_StampMissing.FormatString(abr);
			}

			var baseData = GetBaseData(warning);
			var mode = BaseMultiModeEditableInfoView.GetModeFor(val != null, false);
			bool isInherited = CheckIsInherited();
			return new StampEditableInfo.RefreshData(baseData, val, mode, isInherited);
		}

		protected override bool TryOpenEditView(RectTransform sourceTransform)
		{
			List<StampSelectableData> availableStamps = StampSelectableData.GetListFromService();

			StampSelectableData selectedData = null;
			var stampRef = value;
			if (stampRef != null)
			{
				var matched = IssueAutomationHelperShared.FindStampAndResolveAbr(stampRef);
				selectedData = StampSelectableData.TryFindOrAddInCollection(matched, availableStamps);
			}

			// Returning false reports that no editor was opened; a warning is traced instead.
			if (availableStamps.Count == 0)
			{
				Trace.Warning(UserText.ThisProjectHasNoStampTemplates);
				return false;
			}

			editContext.OpenStampEdit(availableStamps, selectedData, sourceTransform, EditController_OnComplete, CheckCanSelectNone());
			return true;
		}

		private void EditController_OnComplete(bool isApplyChanges, StampSelectableData newValue)
		{
			if (isApplyChanges)
			{
				// Choosing none passes the default id and a null abbreviation to TryCreate.
				var newStamp = IssueAutomationHelperShared.StampRef.TryCreate(newValue?.Id ?? default, newValue?.Abr);
				ApplyEditResult(newStamp);
			}
			HandleEditViewClosed();
		}
		/// <summary>
		/// Selecting none is offered only when a stamp is already set.
		/// </summary>
		protected override bool CheckCanSelectNone() => value != null;
	}
}
