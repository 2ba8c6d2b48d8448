/*
 * Base for fields that edit one rule flag through a toggle button. A click flips Value, and the
 * setter pushes the new state to the button only when it actually changes.
 */
using System;
using ui6;
using UnityEngine;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    [Serializable]
    public abstract class ToggleField : Field
    {
        [SerializeField]
        ToggleButton6 toggleButton;
        private bool value;
        protected bool Value
        {
            get { return value; }
            set { 
                if(this.value != value)
                {
                    this.value = value;
                    toggleButton.SetState(value);
                }
            }
        }
        public override void Init()
        {
            base.Init();
            // Subclasses read Value in ApplyDataToClashTest, so a click changes only the widget
            // until the rule is applied.
            toggleButton.OnClick.AddListener(() => { Value = !Value; });
        }
        protected override void OnInteractableChanged()
        {
            base.OnInteractableChanged();

            toggleButton.SetInteractable(IsInteractable);
        }
    }
}
