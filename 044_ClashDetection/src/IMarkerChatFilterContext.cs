/// <summary>
/// Read-only view of a marker chat filter: which filters are set, plus the search text and type
/// flags.
/// </summary>
public interface IMarkerChatFilterContext
{
    bool HasAnyFilter  { get; }
    bool HasStringFilter  { get; }
    bool HasTypeFilter    { get; }
    string SearchString { get; }
    MarkerChatFilterContext.TypeFilterFlags TypeFlags { get; }
}
