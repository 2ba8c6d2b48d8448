/*
 * Shows an evented property's value in a Text label, formatted by the given function or by
 * ToString when that function is null. The label is hidden while no connection is set.
 */
using System;
using aux;
using UnityEngine.UI;

namespace UIConnection
{
    public class FormattedTextPresenter<TData>
    {
        private readonly Text _label;
        private IGetEventedProperty<TData> _connection;
        private Func<TData, string> _formatter;

        public FormattedTextPresenter(Text text)
        {
            _label = text;
        }

        public void Connect(IGetEventedProperty<TData> connection, Func<TData, string> formatter)
        {
            if (_connection != null)
            {
                _connection.OnChanged -= SetText;
            }

            // The formatter is assigned before the new connection is attached, so any SetText call
            // triggered by that step uses it.
            _formatter = formatter;
            _connection = connection;
            _connection?.SetHandlerAndCall(SetText);
            _label.gameObject.SetActive(_connection != null);
        }

        void SetText(TData data)
        {
            _label.text = _formatter != null ? _formatter(data) : data.ToString();
        }
    }
}
