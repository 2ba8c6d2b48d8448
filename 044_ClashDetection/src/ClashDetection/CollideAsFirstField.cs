/*
 * Binds the rule's IsCollideAsFirstObject flag to a two-option radio group, where option 0 means
 * true and option 1 means false. Picking an option sets Value, which stores the flag, reselects
 * the matching option and raises OnValueChanged.
 */
using System;
using Evvirel.Clashes;
using ClashDetection.ClashIssueViewSettings;

namespace ClashDetection
{
    [Serializable]
    public class CollideAsFirstField : Field
    {
        [UnityEngine.SerializeField]
        RadioGroup radioGroup;
        private bool value;
        public bool Value { get => value;
            // Unlike the toggle fields, this setter has no change check. Every assignment
            // reselects the option and raises OnValueChanged, even a refresh with the same value.
            set
            {
                this.value = value;
                radioGroup.Select(value ? 0 : 1);
                OnValueChanged?.Invoke();
            } 
        }
        public event System.Action OnValueChanged;

        public override void Init()
        {
            base.Init();

            radioGroup.OnSelectionChanged += (value) => Value = value == 0;

        }
        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            Value = rule.IsCollideAsFirstObject;
        }
        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            rule.IsCollideAsFirstObject = Value;
        }
        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            return true;
        }
        protected override void OnInteractableChanged()
        {
            base.OnInteractableChanged();

            radioGroup.SetIsEditMode(IsInteractable);
        }
    }
}
