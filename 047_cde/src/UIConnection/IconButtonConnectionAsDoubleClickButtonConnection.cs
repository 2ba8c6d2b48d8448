/*
 * Adapts an icon-button connection to the double-click interface. Visibility and interactability
 * pass straight through, a single click does nothing, and a double-click calls the wrapped Click.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UIConnection
{
    public class IconButtonConnectionAsDoubleClickButtonConnection : IDoubleClickButtonConnection
    {
        readonly IIconButtonConnection _connection;

        public IconButtonConnectionAsDoubleClickButtonConnection(IIconButtonConnection connection)
        {
            _connection = connection;
        }

        public IGetEventedProperty<bool> interactable => _connection.interactable;

        public IGetEventedProperty<bool> visible => _connection.visible;

        public void Click()
        {
        }

        public void DoubleClick()
        {
            _connection.Click();
        }
    }
}
