/*
 * Logic-side wrapper that registers the libraries screen under its screen enum and forwards
 * ShowConnect, ShowEdit and OnComplete straight to the view.
 */
using application.logic;

namespace integration.sharepoint
{
    public class ConnectSharepointLibrariesScreenLogic : AbstractSharepointScreenLogic<ConnectSharepointLibrariesScreen>, IConnectSharepointLibrariesScreen
    {
        protected override ScreensEnum ScreenEnum => ScreensEnum.CONNECT_SHAREPOINT_LIBRARIES_SCREEN;
        /// <summary>
        /// Stores no handlers of its own. Subscriptions go onto the view's event, so they fire from
        /// the view's CloseOnComplete.
        /// </summary>
        public event System.Action OnComplete
        {
            add => View.OnComplete += value;
            remove => View.OnComplete -= value;
        }

        public void ShowConnect(string hostName)
        {
            View.ShowConnect(hostName);
        }

        public void ShowEdit()
        {
            View.ShowEdit();
        }
    }

    public sealed class SharepointLibraryDropdownItem : DropdownItemBase
    {
        public void Refresh(string value, bool isToggled)
        {
            Refresh(value, isToggled, isToggled, false);
        }
    }
}
