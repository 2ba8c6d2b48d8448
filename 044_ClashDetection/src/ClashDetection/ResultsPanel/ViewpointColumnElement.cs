/*
 * A results-table cell that shows or hides a viewpoint icon and sets a matching tooltip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel {
    public class ViewpointColumnElement : ColumnElement {
        // ============ Fields
        [SerializeField] private Image icon;
        [SerializeField] private StaticTooltip tooltip;
        
        // ============ Functions
        public void Refresh(bool isIconVisible, bool isGroup) {
            icon.gameObject.SetActive(isIconVisible);

            // The tooltip text stays null when the icon is hidden. Otherwise isGroup chooses
            // between the group tip and the single-clash tip.
            string captionText = null;
            if (isIconVisible) {
                captionText = isGroup
                    ? aux.UserText.ClashDetection_ResultPanel_Headers_Viewpoint_Group_Tip
                    : aux.UserText.ClashDetection_ResultPanel_Headers_Viewpoint_Clash_Tip;
            }
            tooltip.SetText(captionText);
        }
        
        public override SelInspector.ButtonStateController GetButtonStateController() {
            return null;
        }
    }
}
