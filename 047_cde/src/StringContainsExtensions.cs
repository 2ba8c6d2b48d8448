// Written from its callers (XR/ControllerRenderModel matches controller names ignoring case): the
// string Contains with a comparison that newer .NET has and net48 does not.
public static class StringContainsExtensions
{
    public static bool Contains(this string text, string value, System.StringComparison comparisonType) => text.IndexOf(value, comparisonType) >= 0;
}
