/*
 * Binds a Button to an icon-button connection. Clicks go to the connection's Click, and its
 * visible and interactable properties drive the GameObject's active state and the button's
 * interactable flag. Reconnecting detaches handlers from the previous connection, and a null
 * connection hides the button.
 */
using aux;
using UnityEngine.UI;

namespace UIConnection
{
    public class IconBtnPresenter
    {
        Button btn;
        public IconBtnPresenter(Button btn)
        {
            this.btn = btn;
            // The listener stays for the presenter's lifetime; with no connection, clicks do
            // nothing.
            btn.onClick.AddListener(Btn_clickCallback);
        }

        private IIconButtonConnection connection;

        public void Connect(IIconButtonConnection pConnection)
        {
            if (connection != null)
            {
                connection.visible.OnChanged -= Visible_OnChanged;
                connection.interactable.OnChanged -= Interactable_OnChanged;
            }

            connection = pConnection;

            if (connection != null)
            {
                connection.visible.SetHandlerAndCall(Visible_OnChanged);
                connection.interactable.SetHandlerAndCall(Interactable_OnChanged);
            }
            else
            {
                // Only visibility is reset here; the interactable flag keeps its last value.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback()
        {
            connection?.Click();
        }

        private void Interactable_OnChanged(bool value)
        {
            btn.interactable = value;
        }

        private void Visible_OnChanged(bool value)
        {
            btn.gameObject.SetActive(value);
        }
    }
}
