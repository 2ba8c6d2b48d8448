// Written from its callers: the marker chat's current filters (search text and message-type flags).
using System;

public class MarkerChatFilterContext : IMarkerChatFilterContext
{
    [Flags]
    public enum TypeFilterFlags
    {
        None = 0,
        Attachments = 1,
        FieldChanges = 2,
        MarkupChanges = 4,
        UserComments = 8,
    }

    public string SearchString { get; set; } = string.Empty;

    public TypeFilterFlags TypeFlags { get; set; }

    public bool HasStringFilter => !string.IsNullOrEmpty(SearchString);

    public bool HasTypeFilter => TypeFlags != TypeFilterFlags.None;

    public bool HasAnyFilter => HasStringFilter || HasTypeFilter;
}
