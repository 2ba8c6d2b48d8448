/*
 * Adds to the picker dropdown an error row and a scroll area whose preferred width is set from
 * outside and kept between a minimum and a maximum.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using ui.groups_list;
using aux;

namespace UserProps
{
    public class ListInfoValuePickerDropdown : info.ListInfoPickerDropdown
    {
        [Header("Value Picker Data")]
        [SerializeField] private RectTransform errorHolder;
        [SerializeField] private ZText errorLabel;
        [SerializeField] private LayoutElement scrollLayout;
        [SerializeField] private float minAllowedWidth = 200f;
        [SerializeField] private float maxAllowedWidth = 800;

        public float PreferredScrollWidth 
        {
            // The value is clamped on write. With the default limits, 950 becomes 800 and 50
            // becomes 200.
            set => scrollLayout.preferredWidth = Mathf.Clamp(value, minAllowedWidth, maxAllowedWidth); 
            get => scrollLayout.preferredWidth;
        }
        
        public void SetError(string caption)
        {
            errorLabel.text = caption;
            
            // A null or empty caption hides the error row; any other text shows it.
            bool hasCaption = !String.IsNullOrEmpty(caption);
            errorHolder.gameObject.SetActive(hasCaption);
        }
    }
}
