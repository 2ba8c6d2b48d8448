/*
 * Binds a toggle to the scene's test-fit display. The constructor hooks clicks and test-fit state
 * changes and syncs at once. A click inverts IsShowTestFit, and the toggle is interactable only
 * while a test fit exists.
 */
using ui6;
using UnityEngine;
using UnityEngine.Events;

namespace BottomToolbar
{
    public sealed class TestFitToggle
    {
        private readonly ToggleButton6 toggle;

        public TestFitToggle(ToggleButton6 toggle)
        {
            this.toggle = toggle;
            this.toggle.OnClick.AddListener(SwitchState);

            SceneBuilder.OnTestFitStateChanged += UpdateToggleState;
            UpdateToggleState();
        }

        private static void SwitchState()
        {
            SceneBuilder.Instance.IsShowTestFit = !SceneBuilder.Instance.IsShowTestFit;
        }

        private void UpdateToggleState()
        {
            SceneBuilder sceneBuilder = SceneBuilder.Instance;
            bool toggleButtonVisibility = sceneBuilder != null && sceneBuilder.IsExistTestFit;
            toggle.SetInteractable(toggleButtonVisibility);
            // With no scene or no test fit, the toggle shows off whatever IsShowTestFit holds.
            toggle.SetState(toggleButtonVisibility && sceneBuilder.IsShowTestFit);
        }
    }
}
