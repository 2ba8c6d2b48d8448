/*
 * Screen mode used while the screen is minimized. Activating it hides all five shared blocks. It
 * has no title, listeners or action, so Deactivate and ImitateActionBtnClick do nothing, and it
 * has no OnHideNeeded event to raise.
 */
using integration.procore.subviews;

namespace integration.procore
{
    public class HiddenMode : IProcoreIntegrationScreenMode
    {
        #region Fields

        private readonly OrganizationsBlock   organization;
        private readonly ProjectsBlock        project;
        private readonly ModesBlock           modes;
        private readonly ConnectBlock         connect;
        private readonly SuccessBlock         success;

        #endregion

        #region Constructors

        public HiddenMode
        (
            OrganizationsBlock organization,
            ProjectsBlock project,
            ModesBlock modes,
            ConnectBlock connect,
            SuccessBlock success
        )
        {
            this.organization = organization;
            this.project = project;
            this.modes = modes;
            this.connect = connect;
            this.success = success;
        }

        #endregion

        public void Activate()
        {
            organization.SetHidden();
            project.SetHidden();
            modes.SetHidden();
            connect.SetHidden();
            success.SetHidden();
        }

        public void Deactivate()
        {
        }

        public string GetTitleFormat()
        {
            // A null title makes the screen clear its title label instead of formatting one.
            return null;
        }

        public void ImitateActionBtnClick()
        {
        }
    }
}
