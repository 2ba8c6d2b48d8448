namespace documents.v2.filtering;

using Newtonsoft.Json;


/// How values should be processed when searching
public enum FilterModeEnum
{
    /// Issue is showing if all key-value pairs found in the marker
	All,

	/// Issue is showing if any key-value pairs found in the marker
	Any,

    /// Issue is showing if no any key-value pair found in the marker
    NoneOf,
}
