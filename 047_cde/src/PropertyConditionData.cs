/*
 * Editable form of a saved property search condition: category, optional property, operator and
 * value list. The constructor rebuilds it from a PropertyCondition by choosing the operation set
 * from the property's value type, then finding the operator with the matching test.
 */
using System;
using System.Collections.Generic;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

public struct PropertyConditionData
{
    public CategoryData Category { get; set; }
    public PropertyData Property { get; set; }
    public OpData Operation { get; set; }
    public List<ValueData> Values { get; set; }

    /// <summary>
    /// Property may stay null for a category-only condition, but an operator is required, and
    /// values are required only when that operator takes one.
    /// </summary>
    public bool IsAllRequiredFieldsFilled => this.Category != null &&
        this.Operation != null &&
        (!this.Operation.SupportsValue || (this.Values != null && this.Values.Count > 0));

    public PropertyConditionData(PropertyCondition vibCondition)
    {
        this.Category = new CategoryData(vibCondition.Category);

        var attrib = vibCondition.Property != null ? vibCondition.GetAttrib() : null;
        OpSet opSet;
        if (attrib != null)
        {
            this.Property = new PropertyData(attrib);
            opSet = OpData.GetOpSetByValueType(this.Property.ValueType);
        }
        else
        {
            this.Property = null;
            opSet = OpSet.CategoryDefinedOnly;
        }

        var opList = OpData.SupportedOperations[opSet];
        // Find returns null when the stored test is not in this set, which leaves
        // IsAllRequiredFieldsFilled false.
        this.Operation = opList.Find(x => x.Test == vibCondition.Test);

        this.Values = new List<ValueData>();
        if (vibCondition.Value != null)
        {
            foreach (var val in vibCondition.Value.Values)
            {
                var valData = new ValueData(val);
                this.Values.Add(valData);
            }
        }
    }

    public PropertyConditionData Clone()
    {
        // New list holding the same ValueData items, so adding or removing values on the clone
        // leaves the original's list intact.
        var valuesClone = this.Values != null ? new List<ValueData>(this.Values) : null;
        return new PropertyConditionData
        {
            Category = this.Category,
            Property = this.Property,
            Operation = this.Operation,
            Values = valuesClone
        };
    }


}
