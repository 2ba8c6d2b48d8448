// Written from its callers (the search-set picker elements' toggleStyle): a ToggleInteractable5 that
// shows its state as a colour, as ColorToggle5 does, with its own pair of colours while passive.
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [ExecuteInEditMode]
    public class ColorToggleInteractable5 : ToggleInteractable5
    {
        [SerializeField]
        private Graphic elem;
        [SerializeField]
        private Color off;
        [SerializeField]
        private Color on;
        [SerializeField]
        private Color passiveOff;
        [SerializeField]
        private Color passiveOn;

        protected override void RefreshView()
        {
            if (elem == null)
                elem = GetComponent<Graphic>();

            if (elem == null)
                return;

            elem.color = IsInteractable ? (_state ? on : off) : (_state ? passiveOn : passiveOff);
        }
    }
}
