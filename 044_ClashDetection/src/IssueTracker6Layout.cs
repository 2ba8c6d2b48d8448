/*
 * Ties each issue tracker panel's visibility to an evented bool property from GUIMarkers. It can
 * also hide every panel canvas for a while and later restore each one from its property's current
 * value. Init must run before the disable and restore calls, because it fills the
 * property-to-panel map they iterate.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class IssueTracker6Layout : MonoBehaviour {
    [SerializeField]
    Panel filterPanel;
    [SerializeField]
    Panel filterRightPanel;
    [SerializeField]
    Panel chatPanel;
    [SerializeField]
    Panel infoPanel;

    [System.Serializable]
    class Panel {
        [SerializeField]
        Canvas canvas;
        [SerializeField]
        LayoutElement layoutElement;

        /// <summary>
        /// Setting ignoreLayout when the panel is hidden lets the layout group close the gap the
        /// panel would otherwise keep.
        /// </summary>
        public void SetIsEnabled(bool value) {
            canvas.enabled = value;
            layoutElement.ignoreLayout = !value;
        }

        /// <summary>
        /// Only the canvas changes here, so a panel hidden this way keeps its layout space.
        /// </summary>
        public void ToggleCanvas(bool value) {
            canvas.enabled = value;
        }
    }

    public void Init(GUIMarkers guiMarkers) {
        RegisterPanel(guiMarkers.IsChatVisible, chatPanel);
        RegisterPanel(guiMarkers.IsInfoVisible, infoPanel);
        RegisterPanel(guiMarkers.IsFiltersVisible, filterPanel);

        // The right filter panel is driven by the filters property and the filter-right property,
        // combined through AllTrueProps.
        var isFiltersAndFilterRighVisible = new AllTrueProps(new IGetEventedProperty<bool>[] {
            guiMarkers.IsFiltersVisible,
            guiMarkers.IsFilterRightPanelVisible
        });
        RegisterPanel(isFiltersAndFilterRighVisible, filterRightPanel);
    }

    void RegisterPanel(IGetEventedProperty<bool> isVisible, Panel panel) {
        Dictionary<IGetEventedProperty<bool>, Panel> prop2panel = this.prop2panel;
        prop2panel[isVisible] = panel;

        isVisible.SetHandlerAndCall(panel.SetIsEnabled);
    }

    Dictionary<IGetEventedProperty<bool>, Panel> prop2panel = new Dictionary<IGetEventedProperty<bool>, Panel>();

    public void DisableAllCanvases() {
        foreach (var panel in prop2panel.Values) {
            panel.ToggleCanvas(false);
        }
    }

    public void RestoreAllCanvases() {
        foreach (var item in prop2panel) {
            var panel = item.Value;
            var isVisible = item.Key.Value;
            panel.SetIsEnabled(isVisible);
        }
    }
}
