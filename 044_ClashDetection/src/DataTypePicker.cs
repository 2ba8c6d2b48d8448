/*
 * A dropdown of fixed value-type buttons set in the inspector. Awake maps each type to its button
 * and registers a click action for each one. Clicking a button collapses the dropdown and sets
 * Value, raising OnValueChanged only when the value really changes. Keyboard input and the hotkey
 * log go through the same action list, and closing the dropdown resets its selection.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using ralveto.db;

public class DataTypePicker : DropdownWithCanvas, IInteractableConsumer
{
    [Serializable]
    public struct Data
    {
        public AttribBase.ValueType valueType;
        public SmartHoverTextButton button;
    }

    [Header("DataTypePicker")]
    [SerializeField] private ZText expandBtnLabel;
    [SerializeField] private RectTransform customConstraintRT;
    [SerializeField] private List<Data> elements;
    
    private Dictionary<AttribBase.ValueType, SmartHoverTextButton> type2Button;
    private SmartHoverActionList actionList;

    public bool IsActive => Expanded;

    public event Action OnInteracted;
    public event Action OnValueChanged;

    public AttribBase.ValueType Value { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        actionList = new SmartHoverActionList();
        
        // Each inspector entry becomes a type-to-button entry here, and SetValue uses this map to
        // choose the label text.
        type2Button = ListUtil.ConvertToDict(elements, a => a.valueType, a => a.button);
        
        foreach (var (key, value) in type2Button)
        {
            actionList.Add(value, () => SetToggledItemByUserAction(key));
        }

        // The picker starts out non-interactable when it awakes.
        Interactable = false;
    }

    /// <summary>
    /// Returns whether Value changed. A type with no button falls back to NotSet and shows the
    /// select caption. For example, from NotSet, asking for an unmapped type ends at NotSet and
    /// returns false. An already equal value returns at once, without touching the label.
    /// </summary>
    public bool SetValue(AttribBase.ValueType valueType)
    {
        var isChanged = Value != valueType;
        if (!isChanged)
        {
            return false;
        }
        
        if (type2Button.TryGetValue(valueType, out var button))
        {
            expandBtnLabel.text = button.Caption;
        }
        else
        {
            valueType = AttribBase.ValueType.NotSet;
            isChanged = Value != valueType;
            expandBtnLabel.text = UserText.Select_Button;
        }

        Value = valueType;

        return isChanged;
    }

    public void Clear()
    {
        SetValue(AttribBase.ValueType.NotSet);
    }

    /// <summary>
    /// The dropdown collapses before the value is applied, and listeners are told only when
    /// SetValue reports a change.
    /// </summary>
    private void SetToggledItemByUserAction(AttribBase.ValueType valueType)
    {
        Expanded = false;

        if (SetValue(valueType))
        {
            OnValueChanged?.Invoke();
        }
    }
    
    public void Consume(IReusableData inputData)
    {
        actionList.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        log.Add("Data Type Picker");
        actionList.Fill(log);
    }

    /// <summary>
    /// Opening raises OnInteracted, and closing clears the keyboard selection in actionList so the
    /// next opening starts without one.
    /// </summary>
    public override bool Expanded
    {
        get => base.Expanded;
        set
        {
            base.Expanded = value;
            if (value)
            {
                OnInteracted?.Invoke();
            }
            else
            {
                actionList.ResetSelection();
            }
        }
    }
}
