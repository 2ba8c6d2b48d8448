/*
 * One sorting option row: a toggle and a label with an inspector-set height of 32 by default.
 * Toggle clicks are raised again as OnClick.
 */
using System;
using ui6;
using UI;
using UnityEngine;

namespace issue.sorting
{
    public class SortingTypeView : BaseView5, ISortingTypeView
    {
        [SerializeField] private ToggleButton6 toggle;
        [SerializeField] private ZText label;
        
        [SerializeField] private float height = 32f;
        
        public float Height => height;
        
        public event Action OnClick;
        
        private void Awake()
        {
            // Wired in Awake, so OnClick fires only for clicks after the object has awoken.
            toggle.OnClick.AddListener(DispatchClick);
        }

        public void SetText(string caption)
        {
            label.text = caption;
        }
        
        public void SetState(bool isOn)
        {
            toggle.SetState(isOn);
        }
        
        private void DispatchClick()
        {
            OnClick?.Invoke();
        }
    }
}
