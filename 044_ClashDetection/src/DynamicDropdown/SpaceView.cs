/*
 * Spacer view exposing the LayoutElement whose height the presenter sets.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class SpaceView : DynamicElementView
    {
        [field: SerializeField] public LayoutElement HeightElement { get; private set; }
    }
}
