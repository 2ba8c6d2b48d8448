/*
 * Serialized button element view holding the height used as the presenter's layout height, the
 * Button whose clicks are forwarded, and the caption Text.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class SingleButtonView : DynamicElementView
    {
        [field: SerializeField] public float Height { get; private set; }

        [field: SerializeField] public Button Button { get; private set; }
        [field: SerializeField] public Text CaptionFiled { get; private set; }
    }
}
