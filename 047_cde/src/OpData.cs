/*
 * Defines the comparison operators a property search condition can use and groups them into fixed
 * operation sets, chosen by a property's value type. Each OpData pairs a caption with a test kind
 * and records whether the operator takes a value. DefineOperationSets builds every operator once,
 * during static initialization, and reuses the same instances across sets, so membership can be
 * checked by reference. GetOpSetByValueType maps a value type to one of those sets, and
 * SupportedOperations exposes them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using static ralveto.Project.Props5.Search;
using aux;


public class OpData
{
    /// <summary>
    /// False for the defined/undefined tests, which check presence only and take no value;
    /// IsAllRequiredFieldsFilled relies on this flag.
    /// </summary>
    public readonly bool SupportsValue;
    public readonly PropertyCondition.TestEnum Test;

    private string captionKey;
    private bool localizeCaption;

    public string Caption
    {
        get
        {
            // Localized operators store a text key and are translated on every read, so a language
            // change shows up; symbol operators return their caption as is.
            return this.localizeCaption ? UserText.GetLocalizedString(this.captionKey) : this.captionKey;
        }
    }

    public OpData(
        string caption,
        PropertyCondition.TestEnum test,
        bool supportsValue = true,
        bool localizeCaption = false)
    {
        this.captionKey = caption;
        this.Test = test;
        this.SupportsValue = supportsValue;
        this.localizeCaption = localizeCaption;
    }

    public bool IsSame(OpData other)
    {
        // Equality is by test kind only, so the attribute-level and property-level "Defined"
        // entries, which share a caption key, still differ; a null other yields false.
        return this.Test == other?.Test;
    }

    public bool IsBelongToOpSet(OpSet opSet)
    {
        // Uses reference containment, so only the instances created in DefineOperationSets match;
        // an unknown set yields false.
        return supportedOperations.TryGetValue(opSet, out var list) && list.Contains(this);
    }

    private static Dictionary<OpSet, List<OpData>> DefineOperationSets()
    {
        // This pair uses attribute tests and serves conditions without a property; the pair below
        // uses property tests and opens every property-based set.
        var definedOnly = new OpData("FindObjects.Operation.Defined", PropertyCondition.TestEnum.attrib, false, true);
        var undefinedOnly = new OpData("FindObjects.Operation.Undefined", PropertyCondition.TestEnum.no_attrib, false, true);

        var isDefined = new OpData("FindObjects.Operation.Defined", PropertyCondition.TestEnum.prop, false, true);
        var notDefined = new OpData("FindObjects.Operation.Undefined", PropertyCondition.TestEnum.no_prop, false, true);

        var equals = new OpData("=", PropertyCondition.TestEnum.equals);
        var notEquals = new OpData("≠", PropertyCondition.TestEnum.not_equals);
        var greater = new OpData(">", PropertyCondition.TestEnum.greater_than);
        var greaterOrEquals = new OpData("≥", PropertyCondition.TestEnum.greater_equal);
        var less = new OpData("<", PropertyCondition.TestEnum.less_than);
        var lessOrEquals = new OpData("≤", PropertyCondition.TestEnum.less_equal);

        var contains = new OpData("FindObjects.Operation.Contains", PropertyCondition.TestEnum.contains, true, true);
        var wildcard = new OpData("FindObjects.Operation.Wildcard", PropertyCondition.TestEnum.wildcard, true, true);

        // Runs inside the static initializer of supportedOperations, so EqualOp is assigned before
        // any caller can read it.
        EqualOp = equals;

        var data = new Dictionary<OpSet, List<OpData>>();
        data.Add(OpSet.CategoryDefinedOnly, new List<OpData> { definedOnly, undefinedOnly });
        data.Add(OpSet.PropertyDefinedOnly, new List<OpData> { isDefined, notDefined });
        data.Add(OpSet.Boolean, new List<OpData> { isDefined, notDefined, equals, notEquals });
        data.Add(OpSet.Numeric, new List<OpData> { isDefined, notDefined, equals, notEquals, greater, greaterOrEquals, less, lessOrEquals });
        data.Add(OpSet.String, new List<OpData> { isDefined, notDefined, equals, notEquals, contains, wildcard });
        return data;
    }

    public static OpData EqualOp { get; private set; }

    /// <summary>
    /// Numeric, time, index and reference types all get the ordering operators; types without a
    /// searchable value log an error and fall back to defined/undefined only.
    /// </summary>
    public static OpSet GetOpSetByValueType(ralveto.db.AttribBase.ValueType vt)
    {
        switch (vt)
        {
            case ralveto.db.AttribBase.ValueType.Bool:
                return OpSet.Boolean;

            case ralveto.db.AttribBase.ValueType.String:
            case ralveto.db.AttribBase.ValueType.Description:
                return OpSet.String;

            case ralveto.db.AttribBase.ValueType.Double:
            case ralveto.db.AttribBase.ValueType.Meter:
            case ralveto.db.AttribBase.ValueType.Angular:
            case ralveto.db.AttribBase.ValueType.DateTime:
            case ralveto.db.AttribBase.ValueType.Byte:
            case ralveto.db.AttribBase.ValueType.Short:
            case ralveto.db.AttribBase.ValueType.Int:
            case ralveto.db.AttribBase.ValueType.Long:
            case ralveto.db.AttribBase.ValueType.Explicit:
            case ralveto.db.AttribBase.ValueType.AutoIndex:
            case ralveto.db.AttribBase.ValueType.Reference:
                return OpSet.Numeric;

            case ralveto.db.AttribBase.ValueType.NoValue:
            case ralveto.db.AttribBase.ValueType.Geometry:
            case ralveto.db.AttribBase.ValueType.Secret:
                Debug.LogErrorFormat("Cannot determine operation set - unsupported value type {0}", vt);
                return OpSet.PropertyDefinedOnly;

            default:
                Debug.LogErrorFormat("Cannot determine operation set - unsupported value type {0}", vt);
                return OpSet.PropertyDefinedOnly;
        }
    }

    /// <summary>
    /// Built once when the class is first used; SupportedOperations hands out these same mutable
    /// lists, so editing one changes what every caller sees.
    /// </summary>
    private static Dictionary<OpSet, List<OpData>> supportedOperations = DefineOperationSets();

    public static IReadOnlyDictionary<OpSet, List<OpData>> SupportedOperations { get => supportedOperations; }
}
