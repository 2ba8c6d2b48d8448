/*
 * Edits one property condition by coordinating the category and property pickers, the operation
 * picker and the values picker. Init takes the shared data source from the Panels3D singleton,
 * wraps the operation and values pickers in presenters, and subscribes to their events. Changes
 * flow downward: a new category or property updates what the operation and value presenters get,
 * and a new operation updates the values. Every user change raises OnUserSelectionChanged, and
 * every picker interaction raises OnInteracted. Input goes through a consumer queue that Init
 * fills with the three pickers.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using input2;
using input2.tools;

public class PropertyConditionPicker : MonoBehaviour, IInteractableConsumer
{
    [SerializeField] CategoryAndPropertyPickers categoryAndProperty;
    [SerializeField] OperationPicker operationPicker;
    [SerializeField] ValuesPicker valuesPicker;
    [SerializeField] PropertyConditionLayout layout;

    /// <summary>
    /// Shared by the category and property pickers and the value loader.
    /// </summary>
    PropertyConditionDataSource dataSource;

    ValuePickerDataLoader valuePickerPresenter;
    OperationPickerPresenter operationPickerPresenter;

    public event Action OnInteracted;
    public event Action OnUserSelectionChanged;

    public PropertyConditionLayout Layout => layout;
    public CategoryData currentCategory => categoryAndProperty.currentCategory;
    public PropertyData currentProperty => categoryAndProperty.currentProperty;
    /// <summary>
    /// Reads the operation presenter, so it needs Init to have run.
    /// </summary>
    public OpData currentOperation => operationPickerPresenter.current;

    public void Init()
    {
        dataSource = LSingleton<Panels3D>.Instance.dataSource;

        categoryAndProperty.Init(dataSource);
        categoryAndProperty.OnUserChangedSelection += CategoryAndProperty_OnUserChangedSelection;
        categoryAndProperty.OnInteracted += CallOnInteracted;

        operationPickerPresenter = new OperationPickerPresenter(operationPicker);
        // The operation picker starts non-interactable.
        operationPicker.SetInteractable(false);
        operationPicker.OnUserSelectedItem += OperationPicker_OnUserSelectedItem;
        operationPicker.OnInteracted += CallOnInteracted;

        valuePickerPresenter = new ValuePickerDataLoader(valuesPicker, dataSource);
        valuePickerPresenter.OnValuesSelected += ValuesPicker_OnValuesSelected;
        valuePickerPresenter.OnInteracted += CallOnInteracted;

        InitHotkeys();
    }

    /// <summary>
    /// Builds a new snapshot on each call. The values come from the loader, so Init must have run.
    /// </summary>
    public PropertyConditionData GetSelection()
    {
        return new PropertyConditionData()
        {
            Category = currentCategory,
            Property = currentProperty,
            Operation = currentOperation,
            Values = valuePickerPresenter.GetSelectedValues()
        };
    }

    public void Refresh(PropertyConditionData selection)
    {
        // The order follows the dependency: the operation presenter gets the category and property
        // before TrySelect, and the value loader gets all three before the values are selected.
        categoryAndProperty.SetData(selection.Category, selection.Property);

        operationPickerPresenter?.SetExternalData(selection.Category, selection.Property);
        operationPickerPresenter?.TrySelect(selection.Operation);

        valuePickerPresenter?.SetExternalData(selection.Category, selection.Property, selection.Operation);
        valuePickerPresenter?.SetSelectedValues(selection.Values);
    }

    public void CollapsePickers()
    {
        categoryAndProperty.Collapse();
        operationPicker.Collapse();
        valuesPicker.Collapse();
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        categoryAndProperty.GetActiveGesturesBlockers(list);
        operationPicker.GetActiveGesturesBlockers(list);
        valuesPicker.GetActiveGesturesBlockers(list);
    }

    private void CategoryAndProperty_OnUserChangedSelection()
    {
        // currentOperation is read after the operation presenter gets its new data, so the value
        // loader receives whatever operation is current then.
        operationPickerPresenter?.SetExternalData(currentCategory, currentProperty);
        valuePickerPresenter?.SetExternalData(currentCategory, currentProperty, currentOperation);
        OnUserSelectionChanged?.Invoke();
    }

    private void OperationPicker_OnUserSelectedItem(OpData operation)
    {
        // Selecting first lets currentOperation in the next line report the new choice.
        operationPickerPresenter.TrySelect(operation);
        valuePickerPresenter?.SetExternalData(currentCategory, currentProperty, currentOperation);
        OnUserSelectionChanged?.Invoke();
    }

    private void ValuesPicker_OnValuesSelected(List<ValueData> values)
    {
        OnUserSelectionChanged?.Invoke();
    }

    private void CallOnInteracted()
    {
        OnInteracted?.Invoke();
    }

    #region Interaction 2.0

    /// <summary>
    /// Always active, so the queue is always offered input.
    /// </summary>
    public bool IsActive => true;

    void InitHotkeys()
    {
        consumersQueue.Register(categoryAndProperty);
        consumersQueue.Register(operationPicker);
        consumersQueue.Register(valuesPicker);
    }

    /// <summary>
    /// Initialized with the object, so it exists before InitHotkeys registers the three pickers in
    /// Init.
    /// </summary>
    ConsumersQueueOrederedByInteractions consumersQueue = new ConsumersQueueOrederedByInteractions("Property Condition");

    public void Consume(IReusableData inputData)
    {
        consumersQueue.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        consumersQueue.Fill(log);
    }
    #endregion
}
