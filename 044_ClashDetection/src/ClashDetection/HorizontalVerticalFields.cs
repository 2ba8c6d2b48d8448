/*
 * Edits a rule's horizontal and vertical tolerance through two linear unit inputs and a lock
 * button. While FieldsSynced is true, a value change in either input is copied as text into the
 * other. Split test types load unlocked with separate x and y, other types load locked with y
 * ignored, and DirectAbove or DirectBelow show zeros. On apply the two inputs become a tolerance
 * vector.
 */
using System;
using Evvirel.Clashes;
using System.Linq;
using UnityEngine;
using ui6;
using static ClashTestHelperShared;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    [Serializable]
    public class HorizontalVerticalFields : Field
    {
        [SerializeField]
        private LinearUnitInputField horizontal;
        [SerializeField]
        private LinearUnitInputField vertical;
        [SerializeField]
        ToggleButton6 lockButton;
        private bool _fieldsSynced;
        public bool FieldsSynced {
            get { return _fieldsSynced; }
            set { 
            if(_fieldsSynced != value)
                {
                    _fieldsSynced = value;
                        lockButton.SetState(_fieldsSynced);
                }
            }
        }
        public event Action OnLockChanged;

        public override void Init()
        {
            base.Init();
            lockButton.OnClick.AddListener(() =>
            {
                FieldsSynced = !FieldsSynced;

                // Only switching the lock on copies values, and horizontal wins, so vertical takes
                // the horizontal text.
                if (FieldsSynced) 
                    TryToSyncValues(horizontal, vertical);

                OnLockChanged?.Invoke();
            });

            vertical.OnValueChanged += () => TryToSyncValues(vertical, horizontal);
            // Ending an edit with an empty box puts "0" back so the input is not left blank.
            vertical.OnEndEdit += () => ValidateInput(vertical);

            horizontal.OnValueChanged += () => TryToSyncValues(horizontal, vertical);
            horizontal.OnEndEdit += () => ValidateInput(horizontal);
        }

        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            var type = (TestTypeEnum)rule.TestType;
            // Only the three split types load unlocked; for example, Clearance loads locked and
            // ClearanceSplit loads unlocked.
            FieldsSynced = !(type == TestTypeEnum.ClearanceSplit || type == TestTypeEnum.ToleranceSplit || type == TestTypeEnum.RequiredObjectProximitySplit);

            if (type == TestTypeEnum.DirectBelow || type == TestTypeEnum.DirectAbove)
            {
                horizontal.Refresh(0);
                vertical.Refresh(0);
                return;
            }

            var h = rule.Tolerance.x;
            // A locked rule shows x in both boxes, so Tolerance (2, 5, 2) displays 2 and 2, while
            // an unlocked split rule displays 2 and 5.
            var v = FieldsSynced ? h : rule.Tolerance.y;

            horizontal.Refresh(h);
            vertical.Refresh(v);
        }
        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            var testType = (TestTypeEnum)rule.TestType;

            vim.Vector3 CalculateTolerance()
            {
                float _horizontal = horizontal.GetFeets();
                float _vertical = vertical.GetFeets();

                // RequiredObjectProximity uses the horizontal value on all three axes and ignores
                // vertical. Other types give (h, v, h), so horizontal 2 and vertical 3 yield (2,
                // 3, 2).
                if (testType == TestTypeEnum.RequiredObjectProximity)
                {

                    return new vim.Vector3(_horizontal, _horizontal, _horizontal);
                }
                else
                {
                    return new vim.Vector3(_horizontal, _vertical, _horizontal);
                }

            }

            rule.Tolerance = CalculateTolerance();
        }
        void ValidateInput(LinearUnitInputField inputField)
        {
            if (string.IsNullOrEmpty(inputField.Text))
                inputField.Text = "0";
        }
        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            switch (type)
            {
                case TestTypeEnum.Clearance:
                case TestTypeEnum.TT_Tolerance:
                case TestTypeEnum.ClearanceSplit:
                case TestTypeEnum.ToleranceSplit:
                case TestTypeEnum.RequiredObjectProximity:
                case TestTypeEnum.RequiredObjectProximitySplit: 
                    return true;
                default:
                    return false;
            }
        }

        void TryToSyncValues(LinearUnitInputField from, LinearUnitInputField to)
        {
            // With the lock off, the two inputs stay independent.
            if (!FieldsSynced)
                return;

            to.Text = from.Text;
        }

        protected override void OnInteractableChanged()
        {
            base.OnInteractableChanged();
            // The child controls follow the combined edit-mode and interactable state from the
            // base class.
            horizontal.SetIsInteractable(IsInteractable);
            vertical.SetIsInteractable(IsInteractable);
            lockButton.SetInteractable(IsInteractable);
        }
    }
}
