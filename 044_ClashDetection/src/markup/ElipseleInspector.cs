/*
 * ElipseleInspector declares no members, so it behaves exactly as PrimitiveInspector.
 */
using ui.common;
using ui.text;
using UnityEngine;
using vim;

namespace markup
{
    public class ElipseleInspector : PrimitiveInspector
    {
    }
}
