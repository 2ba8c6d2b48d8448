/*
 * Checkbox cell for a regular tree row: it shows a state given from outside and passes checkbox
 * clicks on as an event with no arguments.
 */
using System;
using UnityEngine;
using ui5;
using ui6;

namespace V50
{
    public class ObjectsTreeElementViewCheckbox : BaseView5
    {
        [SerializeField] ButtonToggle5 checkbox;

        public event Action OnClick;

        void Awake()
        {
            checkbox.clickCallback += HandleCheckboxClick;
        }

        public void Refresh(bool state)
        {
            checkbox.SetState(state);
        }

        void HandleCheckboxClick()
        {
            OnClick?.Invoke();
        }

        public void SetHeight(int elemHeight)
        {
            // Only the height changes; the current width is kept.
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
        }
    }
}
