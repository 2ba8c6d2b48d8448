/*
 * Tumbler view using TumblerButton6 buttons; the generic base supplies all behavior.
 */
using UnityEngine;
using UnityEngine.Events;

namespace ui6
{
    public class Tumbler6 : TumblerGenericView<TumblerButton6>
    {
    }
}
