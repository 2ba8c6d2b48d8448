/*
 * View holding the category and property picker used by SelectPropertyPopup.
 */
using ClashDetection.GroupingPopupComponents;
using UnityEngine;

namespace ClashDetection
{
    public class SelectPropertyPopupView : PopupBaseView
    {
        public CategoryAndPropertyPickers CategoryAndPropPicker;        
    }
}
