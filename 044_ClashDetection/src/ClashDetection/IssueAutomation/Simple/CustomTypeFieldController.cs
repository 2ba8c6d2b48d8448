/*
 * Shows and edits the custom issue type that simple issue automation assigns for a clash test.
 * GetViewData reads the type name and its warning from the helpers. The edit click opens the
 * shared type editor, and that editor's completion callback writes the chosen value back and
 * closes the edit state.
 */
using amazon.lib;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Simple
{
    public class CustomTypeFieldController : FieldController<info.IssueInfoData.CustomType, info.IssueTypeEditableInfoView>
    {
        public CustomTypeFieldController(info.IssueTypeEditableInfoView view,
                                         IssueAutomationEditContext editContext) : base(view, editContext)
        {
        }

        protected override info.IssueInfoData.CustomType GetViewData()
        {
            string customTypeName = IssueAutomationHelper.GetSimpleAutomationCustomType(clashTest);
            string warningMessage = aux.AdvancedAutomationHelper.GetIssueCustomTypeWarning(customTypeName);

            // Inheritance is checked only when a type name is set, so an empty name always shows
            // as not inherited.
            return new info.IssueInfoData.CustomType()
            {
                baseData = GetBaseData(warningMessage),
                IsMultiple = false,
                isInherited = !string.IsNullOrEmpty(customTypeName) && IssueAutomationHelper.CheckCustomTypeIsInherited(clashTest),
                customTypeName = customTypeName
            };
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            editContext.OpenCustomTypeEdit(IssueAutomationHelper.CheckCustomTypeIsInherited(clashTest), sourceTransform, EditController_OnComplete);

            return true;
        }

        private void EditController_OnComplete(bool isApplyChanges, string newValue)
        {
            if (isApplyChanges)
            {
                ResultInfo editResult = IssueAutomationHelper.SetSimpleAutomationCustomType(clashTest, newValue);
                if (!editResult.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation custom type for clash test {0} - result {1}",
                                         clashTest.Name, editResult);
                }
            }

            // Runs after both apply and cancel; it clears the open-editor flag set by the base
            // class and redraws the field.
            HandleEditViewClosed();
        }
    }
}
