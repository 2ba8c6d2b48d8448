/*
 * Keeps the input field's iOSHeightCorrection equal to the bottom toolbar height, plus an extra 48
 * while the collaboration admin panel window is visible. It recomputes the value in Awake and
 * whenever that window's visibility changes.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sets the correction height for `input field` component 
/// </summary>
public class InputFieldHeightCorrectionController : MonoBehaviour {
    [SerializeField] InputField inputField;

    void Awake() {
        RefreshCorrectionHeight();
        Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.onVisibilityChanged += OnAdminPanelVisibilityChanged;
    }

    void OnDestroy() {
        if (Singleton<collaboration.iGUICollaborationAdminPanelWindow>.IsInstantiated())
            Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.onVisibilityChanged -= OnAdminPanelVisibilityChanged;
    }

    private void OnAdminPanelVisibilityChanged(bool isVisible) {
        RefreshCorrectionHeight();
    }

    private void RefreshCorrectionHeight() {
        float height = MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
        // For example, a toolbar height of 100 gives 148 with the admin panel shown and 100 with
        // it hidden.
        var adminHeight = Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.Visible ? 48 : 0;
        inputField.iOSHeightCorrection = height + adminHeight;
    }
}
