/*
 * Controls the title field of the clash test info panel. It shows the test's name and, when edited
 * with access, opens the shared text input window prefilled with that name. A rename is sent only
 * for a non-empty, changed value.
 */
using System;

namespace ClashDetection.TestPanel.Info
{
    public class TitleFieldController : BaseSingleEditFieldController<TitleEditableInfo.RefreshData, TitleEditableInfo>
    {
        /// <summary>
        /// Identifies this controller to the input window; ReleaseView uses it to close a window
        /// that is still open.
        /// </summary>
        private Properties.InputWindow.Connector inputConnector = new Properties.InputWindow.Connector("Clash Test Info: Title Field Controller");

        private PopupVisibilityObserver<Properties.InputWindow> isEditViewVisibleProp = new PopupVisibilityObserver<Properties.InputWindow>();

        protected override bool HasLocalizableViewData => false;

        public TitleFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker)
        {
        }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override TitleEditableInfo GetView(ClashTestSettingsPanel view) => view.titleInfo;

        protected override TitleEditableInfo.RefreshData GetViewData() =>
            new TitleEditableInfo.RefreshData
            {
                titleCaption = clashTest.Name,
                baseData = GetBaseData(),
            };

        public override void ReleaseView()
        {
            // Closes the input window opened through this connector before the base releases the
            // view.
            inputConnector.CallCloseWindow();
            base.ReleaseView();
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // Without access nothing opens.
            if (hasAccess)
                Properties.InputWindow.Instance.Show(inputConnector, aux.UserText.ClashTestInfo_Name, string.Empty, string.Empty, null, InputWindow_OnSuccess, null, clashTest.Name);
        }

        private void InputWindow_OnSuccess(string result)
        {
            // Empty input or an unchanged name is ignored, so no rename request is sent.
            if (!string.IsNullOrEmpty(result) && result != clashTest.Name)
                ClashTestsManager.Instance.SetClashTestName(clashTest.Data, result, true);
        }
    }
}
