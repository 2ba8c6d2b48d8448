/*
 * A colour asset with default, hover and passive colours for marker elements.
 */
using UnityEngine;

namespace issueTracker
{

    [CreateAssetMenu(menuName = "UI/Styles/ColorScheme")]
    public class ColorSchemeSO : ScriptableObject
    {
        public Color Default;
        public Color Hover;
        public Color Passive;
    }
}
