/*
 * Pairs a tab's toggle button with the preference screen type that the tab shows.
 */
using UnityEngine;

namespace ui7.preferences
{
    public sealed class PreferencesTabView7 : MonoBehaviour
    {
        [field: SerializeField] public ToggleButton7      toggle     { get; private set; }
        [field: SerializeField] public PreferencesScreenEnum ScreenType { get; private set; }
    }
}
