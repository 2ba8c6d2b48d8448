/*
 * Serves the two boolean values as a complete, fixed result without any request.
 */
using System.Collections.Generic;


public class ValuesBoolAccessor : IValuesAccessor
{
	public string RequestSourceString => null;
	public bool IsComplete => true;
	public int ValuesCount => 2;

	public int Get(List<ValueData> buffer, int indx, int count)
	{
        if (indx >= ValuesCount)
            return 0;

		// For example, indx 1 with count 5 clamps to 1 and adds only true.
		if (indx + count > ValuesCount)
			count = ValuesCount - indx;

		var toIndex = indx + count;
		for (int i = indx; i < toIndex; ++i)
            buffer.Add(ValueData.BooleanValues[i]);

		return count;
	}
}
