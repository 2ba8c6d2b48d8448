/*
 * Shows one context menu row: a button that raises OnClick, a label, and hover events forwarded
 * from a SimpleHover. Refresh redraws the whole row from the values the presenter passes in.
 */
using System;
using JetBrains.Annotations;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Split
{
    public class SplitContextMenuItemView : BaseView5, IClickable, IHasHeight, IHoverable
    {
        public event Action OnClick;
        
        [UnityEngine.SerializeField]
        private GameObject checkboxContainer;
        
        [UnityEngine.SerializeField]
        private GameObject lightCheckContainer;
        
        [UnityEngine.SerializeField]
        private Button button;
        
        [UnityEngine.SerializeField]
        private ZText label;
        
        [UnityEngine.SerializeField]
        private SplitContextMenuItemStyleController styleController;
        
        [UnityEngine.SerializeField]
        private SimpleHover hoverableBehaviour;
        
        public float height => HelperV5.UIElementHeight;
        
        /// <summary>
        /// Subscriptions go straight to the SimpleHover component, so adding and removing must use
        /// the same delegate.
        /// </summary>
        public event Action OnBeginHover
        {
            add => hoverableBehaviour.HoverBegin += value;
            remove => hoverableBehaviour.HoverBegin -= value;
        }
        public event Action OnEndHover
        {
            add => hoverableBehaviour.HoverEnd += value;
            remove => hoverableBehaviour.HoverEnd -= value;
        }

        private void Awake()
        {
            button.onClick.AddListener(() => OnClick?.Invoke());
        }

        public void Refresh(string caption, bool isChecked, bool isPassiveSelected, bool displayWithCheckbox)
        {
            label.text = caption;
            // Style layer 1 marks a checked row and 0 an unchecked one.
            styleController.SetStyleLayer(isChecked ? 1 : 0);
            styleController.SetIsPassiveSelected(isPassiveSelected);
            
            thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            
            // Checkbox rows show the checkbox. Other rows show the light check only when checked,
            // such as the selected Pyre2d mode.
            checkboxContainer.SetActive(displayWithCheckbox);
            lightCheckContainer.SetActive(isChecked && !displayWithCheckbox);
        }
    }
}
