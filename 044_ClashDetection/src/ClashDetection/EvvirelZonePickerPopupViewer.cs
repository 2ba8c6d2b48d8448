/*
 * View references for EvvirelZonePickerPopup: the search set picker, the warning panel it toggles
 * and the warning text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class EvvirelZonePickerPopupViewer : ClashDetection.GroupingPopupComponents.PopupBaseView
    {
        public SearchSetPickerComponent.SearchSetPickerComponentController SearchSetPickerComponent;
        public GameObject WarningContent;
        public Text WarningText;
    }
}
