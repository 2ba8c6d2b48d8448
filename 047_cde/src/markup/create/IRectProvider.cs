/*
 * Supplies a Unity Rect on request; IMarkupLayerBase inherits it.
 */
using UnityEngine;

namespace markup.create
{
    public interface IRectProvider
    {
        Rect GetRect();
    }
}
