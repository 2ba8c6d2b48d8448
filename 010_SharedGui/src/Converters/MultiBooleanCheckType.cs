/*
 * Two modes, Any and All, for combining several boolean checks.
 */
namespace SharedGui.Converters;

public enum MultiBooleanCheckType
{
    Any,
    All
}
