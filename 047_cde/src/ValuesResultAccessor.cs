/*
 * Exposes a tree model values result page by page, converting raw values into ValueData on each
 * Get.
 */
using System.Collections.Generic;

using static ralveto.Project;
using static ralveto.Project.Props5;
using static SceneBuilder;


public class ValuesResultAccessor : IValuesAccessor
{
	public string RequestSourceString { get; }
	public bool IsComplete { get; }
	public int ValuesCount => valuesResult.Count;

	private TreeModelResultAttribValues valuesResult;
	
	/// <summary>
	/// Reused across Get calls and cleared first each time, so only the current page is converted.
	/// </summary>
	private List<Value> rawValuesBuffer;

	public ValuesResultAccessor(
		TreeModelResultAttribValues valuesResult,
		bool isComplete,
		string requestSourceString)
	{
		this.valuesResult = valuesResult;
		this.IsComplete = isComplete;
		this.RequestSourceString = requestSourceString;

		this.rawValuesBuffer = new List<Value>();
	}

	public int Get(List<ValueData> buffer, int indx, int count)
	{
		rawValuesBuffer.Clear();
		var getCount = valuesResult.Get(rawValuesBuffer, indx, count);
		foreach (var rawValue in rawValuesBuffer)
		{
			buffer.Add(new ValueData(rawValue));
		}
		// Returns the count reported by the result; values are appended to the caller's buffer
		// without clearing it.
		return getCount;
	}
}
