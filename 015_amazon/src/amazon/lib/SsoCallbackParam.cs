// Written for the build: the "callback_param" value RevisionControl.SsoLogedinAsync sends with the
// SSO ticket (userRegionSsoTicket); no file of the tree declares it. It names the kind of client the
// SSO callback returns to. The number is not known from the tree; 1 is used (0 stays "none").
namespace amazon.lib
{
    public enum SsoCallbackParam
    {
        None = 0,
        /// <summary>The desktop application signs in through the SaaS SSO page.</summary>
        SaasDesktopApp = 1,
    }
}
