using System;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;

namespace TestFit
{
    /// <summary>
    /// Handling of Input Fields in the tool
    /// </summary>
    public sealed class TestFitInputPanel : MonoBehaviour
    {
        //--- Data ------------------------------------------------------------------------------------------------------
        
        /// <summary>
        /// Data that can be changed by input fields.
        /// </summary>
        [Serializable]
        class AxisField
        {
            [SerializeField] 
            public TestFitAxes.AxisDirection direction;
            
            [SerializeField] 
            Text name;

            [SerializeField] 
            Image customAxisMarker;

            [SerializeField] 
            TestFitInputField inputField;

            [SerializeField] 
            Button resetBtn;
            
            TestFitInputPanel parent;
            
            float value;
            bool hasValue;
            bool isMultiple;

            string customText;
            string valueText;
            string unitsText;

            /// <summary>
            /// Marks whether this axis has a fixed or custom origin.
            /// </summary>
            public bool IsCustom
            {
                set
                {
                    name.enabled = !value;
                    customAxisMarker.enabled = value;
                }
            }

            /// <summary>
            /// Prepare axis on start.
            /// </summary>
            /// <param name="parent"></param>
            /// <param name="isCustom"></param>
            public void Init (TestFitInputPanel parent, bool isCustom)
            {
                this.parent = parent;
                IsCustom = isCustom;
                
                inputField.OnBeforeActiveInput += BeforeActivateInput;
                inputField.onValueChanged.AddListener(ApplyNewValue);
                inputField.onEndEdit.AddListener(EndEdit);
                resetBtn.onClick.AddListener(ResetAxis);
            }

            /// <summary>
            /// Refresh the value of the input field before interaction with it.
            /// </summary>
            void BeforeActivateInput()
            {
                // A pending custom text comes from a drag that opened the field; it is applied as
                // the axis value at once and then consumed so the next activation falls back to
                // the stored value.
                if (!string.IsNullOrEmpty(customText))
                {
                    ApplyNewValue(customText);
                    inputField.SetTextBypassValidation(customText, false);
                    inputField.removeSelectionAfterActivateInput = true;
                    customText = null;
                    return;
                }

                // Without notify so showing the plain value does not feed back into ApplyNewValue
                // and move the selection.
                inputField.SetTextWithoutNotify(valueText);
                inputField.removeSelectionAfterActivateInput = false;
            }

            /// <summary>
            /// Supply custom text for the input field and activate it.
            /// </summary>
            /// <param name="text"></param>
            public void ActivateInputFieldWithCustomText(string text)
            {
                customText = text;
                inputField.ActivateInputField();
            }

            /// <summary>
            /// Reset cached values before a cycle of <see cref="ApplyNewValue(Vector3)"/> calls.
            /// </summary>
            public void ResetCachedValue()
            {
                value = 0; 
                hasValue = false;
                isMultiple = false;
            }

            /// <summary>
            /// Apply the decomposed MovementMatrix to change the input field state.
            /// </summary>
            /// <param name="decomposedVector"></param>
            public void ApplyNewValue(Vector3 decomposedVector)
            {
                // Once the selection disagrees on this axis, further entities cannot change the
                // result until ResetCachedValue is called.
                if (isMultiple)
                    return;
                
                var newValue = decomposedVector[(int)direction];
                // The first entity in a cycle sets the reference value; later entities are only
                // compared against it.
                if (!hasValue)
                {
                    value = newValue;
                    hasValue = true;
                    return;
                }
                
                // Differences within ValueThreshold count as the same value, so float noise does
                // not turn the field into the no-data sign.
                if (Mathf.Abs(value - newValue) > ValueThreshold)
                    isMultiple = true;
            }
            
            /// <summary>
            /// Refresh the value after all ticks are done before rendering.
            /// </summary>
            public void Refresh()
            {
                if (hasValue && !isMultiple)
                {
                    (valueText, unitsText) = UnitsConverter.FormatLengthAndUnitsToString(value);
                    // Reset is only offered when the offset is not effectively zero by the same
                    // threshold used for the comparison.
                    resetBtn.interactable = Math.Abs(value) > ValueThreshold;
                    inputField.interactable = true;
                }
                else
                {
                    // With several differing values the field stays editable and resettable, but
                    // with no selected entities both are disabled.
                    inputField.interactable = hasValue;
                    resetBtn.interactable = hasValue;
                    valueText = NoDataSign;
                    unitsText = null;
                }

                // if text changed, but user is editing value - don't change value, otherwise refresh test fit
                if (!inputField.isFocused )
                    inputField.SetTextBypassValidation($"{valueText} {unitsText}", false);
            }

            /// <summary>
            /// Apply a new value to the input field.
            /// </summary>
            /// <param name="newValue"></param>
            void ApplyNewValue(string newValue)
            {
                // avoid apply new value if user cancels input 
                if (inputField.wasCanceled)
                    return;

                // Starting at zero means an unparsable string moves the selection back to its base
                // position on this axis.
                var newDelta = 0f;
                // if invalid string - zero delta is applied
                if (ValueDataParser.TryParseValue(newValue, AttribBase.ValueType.Double, out var parsedValue))
                    newDelta = (float)parsedValue.Value.Double;

                // Called on every text change, so the selection follows the value while typing,
                // not only at end of edit.
                parent.SetAxisDeltaForSelected(direction, newDelta);
            }

            /// <summary>
            /// Handle end edit: apply the final value and refresh the panel.
            /// </summary>
            /// <param name="finalValue"></param>
            void EndEdit(string finalValue)
            {
                // The final text is applied again so the committed value wins even if intermediate
                // changes were skipped.
                ApplyNewValue(finalValue);
                parent.Refresh();
            }
            

            /// <summary>
            /// Reset axis value
            /// </summary>
            void ResetAxis()
            {
                parent.SetAxisDeltaForSelected(direction, 0);
                parent.Refresh();
            }
        }
        
        const string NoDataSign = "-";

        /// <summary>
        /// Shared tolerance for deciding both that two entity offsets are equal and that an offset
        /// is zero.
        /// </summary>
        const float ValueThreshold = 0.0016404199f;
        
        [SerializeField] 
        Transform root;
        
        [SerializeField] 
        TestFitAxes axes;
        
        [SerializeField] 
        Text selectedText;

        [SerializeField] 
        AxisField[] fields;

        TestFitData testFitData;

        //--- API -------------------------------------------------------------------------------------------------------
        
        /// <summary>
        /// Event fired after axis gizmos changed values.
        /// </summary>
        public event Action OnDeltaChanged;
        
        bool IsVisible { set => root.gameObject.SetActive(value); }
        
        /// <summary>
        /// Prepare data and link panel to the axes.
        /// </summary>
        /// <param name="testFitData"></param>
        public void Init(TestFitData testFitData)
        {
            this.testFitData = testFitData;
            
            foreach (var field in fields)
                field.Init(this, axes.IsUsingCustomAxis);

            // Keeps the name or custom marker of each axis in step when the axes switch between
            // fixed and custom origin.
            axes.OnAxesChanged += () =>
            {
                foreach (var field in fields)
                    field.IsCustom = axes.IsUsingCustomAxis;
            };
        }

        /// <summary>
        /// Refresh the state of the panel.
        /// </summary>
        public void Refresh()
        {
            var builder = SceneBuilder.Instance;
            if (builder == null)
                return;

            // Hidden while test fit is off; the fields keep their previous state until the next
            // visible refresh.
            if (!builder.IsShowTestFit)
            {
                IsVisible = false;
                return;
            }

            selectedText.text = aux.UserText.SelectedNoFormat + " " + builder.TreeModel.CountSelected;
            IsVisible = true;
            
            // Order matters: caches are cleared, filled from every selected entity, and only then
            // turned into text.
            foreach (var field in fields)
                field.ResetCachedValue();

            if (testFitData.HasSelected)
            {
                using var enumerator = testFitData.GetDeltaEnumeratorForSelected();
                while (enumerator.MoveNext())
                {
                    var decomposedVector = axes.DecomposeMovementDelta(enumerator.CurrentEntityTotalDelta, enumerator.CurrentEntityGroupCenter);
                    foreach (var field in fields)
                        field.ApplyNewValue(decomposedVector);
                }
            }   

            foreach (var field in fields)
                field.Refresh();
        }

        /// <summary>
        /// Calculates a new movement delta based on the new reported delta value.
        /// </summary>
        /// <param name="axisDirection">The axis to apply the new reported delta value on.</param>
        /// <param name="newDelta"></param>
        void SetAxisDeltaForSelected(TestFitAxes.AxisDirection axisDirection, float newDelta)
        {
            // Groups are split first so that the per-entity update below touches only selected
            // entities.
            testFitData.SplitGroupsBySelection();
            
            ref var axis = ref axes[axisDirection];
            using var dataEnumerator = testFitData.GetDeltaEnumeratorForSelected();
            while(dataEnumerator.MoveNext())
            {
                var currentMatrix = axes.ExtractMovementDelta(dataEnumerator.CurrentEntityTotalDelta, dataEnumerator.CurrentEntityGroupCenter);
                var axisDelta = axis.ExtractAxisDelta(currentMatrix);
                var axisDirectionVector = axis.Direction;

                // Only the difference from the current axis offset is added, so each entity ends
                // at newDelta on this axis while keeping its other axes. For example, a current
                // offset of 2 and a new value of 5 add a translation of 3 along the axis
                // direction.
                var deltaDiff = newDelta - axisDelta;
                var newLocalDelta = Matrix4x4.Translate(deltaDiff * axisDirectionVector);
                
                dataEnumerator.UpdateLocalDeltaForCurrentEntity(newLocalDelta);
            }
            OnDeltaChanged?.Invoke();
        }
        
        /// <summary>
        /// Activate input field for current operated axis. If none is activated input is skipped.
        /// </summary>
        /// <param name="text"></param>
        public void ActivateInputFieldForDraggingAxis(string text)
        {
            if(!axes.HasDraggingAxis)
                return;

            foreach (var field in fields)
            {
                // Only the first dragging axis gets the text; others are left untouched.
                if (!axes[field.direction].IsDragging) 
                    continue;
                
                field.ActivateInputFieldWithCustomText(text);
                break;
            }
        }
    }
}
