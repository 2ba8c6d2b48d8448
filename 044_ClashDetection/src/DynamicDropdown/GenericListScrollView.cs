/*
 * Scroll view exposing its custom-height list builder, assigned in the inspector.
 */
using ui6;
using UnityEngine;

namespace DynamicDropdown
{
    public class GenericListScrollView : DynamicElementView
    {
        [SerializeField]
        public CustomHeightListBuilder5 CustomHeightListBuilder;
    }
}
