/*
 * Binds a DoubleClickButton to a connection. Clicks and double-clicks are forwarded to it, while
 * its visible and interactable properties drive the GameObject's active state and the inner
 * Button's interactable flag. Connect swaps connections, detaching the old handlers first, and a
 * null connection hides the button. An icon-button connection is wrapped, so that only a
 * double-click calls its Click.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace UIConnection
{
    public class DoubleClickButtonPresenter
    {
        private readonly DoubleClickButton _button;
        public DoubleClickButtonPresenter(DoubleClickButton button)
        {
            this._button = button;
            // These listeners are added once and never removed; clicks that arrive while no
            // connection is set are ignored.
            _button.onClick.AddListener(Button_clickCallback);
            _button.onDoubleClick.AddListener(Button_doubleClickCallback);
        }

        private IDoubleClickButtonConnection _connection;

        private void Button_clickCallback()
        {
            _connection?.Click();
        }

        private void Button_doubleClickCallback()
        {
            _connection?.DoubleClick();
        }

        public void Connect(IIconButtonConnection connection)
        {
            IDoubleClickButtonConnection doubleClickConnection = null;
            if (connection != null)
            {
                doubleClickConnection = new IconButtonConnectionAsDoubleClickButtonConnection(connection);
            }
            Connect(doubleClickConnection);
        }

        public void Connect(IDoubleClickButtonConnection connection)
        {
            // Detaching first stops the old connection from still driving this button after the
            // swap.
            if (_connection != null)
            {
                _connection.visible.OnChanged -= Visible_OnChanged;
                _connection.interactable.OnChanged -= Interactable_OnChanged;
            }

            _connection = connection;

            if (_connection != null)
            {
                _connection.visible.SetHandlerAndCall(Visible_OnChanged);
                _connection.interactable.SetHandlerAndCall(Interactable_OnChanged);
            }
            else
            {
                // With no connection the button is only hidden; its interactable flag keeps its
                // last value.
                Visible_OnChanged(false);
            }
        }

        private void Interactable_OnChanged(bool isInteractable)
        {
            _button.button.interactable = isInteractable;
        }

        private void Visible_OnChanged(bool isVisible)
        {
            _button.gameObject.SetActive(isVisible);
        }
    }
}
