/// <summary>
/// The issue fields whose changes the viewer shows in a difference comment: the marker's own
/// important fields.
/// </summary>
public static class MarkerFieldsDifference
{
    public const ulong visibleIssueChanges = (ulong)vim.Marker.DiffComment.Important;
}
