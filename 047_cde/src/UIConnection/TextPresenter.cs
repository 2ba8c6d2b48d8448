/*
 * Mirrors a string property into a Text label, and shows the label only while a connection is set.
 */
using aux;
using UnityEngine.UI;

namespace UIConnection
{
    public class TextPresenter
    {
        Text label;
        public TextPresenter(Text label)
        {
            this.label = label;
        }

        private IGetEventedProperty<string> connection;

        public void Connect(IGetEventedProperty<string> pConnection)
        {
            if (connection != null)
            {
                // Detaching first stops the previous property from still writing into this label.
                connection.OnChanged -= SetText;
            }

            connection = pConnection;
            connection?.SetHandlerAndCall(SetText);
            label.gameObject.SetActive(connection != null);
        }

        void SetText(string value)
        {
            label.text = value;
        }
    }
}
