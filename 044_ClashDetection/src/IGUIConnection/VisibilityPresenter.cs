/*
 * Shows or hides an iGUI element to follow a boolean evented property. Connect swaps the property;
 * the old subscription is removed before the new one is set up.
 */
using aux;
using iGUI;

namespace IGUIConnection
{
    public class VisibilityPresenter
    {
        private readonly iGUIElement toggleGO;
        IGetEventedProperty<bool> connection;

        public VisibilityPresenter(iGUIElement toggleGO)
        {
            this.toggleGO = toggleGO;
        }

        /// <summary>
        /// Passing null detaches from the old property and hides the element.
        /// </summary>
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
            toggleGO.setEnabled(value);
        }
    }
}
