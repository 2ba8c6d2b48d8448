/*
 * Shows and edits the custom issue type of a create-issue action as a type name, with a warning
 * text that the automation helper produces for that name. Editing opens the custom-type picker and
 * tells it whether the value is inherited. A confirmed name is passed up to the owner, and the
 * field leaves the editing state whether the edit was applied or cancelled.
 */
using aux;
using Localization;
using Evvirel.Clashes;
using info;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public class CustomTypeFieldController : CreateIssueSingleFieldController<string, IssueInfoData.CustomType, IssueTypeEditableInfoView>
    {
        protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.CustomType;

        protected override string GetValueFromData(SAdvancedAutomationActionCreateIssue data)
        {
            return data.GetIssueCustomType();
        }

        public override IssueInfoData.CustomType GetViewData()
        {
            var customTypeName = value;
            var warning = AdvancedAutomationHelper.GetIssueCustomTypeWarning(customTypeName);
            
            // IsMultiple is always false because this field holds a single type name.
            return new IssueInfoData.CustomType()
            {
                baseData = GetBaseData(warning),
                IsMultiple = false,
                isInherited = CheckIsInherited(),
                customTypeName = customTypeName
            };
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            editContext.OpenCustomTypeEdit(CheckIsInherited(), sourceTransform, EditController_OnComplete);
            return true;
        }
        
        private void EditController_OnComplete(bool isApplyChanges, string newValue)
        {
            if (isApplyChanges)
            {
                ApplyEditResult(newValue);
            }

            HandleEditViewClosed();
        }
    }
}
