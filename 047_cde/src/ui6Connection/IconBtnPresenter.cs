/*
 * Presenters that bind Unity buttons and objects to evented connection properties. Connect
 * unsubscribes from the previous connection and then subscribes to the new one through
 * SetHandlerAndCall. Passing null hides the object. Clicks are forwarded to the connected object
 * and do nothing when none is connected.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;
using aux;

namespace ui6Connection
{
    public class IconBtnPresenter
    {
        private Button button;
        private IIconButtonConnection connection;

        public IconBtnPresenter(Button button)
        {
            this.button = button;
            button.onClick.AddListener(Btn_clickCallback);
        }

        public void Connect(IIconButtonConnection pConnection)
        {
            // Handlers are removed from the old connection first, so it can no longer toggle this
            // button after a switch.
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
                // Null hides the button and leaves its interactable state as it was.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback()
        {
            connection?.Click();
        }

        private void Interactable_OnChanged(bool value)
        {
            button.interactable = value;
        }

        private void Visible_OnChanged(bool value)
        {
            button.gameObject.SetActive(value);
        }
    }

    /// <summary>
    /// Same binding as IconBtnPresenter, but the interactable state goes through the toggle
    /// button's SetInteractable.
    /// </summary>
    public class ToggleButton6Presenter
    {
        private ToggleButton6 button;
        private IIconButtonConnection connection;

        public ToggleButton6Presenter(ToggleButton6 button)
        {
            this.button = button;
            button.OnClick.AddListener(Btn_clickCallback);
        }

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
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback()
        {
            connection?.Click();
        }

        private void Interactable_OnChanged(bool value)
        {
            button.SetInteractable(value);
        }

        private void Visible_OnChanged(bool value)
        {
            button.gameObject.SetActive(value);
        }
    }

    /// <summary>
    /// Binds only the active state of a GameObject to a bool property. A null connection
    /// deactivates the object.
    /// </summary>
    public class VisibilityPresenter
    {
        private GameObject gameObject;
        private IGetEventedProperty<bool> connection;

        public VisibilityPresenter(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        public void Connect(IGetEventedProperty<bool> pConnection)
        {
            if (connection != null)
            {
                connection.OnChanged -= SetVisible;
            }
            connection = pConnection;
            if (connection != null)
            {
                connection.SetHandlerAndCall(SetVisible);
            }
            else
            {
                SetVisible(false);
            }
        }

        private void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }
    }
}
