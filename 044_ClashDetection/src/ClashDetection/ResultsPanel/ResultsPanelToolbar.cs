/*
 * Exposes the results panel toolbar controls, such as the rename, grouping, clash detection and
 * sync buttons, as public references for other code to wire up. It has no behaviour of its own.
 */
using AppProfiler;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
    public class ResultsPanelToolbar : MonoBehaviour
    {
        public Button ButtonRename;
        public Button ButtonNewEmptyGroup;
        public Button ButtonGroup;
        public Button ButtonUngroup;
        public Image ButtonUngroupIcon;
        public StaticTooltip ButtonUngroupTooltip;
        public Button ButtonRunClashDetection;
        public Button ButtonSyncWithIT;
        public ui6.ToggleButton6 ToggleButtonViewSettings;
        public ui6.ToggleButton6 ToggleButtonClashSettings;
        public Button ButtonRunClashDetectionAndSyncWithIT;
        public DropdownButton DropdownButtonMore;
    }
}
