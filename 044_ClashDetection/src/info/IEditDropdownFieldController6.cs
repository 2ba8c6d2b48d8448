/*
 * Field editor controller that places its dropdown from an edit button within a safe area.
 */
using input2;
using UnityEngine;

namespace info
{
    public interface IEditDropdownFieldController6 : IFieldEditorController
    {
        void CorrectLayout(RectTransform editBtnTransform, RectTransform safeArea);
    }
}
