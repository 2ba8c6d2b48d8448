/*
 * A field-only marker attribute deriving from Unity's PropertyAttribute, with no data.
 */
using System;
using UnityEngine;

namespace aux
{
    [AttributeUsage(AttributeTargets.Field)]
    public class LayerMaskAttribute : PropertyAttribute
    {
    }
}
