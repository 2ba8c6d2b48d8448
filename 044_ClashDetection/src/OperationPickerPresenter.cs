/*
 * Keeps OperationPicker in step with the chosen category and property. The property's value type
 * selects an OpSet, or CommonOperations without a property; the picker is refilled only when the
 * set changes. The previous operation is kept if it belongs to the new set, otherwise it falls
 * back to EqualOp, then to no selection.
 */
using System.Collections.Generic;
using UnityEngine;

public class OperationPickerPresenter
{
    private OperationPicker picker;
    private CategoryData selectedCategory;
    private PropertyData selectedProperty;
    private OpSet currentOpSet;

    public OpData current => picker.current;

    public OperationPickerPresenter(OperationPicker picker)
    {
        this.picker = picker;
    }

    /// <summary>
    /// An operation outside the current set, or null, clears the selection.
    /// </summary>
    public void TrySelect(OpData opData)
    {
        if(opData?.IsBelongToOpSet(currentOpSet) == true)
            picker.TrySetSelection(opData);
        else
            picker.TrySetSelection(null);
    }

    public void SetExternalData(CategoryData category, PropertyData property)
    {
        // A null previous value always counts as changed, e.g. null before and null now still runs
        // the update.
        bool isCatChanged = !(selectedCategory?.IsSame(category) ?? false);
        bool isPropChanged = !(selectedProperty?.IsSame(property) ?? false);
        if(isCatChanged || isPropChanged)
        {
            selectedCategory = category;
            selectedProperty = property;
            // Captured before the refill, because Refresh clears the picker's selection.
            OpData oldOpData = current;
            OpSet newOpSet = GetOpSetBySelectedProperty();
            if(currentOpSet != newOpSet)
                RefreshAvailableOpSet(newOpSet);

            if(oldOpData != null && oldOpData.IsBelongToOpSet(currentOpSet))
                picker.TrySetSelection(oldOpData);
            else if(OpData.EqualOp.IsBelongToOpSet(currentOpSet))
                picker.TrySetSelection(OpData.EqualOp);
            else
                picker.TrySetSelection(null);

            // The picker is disabled when neither a category nor a property is set.
            picker.SetInteractable(selectedCategory != null || selectedProperty != null);
        }
    }

    private void RefreshAvailableOpSet(OpSet opSet)
    {
        currentOpSet = opSet;

        // An OpSet with no entry logs an error and leaves the picker empty.
        if(!OpData.SupportedOperations.TryGetValue(opSet, out List<OpData> ops))
        {
            Debug.LogErrorFormat("Failed to get operations list for op set: {0}", opSet);
            ops = new List<OpData>();
        }

        picker.Refresh(ops);
    }

    private OpSet GetOpSetBySelectedProperty()
    {
        return selectedProperty != null ? OpData.GetOpSetByValueType(selectedProperty.ValueType) : OpSet.CommonOperations;
    }
}
