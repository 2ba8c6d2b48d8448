/*
 * Edits the title shared by several issues. The view shows the common title, or switches to
 * MULTIPLE mode when the titles differ or the value is null. The editor trims input to
 * MaxIssueTitleLength, and InnerApply writes changedValue to each issue. changedValue is copied
 * into a MultiEditIssuesOpenData container and read back from it, followed by a refresh.
 */
using aux;
using vim;

namespace info
{
	/// <summary>
	/// Wraps Title change access and serves as entry point for info panel title.
	/// </summary>
	public sealed class IssueTitleMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit, string>
	{
		/// <summary>
		/// Upper limit applied by the editor's ValidatorFunc when trimming new titles.
		/// </summary>
		private const int MaxIssueTitleLength = 255;

		public IssueTitleMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter) : 
			base(issues, exporter, Marker.Field.Title, Marker.OP.EditTitle)
		{
		}

        #region InfoFieldOverrides
        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
	        return InfoFieldsApplyOrder.TITLE;
        }
        #endregion

        public void SetTitleFromTemplate(string title)
        {
	        // A title from a template goes through the same completion handler as the editor, so
	        // it is applied the same way.
	        HandleEditComplete(title);
        }
        
        #region SingleIssueInfoField

        protected override IssueInfoData.TitleEdit GetEditData()
        {
	        GetCurrentValue(out var value, out var isMultiple);
	        // The editor opens empty when the issues have different titles or no common value.
	        string title = isMultiple || value == null ? string.Empty : value;
	        
	        return new IssueInfoData.TitleEdit
	        {
		        OnReturn = HandleEditComplete,
		        OnCancel = HandleEditCancel,
		        title = title,
		        allowRestore = HasChanges,
		        
		        ValidatorFunc = (newTitle) =>
		        {
			        // Longer input is cut rather than refused. For example, a 300-character title
			        // keeps its first 255 characters, while null is returned unchanged.
			        if (newTitle != null && newTitle.Length > MaxIssueTitleLength)
			        {
				        newTitle = newTitle.Substring(0, MaxIssueTitleLength);
			        }

			        return newTitle;
		        },
	            
	        }; 
        }
        
        public override string GetFieldName()
        {
            return UserText.Title;
        }

        #endregion
        
        #region NullableMultipleIssuesInfoField
        protected override IssueInfoData.CommonInfo BuildViewData()
        {
	        GetCurrentValue(out var value, out var isMultiple);
	        IssueInfoData.ViewMode modeToUse;
	        string viewValueToUse = string.Empty;
	        // A null value is shown like differing titles: MULTIPLE mode with empty text.
	        if (isMultiple || value == null)
	        {
		        modeToUse = IssueInfoData.ViewMode.MULTIPLE;
	        }
	        else
	        {
		        modeToUse = IssueInfoData.ViewMode.NORMAL;
		        viewValueToUse = value;
	        }

	        return new IssueInfoData.CommonInfo(GetBaseViewData(), viewValueToUse, modeToUse, isInherited);
        }

        protected override void InnerApply(MarkerComponent issue)
        {
	        MarkersHelperShared.ChangeTitle(issue.data, changedValue, applyImmediately);
        }

        #endregion

        protected override bool IsSameFields(IssuesHolder issues, out string sameData)
        {
	        // Titles are read through notNullTitle before comparing, so every issue's title is
	        // compared in that form.
	        return ListUtil.IsSameFields
	        (
		        issues.list,
		        (s) => MarkersHelperShared.notNullTitle(s.data),
		        (val1, val2) => val1 == val2,
		        out sameData
	        );
        }
        
        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
	        // Compares against the raw Title rather than the notNullTitle form used in
	        // IsSameFields.
	        return changedValue == issue.data.Title;
        }

        #region MultiIssueDataSaver
        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
	        dataContainer.Title = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
	        // Overwrites changedValue even when the container's Title is null.
	        changedValue = dataContainer.Title;
	        RefreshData();
        }
        #endregion
	}
}
