/*
 * Adds a toggled flag to the aggregated hover and interactable state and passes all three to each
 * ToggleStyleController.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui6.styles
{
    public class ToggleSelectableStateAgregator : SelectableStateAgregatorBase<ToggleStyleController>
    {
        [SerializeField] private bool isToggled;

        public void SetIsToggled(bool value)
        {
            // Changing the toggled flag repaints all controllers at once.
            isToggled = value;
            RefreshStyles();
        }

        protected override void RefreshStyles()
        {
            foreach (ToggleStyleController controller in styleControllers)
            {
                controller.Refresh(isHover, isInteractable, isToggled);
            }
        }

        [ContextMenu("Collect controllers")]
        private void CollectControllers()
        {
            // Replaces the list with every ToggleStyleController on this GameObject and its active
            // children; nothing is repainted until the next state change.
            styleControllers = new List<ToggleStyleController>(GetComponentsInChildren<ToggleStyleController>());
        }
    }
}
