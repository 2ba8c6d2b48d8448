/*
 * Value editor that shows either an input dropdown or a two-item radio group, depending on whether
 * the data type is Bool. SetDataType switches the visible holder and resets the input picker. It
 * also updates the title with the unit suffix, disables the controls for None, and sets a default
 * value: true for Bool, null otherwise. User changes from the input picker or the radio group
 * update Value and raise OnValueChanged; SetValue itself never raises it. Input-system calls are
 * forwarded to the inner input picker.
 */
using System;
using System.Collections.Generic;

using ralveto;
using ralveto.db;
using UserProps;
using ui6;
using ui5;
using aux;
using input2;

using UnityEngine;
using UnityEngine.UI;
using ValueType = ralveto.db.AttribBase.ValueType;


public class ValuePicker : MonoBehaviour, input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer, ValuePickerAutoCompleter.IAutoCompleteListener
{
    [SerializeField] private RectTransform inputHolder = null;
    [SerializeField] private RectTransform radioHolder = null;

    [SerializeField] private ValueInputPicker inputPicker = null;
    [SerializeField] private RadioGroup5 radioGroup = null;
    [SerializeField] private CanvasGroup radioGroupCG = null;



    public event System.Action OnValueChanged;

    private ValueType currentValueType;

    public ValueData Value { get; private set; }

    /// <summary>
    /// Starts with type None, so the controls stay disabled until a real type is set.
    /// </summary>
    private void Awake()
    {
        inputPicker.OnValueChanged += InputPicker_OnValueChanged;
        radioGroup.OnItemWasClicked += HandleRadioItemClicked;

        inputHolder.gameObject.SetActive(true);
        radioHolder.gameObject.SetActive(false);
        SetDataType(ValueType.None);
    }

    /// <summary>
    /// Focus moves to the input picker only when values exist, keeping whatever focus state its
    /// field already had.
    /// </summary>
    public void SetExistingValues(List<ValueData> values)
    {
        inputPicker.SetList(values);
        if (values.Count > 0)
        {
            inputPicker.Focus(inputPicker.WasInputFieldFocused);
        }
    }

    public void Clear()
    {
        SetDataType(ValueType.None);
    }

    public void SetIsLoading(bool isLoading)
    {
        inputPicker.SetIsLoading(isLoading);
    }

    public void Focus(bool focusInputField)
    {
        inputPicker.Focus(focusInputField);
    }

    public void SetDataType(ValueType valueType)
    {
        currentValueType = valueType;

        bool isBoolType = valueType == ValueType.Bool;
        radioHolder.gameObject.SetActive(isBoolType);
        inputHolder.gameObject.SetActive(!isBoolType);

        inputPicker.SetDataType(valueType);
        inputPicker.SetError(null);

        RefreshTitleCaption();

        // None disables both the input picker and the radio group.
        SetInteractable(currentValueType != ValueType.None);
        SetValue(isBoolType ? new ValueData(true) : null);
        SetIsLoading(false);
    }

    private void RefreshTitleCaption()
    {
        string unitsSuffix = UnitsConverter.GetCurrentUnitsSuffix(currentValueType);
        string titleCaption = string.IsNullOrEmpty(unitsSuffix)
            ? aux.UserText.GetLocalizedString("Value")
            : string.Format(aux.UserText.GetLocalizedString("Value ({0})"), unitsSuffix);

        inputPicker.SetOverrideTitle(titleCaption);
    }

    public void SetValue(ValueData newValue)
    {
        if (TrySetValueInternal(newValue))
        {
            if (currentValueType == ValueType.Bool)
            {
                // Radio item 0 means true and item 1 means false: a stored Long of 0 selects item
                // 1, and any other number selects item 0.
                if (Value != null)
                    radioGroup.SelectedItem = Value.Value.Long == 0 ? 1UL : 0;
            }
            else
            {
                inputPicker.SetValue(Value);
            }
        }
    }

    private bool TrySetValueInternal(ValueData newValue)
    {
        // Changed when exactly one side is null, or when both are set and IsSame is false. For
        // example, null to null is no change, and an equal value keeps the old instance.
        bool hasChanged = (newValue == null) != (Value == null) || Value != null && !newValue.IsSame(Value);
        if (hasChanged)
            Value = newValue;
        return hasChanged;
    }

    private void SetInteractable(bool value)
    {
        inputPicker.SetInteractable(value);
        radioGroupCG.interactable = value;
    }

    private void InputPicker_OnValueChanged()
    {
        if (TrySetValueInternal(inputPicker.Value))
            OnValueChanged?.Invoke();
    }

    private void HandleRadioItemClicked(ulong clickedItemId)
    {
        if (currentValueType == ValueType.Bool)
        {
            // The clicked item is applied before it is read back, so item 0 gives true. Any input
            // error is cleared even when the value did not change.
            radioGroup.SelectedItem = clickedItemId;

            bool value = radioGroup.SelectedItem == 0;
            if (TrySetValueInternal(new ValueData(value)))
                OnValueChanged?.Invoke();
            inputPicker.SetError(null);
        }
    }

    bool IToggleConsumer.IsActive => inputPicker.IsActive;


    private IInteractableConsumer inputPickerConsumer => inputPicker;

    /// <summary>
    /// Subscriptions go straight to the inner input picker, so interaction events come only from
    /// it, never from the radio group.
    /// </summary>
    public event System.Action OnInteracted
    {
        add { inputPickerConsumer.OnInteracted += value; }
        remove { inputPickerConsumer.OnInteracted -= value; }
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        inputPickerConsumer.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        inputPickerConsumer.Fill(log);
    }
}
