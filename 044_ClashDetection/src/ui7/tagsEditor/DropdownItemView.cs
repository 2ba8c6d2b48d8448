/*
 * A selectable dropdown list entry with a "new" marker that can be shown or hidden; SetIsNew
 * returns the item so calls can chain.
 */
using UnityEngine;

namespace ui7.tagsEditor
{
    public class DropdownItemView : SimpleSelectableDropdownListElement7
    {
        [SerializeField]
        private GameObject isNewContainer;
        
        public DropdownItemView SetIsNew(bool value)
        {
            isNewContainer.SetActive(value);
            return this;
        }
    }
}
