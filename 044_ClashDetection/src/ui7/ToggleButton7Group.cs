/*
 * Keeps one toggle in its list on at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui7
{
    public class ToggleButton7Group : MonoBehaviour
    {
        [SerializeField]
        private List<ToggleButton7> toggles;

        public void Toggle(ToggleButton7 toggle)
        {
            // Clicking the toggled button leaves it on; the others are turned off with
            // notification.
            foreach (var t in toggles)
            {
                t.SetIsToggled(t == toggle, false);
            }
        }

        public void RegisterToggle(ToggleButton7 toggleBtn)
        {
            // Duplicates are ignored; a new toggle is added and turned off.
            if (toggles.Contains(toggleBtn))
            {
                return;
            }
            toggles.Add(toggleBtn);

            toggleBtn.SetIsToggled(false, false);
        }

    }
}
