/*
 * Combo box for the source project that locks itself when only one project is offered.
 */
using System.Collections.Generic;
using UnityEngine;

namespace settings.transfer.import
{
    public class ProjectSelectionComboBox : OneSelectToggleDropdownWithCanvas<ProjectWrapper>
    {
        [Header("Custom Options")]
        [SerializeField]
        private int maxVisibleElements;

        public void Refresh(List<ProjectWrapper> elements)
        {
            // With one project, index 0 is preselected and input disabled; otherwise index -1
            // leaves nothing selected.
            if (elements.Count == 1)
            {
                Refresh(elements, maxVisibleElements, 0);
                Interactable = false;
            }
            else
            {
                Refresh(elements, maxVisibleElements, -1);
                Interactable = true;
            }
        }

        public void DeselectItem()
        {
            SelectByIndex(-1, true);
        }
    }
}
