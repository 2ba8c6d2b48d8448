/*
 * Drives one button on the settings panel that opens the access-rights popup for all selected
 * tests at once. The button's visibility and interactability both follow the access checker, and a
 * missing checker counts as access granted. SetView subscribes the click handler after the base
 * binds the view. ReleaseView hides the button and unsubscribes before the base releases the view,
 * so a reused panel does not keep a stale handler.
 */
using System.Collections.Generic;
using clashes;
using Evvirel.Clashes;
using IClashesTest = Evvirel.Clashes.ClashesAPI.IClashesTest;
using ClashDetection.TestPanel.Info;

namespace ClashDetection.TestPanel
{
    public class AccessRightsMultiFieldController : BaseFieldController<SingleButtonInfo.RefreshData,
            SingleButtonInfo>
    {
        private List<ClashTestDataWrapper> clashTests;
        private System.Func<bool> accessChecker;
        protected override bool HasLocalizableViewData => false;

        public AccessRightsMultiFieldController(List<ClashTestDataWrapper> clashTests, System.Func<bool> accessChecker)
        {
            this.clashTests = clashTests;
            this.accessChecker = accessChecker;
        }

        protected override SingleButtonInfo GetView(ClashTestSettingsPanel view)
        {
            return view.accessRightsMultiInfo;
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            this.view.OnButtonClick += View_OnManageRightsClick;
        }

        public override void ReleaseView()
        {
            view.Visible = false;
            view.OnButtonClick -= View_OnManageRightsClick;
            base.ReleaseView();
        }

        protected override SingleButtonInfo.RefreshData GetViewData()
        {
            // A null checker yields true, so without one the button is shown and clickable.
            var hasAccess = accessChecker?.Invoke() ?? true;
            return new SingleButtonInfo.RefreshData()
            {
                isVisible = hasAccess,
                isInteractable = hasAccess
            };
        }

        private void View_OnManageRightsClick()
        {
            // An empty or missing selection opens nothing.
            if (clashTests == null || clashTests.Count == 0)
                return;
            var hasAccess = accessChecker?.Invoke() ?? true;
            // Each wrapper is unwrapped to its Data, and all of them go to the popup as one list
            // in selection order.
            List<IClashesTest> clashTestsData = clashTests.ConvertAll(wrapper => wrapper.Data);
            ClashAccessRightsPopup.Instance.Show(clashTestsData, !hasAccess, null);
        }
    }
}
