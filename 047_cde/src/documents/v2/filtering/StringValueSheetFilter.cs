/*
 * Base for filters whose values are strings: each value is shown as it is, and items sort with
 * NaturalOrderComparer.
 */
using aux;


namespace documents.v2.filtering
{
    public abstract class StringValueSheetFilter : SimpleSheetFilter<string>
    {
        protected override string ConvertValueToString(string value)
        {
            return value;
        }

        protected override int CompareItemsByValue(ValueItem a, ValueItem b)
        {
            return NaturalOrderComparer.Instance.Compare(a.Value, b.Value);
        }
    }
}
