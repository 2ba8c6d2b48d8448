/*
 * Same pattern as the icon button presenter, with a third property, state, that drives the toggle.
 * Clicks go to the connection. The connection's visible, interactable and state properties are
 * mirrored onto the toggle button, and calling Connect again replaces or clears the model.
 */
using aux;
using ui.common;
using UnityEngine;

namespace IGUIConnection
{
    public class IconTogglePresenter
    {
        private readonly ToggleButton btn;
        private IIconToggleButtonConnection connection;

        public IconTogglePresenter(ToggleButton btn)
        {
            this.btn = btn;
            btn.clickCallback += Btn_clickCallback;
        }

        /// <summary>
        /// Removes all three handlers from the old connection before binding the new one.
        /// </summary>
        public void Connect(IIconToggleButtonConnection pConnection)
        {
            if (connection != null)
            {
                connection.visible.OnChanged -= Visible_OnChanged;
                connection.interactable.OnChanged -= Interactable_OnChanged;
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
                // With no connection, the toggle is hidden. Its state is not reset.
                Visible_OnChanged(false);
            }
        }

        void Btn_clickCallback()
        {
            connection?.Click();
        }

        /// <summary>
        /// Maps true to toggle state 1 and false to 0.
        /// </summary>
        private void State_OnChanged(bool value)
        {
            btn.CurrentState = value ? 1 : 0;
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
