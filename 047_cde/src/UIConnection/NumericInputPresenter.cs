/*
 * Binds an InputField to an integer property. The property's value is written into the field, and
 * finished edits that parse as integers are passed to a done handler. After each edit the field
 * shows the property's current value again, not the typed text.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace UIConnection
{
    public class NumericInputPresenter
    {
        InputField input;
        public NumericInputPresenter(InputField input)
        {
            this.input = input;
            input.onEndEdit.AddListener(HandleEditDone);
        }

        private void HandleEditDone(string result)
        {
            int val;
            if (int.TryParse(result, out val))
            {
                // Text that does not parse, such as "12a", never reaches the handler.
                doneHandler?.Invoke(val);
            }

            // The text is reset to the connected value, for example "5" after typing "12a", or "0"
            // when there is no connection. A changed value appears only when the property itself
            // changes.
            input.text = connection?.Value.ToString() ?? "0";
            if (connection == null)
            {
                UnityEngine.Debug.LogError("Exception: input active without connection");
            }
        }

        private IGetEventedProperty<int> connection;
        private Action<int> doneHandler;

        public void Connect(IGetEventedProperty<int> pConnection, Action<int> doneHandler)
        {
            // The handler is replaced even when the new connection is null.
            this.doneHandler = doneHandler;
            if (connection != null)
            {
                connection.OnChanged -= HandlePropChanged;
            }

            connection = pConnection;
            connection?.SetHandlerAndCall(HandlePropChanged);


            SetVisible(connection != null);
        }

        private void HandlePropChanged(int val)
        {
            // HandleEditDone is detached while the field is deactivated and its text replaced, so
            // any end-edit raised by these steps does not feed the value back to the done handler.
            input.onEndEdit.RemoveListener(HandleEditDone);
            if(input.isFocused)
            {
                input.DeactivateInputField();
            }

            input.text = val.ToString();
            input.onEndEdit.AddListener(HandleEditDone);
        }

        private void SetVisible(bool value)
        {
            input.gameObject.SetActive(value);
        }
    }
}
