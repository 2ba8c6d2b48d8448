/*
 * Binds an icon button view to a connection model. The button's clicks are forwarded to the
 * connection. The connection's visible and interactable properties drive whether the button is
 * shown and whether it can be clicked. Connect can be called again to switch models or to detach.
 */
using aux;
using iGUI;
using ui.common;
using UnityEngine;

namespace IGUIConnection
{
    public class IconBtnPresenter
    {
        private readonly Area btn;
        private IIconButtonConnection connection;
        
        public IconBtnPresenter(Area btn)
        {
            this.btn = btn;
            btn.clickCallback += Btn_clickCallback;
        }

        /// <summary>
        /// Removes the handlers from the previous connection first, so that a replaced model no
        /// longer updates this button. The new handlers are set through SetHandlerAndCall.
        /// </summary>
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
                // A null connection hides the button. Its interactable state is left as it was.
                Visible_OnChanged(false);
            }
        }

        void Btn_clickCallback()
        {
            connection?.Click();
        }

        private void Interactable_OnChanged(bool value)
        {
            btn.Interactable = value;
        }

        private void Visible_OnChanged(bool value)
        {
            btn.setEnabled(value);
        }
    }
}
