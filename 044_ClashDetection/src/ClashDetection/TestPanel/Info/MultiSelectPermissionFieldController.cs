/*
 * Produces the caption shown when several clash tests are selected at once. A missing permission
 * takes priority over user locks. When neither applies the caption is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;

namespace ClashDetection.TestPanel.Info
{
    public class MultiSelectPermissionFieldController : BaseFieldController<string, CaptionFillerInfo>
    {
        protected override bool HasLocalizableViewData => true;
        
        private List<ClashTestDataWrapper> clashTests;
        private Func<bool> accessChecker;

        public MultiSelectPermissionFieldController(List<ClashTestDataWrapper> clashTests, Func<bool> accessChecker)
        {
            this.accessChecker = accessChecker;
            this.clashTests = clashTests;
        }

        protected override CaptionFillerInfo GetView(ClashTestSettingsPanel view)
        {
            return view.captionFillerInfo;
        }

        protected override string GetViewData()
        {
            // A null access checker makes the lifted negation null, and ?? turns that into false,
            // so the permission message is skipped and only the lock check runs.
            if (!accessChecker?.Invoke() ?? false)
            {
                return UserText.ClashTestInfo_MultiSelect_NotEnoughPermissions;
            }

            // One test locked by a user is enough to show the lock message.
            if (clashTests.Any(x => x.AccessState == eAccessState.LockedByUser))
            {
                return UserText.ClashTestInfo_MultiSelect_LockedByUsers;
            }

            return null;
        }
    }
}
