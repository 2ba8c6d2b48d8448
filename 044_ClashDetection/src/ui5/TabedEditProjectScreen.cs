/*
 * Base for project-edit screens whose content is a TabScreen. Each view lifecycle call and
 * ResetView runs the base version first and then the same call on the tab.
 */
using UnityEngine;

namespace ui5
{
    public abstract class TabedEditProjectScreen : EditProjectScreen
    {
        [SerializeField] protected TabScreen contentPanelController;

        protected override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            contentPanelController.ViewWillDisappear();
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            contentPanelController.ViewDidDisappear();
        }

        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            contentPanelController.ViewWillAppear();
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            contentPanelController.ViewDidAppear();
        }

        protected override void ResetView()
        {
            base.ResetView();
            contentPanelController.ResetModel();
        }

        /// <summary>
        /// Declared with new rather than override, so callers using the EditProjectScreen type
        /// still get the base result; here both the screen and the tab must report a whitelist
        /// state.
        /// </summary>
        public new virtual bool IsWhitelistState => base.IsWhitelistState && contentPanelController.IsWhitelistState;
    }
}
