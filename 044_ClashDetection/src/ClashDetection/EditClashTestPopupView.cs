/*
 * Holds the serialized scene references that EditClashTestPopup drives. For each side there is a
 * caption text, a search set picker, a colour swatch and its fallback colour. Shared items are the
 * view-only OK button, the warning strip and the sharing popup.
 */
using ClashDetection.GroupingPopupComponents;
using static HelperV5;
using SearchSetPickerComponent;
using UnityEngine;
using UnityEngine.UI;
using static SearchSetPickerComponent.SearchSetPickerComponentController;

namespace ClashDetection
{
    public class EditClashTestPopupView : PopupBaseView
    {
        public Text TitleSearchSetPickerA;
        public SearchSetPickerComponentController SearchSetPickerA;
        public Image SelectionAColorElement;
        public Color SelectionADefaultColor;
        public Text TitleSearchSetPickerB;
        public SearchSetPickerComponentController SearchSetPickerB;
        public Image SelectionBColorElement;
        public Color SelectionBDefaultColor;
        public Button ViewModeButtonOk;
        public EditClashTestPopupWarningElement WarningElement;
        public ShareSearchSetsPopup ShareSearchSetsPopup;
    }
}
