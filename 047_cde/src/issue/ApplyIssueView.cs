/*
 * Describes how an issue should be shown: whether and how the camera moves, how the view is
 * refreshed, whether clash colors are applied and whether the section box is locked. The three
 * static factories all refresh the view by the current lock setting and differ only in camera
 * motion. Through the constructor defaults, they also leave clash colors on and the section box
 * unlocked.
 */
using UnityEngine;

namespace issue
{
    public struct ApplyIssueView
    {
        /// <summary>
        /// True only when the view refresh is not DONT_APPLY and the section box is not locked;
        /// e.g. USE_CURRENT_LOCK_VARIABLE with lockSectionBox false gives true.
        /// </summary>
        public bool ApplySectionBox => refresh_view != IssueViewOptions.DONT_APPLY && !lockSectionBox;

        public IssueCameraOptions moveCamera;
        public IssueViewOptions refresh_view;
        public bool applyClashColors;
        public bool lockSectionBox;

        public ApplyIssueView(IssueCameraOptions moveCamera, IssueViewOptions refresh_view, bool applyClashColors = true, bool lockSectionBox = false)
        {
            this.moveCamera = moveCamera;
            this.refresh_view = refresh_view;
            this.applyClashColors = applyClashColors;
            this.lockSectionBox = lockSectionBox;
        }

        public static ApplyIssueView ViewByLockAndCameraFly()
        {
            return new ApplyIssueView(IssueCameraOptions.FLY, IssueViewOptions.USE_CURRENT_LOCK_VARIABLE);
        }

        public static ApplyIssueView ViewByLockAndCameraImmediately()
        {
            return new ApplyIssueView(IssueCameraOptions.IMMEDIATELY, IssueViewOptions.USE_CURRENT_LOCK_VARIABLE);
        }

        /// <summary>
        /// Keeps the camera where it is and only reapplies the view.
        /// </summary>
        public static ApplyIssueView OnlyViewByLock()
        {
            return new ApplyIssueView(IssueCameraOptions.DONT_MOVE, IssueViewOptions.USE_CURRENT_LOCK_VARIABLE);
        }
    }
}
