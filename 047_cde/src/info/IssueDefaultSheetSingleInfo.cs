/*
 * Shows and edits the sheet an issue opens on by default. The view turns the stored sheet GUID
 * into a sheet's full name by scanning the pooled project sheet list. The editor offers a None
 * entry followed by every project sheet, each marked as possible or other depending on whether the
 * issue may be placed on it. The field is hidden for issues created on a sheet. Applying a choice
 * writes it through the shared helper and then rebuilds the view.
 */
using aux;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Pool;
using ralveto;
using static ralveto.Project;
using vim;


namespace info
{
	public sealed class IssueDefaultSheetSingleInfo:
		SingleIssueEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.DefaultSheetEdit, Sheet>
	{
		public IssueDefaultSheetSingleInfo(MarkerComponent issue) : base(issue,
			Marker.Field.DefaultSheet,
			Marker.OP.ChangeDefaultSheet
		)
		{ }

		/// <summary>
		/// On top of the base check, an issue that was created on a sheet never shows this field.
		/// </summary>
		public override bool HasData => base.HasData && !MarkersHelperShared.IsMarkerCreatedOnSheet(issue.data);
		
		public override string GetFieldName() => aux.UserText.GetLocalizedString("Default sheet");

		protected override IssueInfoData.CommonInfo BuildViewData()
		{
			// Stays null when the issue has no default sheet or when its GUID matches no current
			// sheet, so a stale reference shows as empty instead of failing.
			string value = null;
			string sheetUuid = marker.default_sheet?.Guid;
			if (!string.IsNullOrEmpty(sheetUuid))
				using (SheetsHelper.GetSheetsPooled(out var sheets))
				{
					var sheet = sheets.FirstOrDefault(s => s.UUID == sheetUuid);
					if (sheet != null)
						value = sheet.GetFullName();
				}

			return new IssueInfoData.CommonInfo(GetBaseViewData(), value, false, false);
		}

		protected override IssueInfoData.DefaultSheetEdit GetEditData()
		{
			string sheetUuid = marker.default_sheet?.Guid;
			IssueInfoData.DefaultSheetEdit.SheetWrapper current = null;
			var sheets = BuildSheetsList();
			if (!string.IsNullOrEmpty(sheetUuid))
			{
				// Current is taken from the same list the picker receives, so it is one of the
				// offered entries and not a separate wrapper.
				current = sheets.Find(s => s.Sheet?.UUID == sheetUuid);
				if (current != null)
					current.GroupID = 0;
			}

			return new IssueInfoData.DefaultSheetEdit
			{
				Sheets = sheets,
				Current = current,
				CanSelectNone = false,
				OnReturn = HandleEditComplete,
				OnCancel = HandleEditCancel
			};
		}

		private List<IssueInfoData.DefaultSheetEdit.SheetWrapper> BuildSheetsList()
		{
			using (SheetsHelper.GetSheetsPooled(out var sheets))
			{
				// The possible sheets are fetched once. Each project sheet is then matched against
				// them by UUID, with a linear scan per sheet.
				var listOfPossibleSheets = Singleton<Markers2>.Instance.GetPossibleIssueSheets(issue, null);
				IssueInfoData.DefaultSheetEdit.SheetWrapper WrapSheet(Sheet item)
				{
					foreach (var possibleSheet in listOfPossibleSheets)
					{
						if (possibleSheet.UUID == item.UUID)
							return IssueInfoData.DefaultSheetEdit.SheetWrapper.CreatePossible(item);
					}

					return IssueInfoData.DefaultSheetEdit.SheetWrapper.CreateOther(item);
				}

				// The capacity is the sheet count plus one, for the None entry kept at index 0.
				var list = new List<IssueInfoData.DefaultSheetEdit.SheetWrapper>(sheets.Count + 1)
				{
					IssueInfoData.DefaultSheetEdit.SheetWrapper.None
				};
				foreach (var sheet in sheets)
					list.Add(WrapSheet(sheet));

				return list;
			}
		}

		protected override void ApplyChanges(Sheet sheet)
		{
			MarkersHelperShared.ChangeDefaultSheet(marker, sheet);
			RefreshData();
		}
	}

}
