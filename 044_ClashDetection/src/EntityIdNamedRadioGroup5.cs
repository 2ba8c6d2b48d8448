/*
 * Sizes the linked-model radio group to its widest item by asking the item prefab to measure each
 * model, within minimum and maximum holder widths. When changeHolderWidth is off, the base class
 * sizing is used.
 */
using System.Collections.Generic;
using ui5;
using UnityEngine;
using static ralveto.Project.Props5;

public sealed class EntityIdNamedRadioGroup5 : DynamicRadioGroupBase5<EntityIdNamed, EntityIdNamedComboboxItemView>
{
    protected override float EstimateWidth(IReadOnlyCollection<EntityIdNamed> models)
    {
        if (!changeHolderWidth)
            return base.EstimateWidth(models);

        // The result starts at the minimum, so a null or empty collection gives minHolderWidth.
        // With a minimum of 100, items of 80 and 240 and a maximum of 200, the result is 200.
        var result = minHolderWidth;
        if (models != null)
            foreach (var model in models)
            {
                var itemWidth = itemViewPrefab.EstimateWidth(model);
                result = Mathf.Max(result, itemWidth);
            }

        //  max
        result = Mathf.Min(result, maxHolderWidth);
        return result;
    }

    #region Private Fields

    [Space]
    [SerializeField] bool changeHolderWidth = true;
    #endregion
}
