/*
 * Builds the warning banner of the clash test info panel from the test's access and lock state,
 * and handles its checkout button. GetViewData checks the conditions in a fixed order and the
 * first match wins. A checkout click asks the manager to lock the test and refreshes the banner
 * when the request is done.
 */
using System;

namespace ClashDetection.TestPanel.Info
{
    public class WarningFieldController : BaseFieldController<WarningInfo.RefreshData, WarningInfo>
    {
        private readonly ClashTestDataWrapper singleTest;
        /// <summary>
        /// Consulted only in the checkout branch to decide whether checkout is offered.
        /// </summary>
        private readonly Func<bool> accessChecker;

        protected override bool HasLocalizableViewData => true;

        public WarningFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
        {
            singleTest = data;
            this.accessChecker = accessChecker;
        }

        protected override WarningInfo GetView(ClashTestSettingsPanel view) => view.warningInfo;

        public override void SetView(ClashTestSettingsPanel view)
        {
            // Subscribes after the base has set the view; ReleaseView unsubscribes before the base
            // releases it.
            base.SetView(view);
            this.view.OnCheckoutClick += View_OnCheckoutClick;
        }

        public override void ReleaseView()
        {
            view.OnCheckoutClick -= View_OnCheckoutClick;
            base.ReleaseView();
        }

        protected override WarningInfo.RefreshData GetViewData()
        {
            // Defaults used when no branch matches: locked, no checkout and no caption.
            bool isLocked = true;
            bool isCheckoutAvailable = false;
            string caption = null;

            if (singleTest.AccessState == eAccessState.NoPermission)
                caption = aux.UserText.ClashTestInfo_Warning_NoPermissionToEdit;
            else if (singleTest.AccessState == eAccessState.LockedByUser)
            {
                // Shows the name of the user holding the lock in the view-only caption.
                var userName = services.AccountController.Instance.GetUserName(singleTest.BlockedBy);
                caption = string.Format(aux.UserText.ClashTestInfo_Warning_ViewOnlyIsEditingByXFormat, userName);
            }
            else if (!ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(singleTest))
            {
                // The only branch that unlocks: the test is neither local nor locked by the
                // current user on this device. Checkout is offered when the checker allows it, or
                // always when no checker was given.
                isCheckoutAvailable = accessChecker?.Invoke() ?? true;
                isLocked = false;
                caption = aux.UserText.ClashTestInfo_Warning_ViewModeCheckoutToEdit;
            }
            else if (ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(singleTest, ClashTestsRightsHelper.eLockType.LockedByMe) &&
                     !ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(singleTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice))
                caption = aux.UserText.ClashTestInfo_Warning_ViewModeIsEditedByYouOnAnotherDevice;

            return new()
            {
                warningCaption = caption,
                isLocked = isLocked,
                isCheckoutAvailable = isCheckoutAvailable,
            };
        }

        private void View_OnCheckoutClick()
        {
            // Wraps the single test in a new list for the lock request.
            ClashTestsManager.Instance.LockClashTestsOrShowError(new() { singleTest.Data }, OnCheckoutRequestDone);
        }

        private void OnCheckoutRequestDone()
        {
            // Redraws the banner after the lock request completes.
            RefreshView();
        }
    }
}
