/*
 * Drives the import-settings button for one or several clash tests. Both constructors end with a
 * list, so a single test is wrapped in a one-item list. The button is shown and clickable only
 * when accessChecker returns true, or always when no checker is given. A click opens the import
 * popup for the whole list, and a successful result copies the settings into every test in it.
 */
#nullable enable
namespace ClashDetection.TestPanel.Info
{
    using System.Collections.Generic;
    using aux;

    public class ImportSettingsFieldController : BaseFieldController<SingleButtonInfo.RefreshData, SingleButtonInfo>
    {
        private List<ClashTestDataWrapper> clashTests;
        private System.Func<bool> accessChecker;

        protected override bool HasLocalizableViewData => false;

        public ImportSettingsFieldController(ClashTestDataWrapper clashTest, System.Func<bool> accessChecker)
        {
            clashTests = new List<ClashTestDataWrapper>{clashTest};
            this.accessChecker = accessChecker;
        }

        public ImportSettingsFieldController(List<ClashTestDataWrapper> clashTests, System.Func<bool> accessChecker)
        {
            this.clashTests = clashTests;
            this.accessChecker = accessChecker;
        }

        protected override SingleButtonInfo GetView(ClashTestSettingsPanel view) => view.importSettingsInfo;

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            // Subscribes on the bound view; ReleaseView removes this handler again.
            this.view.OnButtonClick += View_OnButtonClick;
        }

        public override void ReleaseView()
        {
            view.Visible = false; //NOTE: in some cases ReleaseView method is called, but SetView isn't. So, need to hide view directly (f.e. go to tests from conflicts clash test summary)
            view.OnButtonClick -= View_OnButtonClick;
            base.ReleaseView();
        }

        protected override SingleButtonInfo.RefreshData GetViewData()
        {
            // A null accessChecker counts as granted access; visibility and interactivity always
            // share this one value.
            var hasAccess = accessChecker?.Invoke() ?? true;
            return new SingleButtonInfo.RefreshData()
            {
                isVisible = hasAccess,
                isInteractable = hasAccess
            };
        }

        private void View_OnButtonClick()
        {
            ImportClashTestSettings.Instance.Open(clashTests, ImportSettingsPopup_OnDone);
        }

        private void ImportSettingsPopup_OnDone(ImportClashTestSettings.Result result)
        {
            // A result without success leaves every test unchanged.
            if (result.SuccessResult)
            {
                ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(clashTests, result);
            }
        }
    }
}
