/*
 * Drives a ToggleActive5 from a boolean property; with no connection the toggle is set to false.
 */
using aux;
using ui5;

namespace UIConnection
{
    public class VisibilityPresenter
    {
        ToggleActive5 toggleGO;
        public VisibilityPresenter(ToggleActive5 toggleGO)
        {
            this.toggleGO = toggleGO;
        }

        private IGetEventedProperty<bool> connection;

        public void Connect(IGetEventedProperty<bool> pConnection)
        {
            if (connection != null)
            {
                // Detaching first stops the previous property from still driving this toggle.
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
            toggleGO.SetState(value);
        }
    }
}
