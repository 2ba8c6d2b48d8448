/*
 * Pairs a dropdown entry's caption text with its toggle button.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class DropdownButton : MonoBehaviour
    {
        public Text         caption;
        public ToggleButton6 Toggle;
    }
}
