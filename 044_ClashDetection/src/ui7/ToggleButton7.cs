/*
 * A toggle button that can work alone or inside a ToggleButton7Group. Clicks go to the group's
 * Toggle, which turns on only this button, or else flip IsToggled. Each change is mirrored into
 * SelectableBehaviour, which ToggleButton7StyleController reads to choose its style layer.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class ToggleButton7 : MonoBehaviour
    {
        [SerializeField]
        private Button clickArea = null;
        [SerializeField]
        private InteractableBehaviour interactableBehaviour = null;
        [SerializeField]
        private ToggleButton7Group linkedToGroup = null;
        [SerializeField]
        private SelectableBehaviour selectableBehaviour = null;

        public bool IsToggled { get; private set; } = false;

        public event System.Action OnViewRefreshed;
        public event System.Action<bool> OnIsToggledChanged;

        private void Awake()
        {
            clickArea.onClick.AddListener(OnClickedHandler);

            if (linkedToGroup != null)
            {
                // Registering resets this button to untoggled, raising OnIsToggledChanged if it
                // was on.
                linkedToGroup.RegisterToggle(this);
            }
        }

        private void OnClickedHandler()
        {
            if (linkedToGroup)
            {
                linkedToGroup.Toggle(this);
            }
            else
            {
                SetIsToggled(!IsToggled);
            }
        }

        public void SetIsToggled(bool value, bool silent = false)
        {
            if (IsToggled == value)
            {
                return;
            }

            IsToggled = value;
            // Kept in step with IsToggled so the style controller sees the change through
            // SelectedChanged.
            selectableBehaviour.SetSelected(IsToggled);

            if (!silent)
            {
                // silent holds back only OnIsToggledChanged; OnViewRefreshed still fires.
                OnIsToggledChanged?.Invoke(IsToggled);
            }
            OnViewRefreshed?.Invoke();
        }

        public void SetIsInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }

        public void ClearToggleChangedEventListeners()
        {
            // Removes every OnIsToggledChanged subscriber; OnViewRefreshed subscribers stay.
            OnIsToggledChanged = null;
        }
    }
}
