/*
 * Loads a property's values from the tree model and wraps the outcome in an IValuesAccessor.
 * Boolean properties skip the request and get a fixed two-value accessor. Other requests are
 * parsed by TryParseValuesResult, which turns cancelled or failed results into a partial accessor
 * or null.
 */
using static SceneBuilder;
using System;
using System.Threading.Tasks;
using UnityEngine;

using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

public static class TreeModelValuesLoader
{
	public static void TryGetAllValuesAccess(
		PropertyData property,
		Action<IValuesAccessor, TreeModelCancelation> callback,
		TreeModelCancelation cancelation,
		double timeoutSeconds = 0)
	{
        // The callback runs immediately and synchronously here, before any request is made.
        if (property.ValueType == AttribBase.ValueType.Bool)
        {
            var boolResult = new ValuesBoolAccessor();
            callback?.Invoke(boolResult, cancelation);
            return;
        }
        var dataSourceCallback = new Action<TreeModelResultAttribValues>(result =>
		{
			var resultParsed = TryParseValuesResult(result);
			callback?.Invoke(resultParsed, cancelation);
		});


		SceneBuilder.Instance.TreeModel.RequestAttribValues(property.Attribute, dataSourceCallback, cancelation.Token, timeoutSeconds);
	}

    public static async Task<IValuesAccessor> TryGetAllValuesAccessAsync(
        PropertyData property, TreeModelCancelation cancellation, double timeoutSeconds = 0)
    {
        if (property.ValueType == AttribBase.ValueType.Bool)
        {
            var boolResult = new ValuesBoolAccessor();
            return boolResult;
        }
        var result = await SceneBuilder.Instance.TreeModel.GetAttribValuesAsync(property.Attribute, cancellation.Token, timeoutSeconds);
        var resultParsed = TryParseValuesResult(result);
        return resultParsed;
    }


    public static void TryGetValuesAccessBySearch(
		string searchString,
		PropertyData property,
		Action<IValuesAccessor, TreeModelCancelation> callback,
		TreeModelCancelation cancelation,
		double timeoutSeconds = 0)
	{
		var dataSourceCallback = new Action<TreeModelResultAttribValues>(result =>
		{
			var resultParsed = TryParseValuesResult(result, searchString);
			callback?.Invoke(resultParsed, cancelation);
		});

        // Units and precision are read now, on the calling thread, and captured, so the formatter
        // uses the settings in force when the search started.
        var currentUnits = UnitsConverter.CurrentLinearUnits;
        var currentMetersPrecision = UnitsConverter.CurrentDecimalPrecision;
        var currnetFeetPrecision = UnitsConverter.CurrentFractionPrecision;
        var anglePrecision = UnitsConverter.CurrentAngularUnits;

        // The tree model is given a formatter that renders each raw value with the captured
        // settings.
        SceneBuilder.Instance.TreeModel.RequestAttribValuesContains(property.Attribute, searchString, (valueType, doubleLong) =>
        {
            return UnitsConverter.FormatDoubleLongToString_THREAD_SAFE(
                valueType, doubleLong, currentUnits, currentMetersPrecision, currnetFeetPrecision, anglePrecision);
        }, dataSourceCallback, cancelation.Token, timeoutSeconds);
    }

	/// <summary>
	/// Ok gives a complete accessor. A user cancel keeps any values already received as an
	/// incomplete accessor, and gives null when there are none. Any other result logs an error and
	/// gives null, so callbacks must handle null.
	/// </summary>
	private static IValuesAccessor TryParseValuesResult(TreeModelResultAttribValues requestResult, string requestSourceString = null)
	{
		IValuesAccessor result = null;
		if (requestResult.Result == TreeModelResult.Ok)
		{
			result = new ValuesResultAccessor(requestResult, true, requestSourceString);
		}
		else if (requestResult.Result == TreeModelResult.UserCancel)
		{
			if (requestResult.Count > 0)
			{
				result = new ValuesResultAccessor(requestResult, false, requestSourceString);
			}
		}
		else
		{
			// requestSourceString is set only for searches, which selects the message.
			Debug.LogError(string.IsNullOrEmpty(requestSourceString) ? "Error loading values" : "Error searching values");
		}

		return result;
	}
}
