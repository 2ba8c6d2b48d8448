/*
 * Holds the scene references for the clash metadata popup: the title text that shows the test
 * name, the collect-all checkbox and one warning-capable toggle row per metadata category.
 */
using UnityEngine;
using UnityEngine.UI;

using ClashDetection.GroupingPopupComponents;

namespace ClashDetection
{
    public class ClashMetadataPopupView : PopupBaseView
    {
        public Text TitleClashTestName;
        public EditableToggleWithWarning CheckboxCollectAllMetadata;
        public EditableToggleWithWarning FieldLevel;
        public EditableToggleWithWarning FieldRoom;
        public EditableToggleWithWarning FieldSpace;
        public EditableToggleWithWarning FieldEvvirelZone;
        public EditableToggleWithWarning FieldArea;
        public EditableToggleWithWarning FieldGrids;
    }
}
