/*
 * Binds a ButtonToggle5 to a toggle connection. Clicks go to the connection, and its visible,
 * interactable and state properties drive the GameObject's active state, the toggle's
 * interactability and its on/off state. Connect detaches all three handlers from the previous
 * connection before attaching the new one.
 */
using aux;
using ui;
using UIConnection;
using ui5;

namespace UIConnection
{
    public class IconTogglePresenter
    {
        ButtonToggle5 btn;
        public IconTogglePresenter(ButtonToggle5 btn)
        {
            this.btn = btn;
            // Subscribed once; clicks made while no connection is set are ignored.
            btn.clickCallback += Btn_clickCallback;
        }

        private IIconToggleButtonConnection connection;

        public void Connect(IIconToggleButtonConnection pConnection)
        {
            if (connection != null)
            {
                connection.visible.OnChanged -= Visible_OnChanged;
                connection.interactable.OnChanged -= Interactable_OnChanged;
                // All three handlers must be detached, or the old connection would keep changing
                // this toggle.
                connection.state.OnChanged -= State_OnChanged;
            }

            connection = pConnection;

            if (connection != null)
            {
                connection.visible.SetHandlerAndCall(Visible_OnChanged);
                connection.interactable.SetHandlerAndCall(Interactable_OnChanged);
                connection.state.SetHandlerAndCall(State_OnChanged);
            }
            else
            {
                // A null connection only hides the toggle; its state and interactability keep
                // their last values.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback()
        {
            connection?.Click();
        }

        private void State_OnChanged(bool value)
        {
            btn.SetState(value);
        }

        private void Interactable_OnChanged(bool value)
        {
            btn.SetInteractable(value);
        }

        private void Visible_OnChanged(bool value)
        {
            btn.gameObject.SetActive(value);
        }

    }
}
