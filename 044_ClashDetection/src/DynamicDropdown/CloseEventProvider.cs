/*
 * Relays a parameterless close signal from hotkey handlers to whatever subscribed to
 * CloseFromHotKeys.
 */
using aux;

namespace DynamicDropdown
{
    public class CloseEventProvider
    {
        public event System.Action CloseFromHotKeys;

        public void FireCloseFromHotKeysEvent()
        {
            CloseFromHotKeys?.Invoke();
        }
    }
}
