// Written from its callers (GUIMarkerChat, GUIMarkerChatFilters6): the issue chat's filters, kept
// while the user moves between issues, and the unread comments the chat tracks.
using System;
using System.Collections.Generic;
using aux;
using Chat;

/// <summary>
/// One search text and set of message-type flags for every chat. Each connected filter view
/// changes them and shows them; OnChanged tells the chats to filter their messages again.
/// </summary>
public class MarkerChatFilterService
{
    public interface IConnection
    {
        GUIMarkerChatFilters6 filterView { get; }
    }

    public static MarkerChatFilterService Instance { get; } = new MarkerChatFilterService();

    public event Action OnChanged;

    private readonly MarkerChatFilterContext context = new MarkerChatFilterContext();
    private readonly List<IConnection> connections = new List<IConnection>();

    public static bool HasAnyFilter() => Instance.context.HasAnyFilter;

    /// <summary>
    /// Without a filter every message shows. The search text is a wildcard pattern; a message
    /// passes when it has one of the chosen types and matches the text.
    /// </summary>
    public static void RunFilter(ChatMessageBodyPresenter message)
    {
        var context = Instance.context;
        if (!context.HasAnyFilter)
        {
            message.ClearIsFiltered();
            return;
        }

        var regex = context.HasStringFilter ? TypeHelperShared.WildcardToRegex(context.SearchString) : null;
        message.RunFilter(regex, m => (!context.HasTypeFilter || m.IsMatchesTypes(context.TypeFlags))
                                      && (regex == null || m.IsMatchesStringFilter(regex)));
    }

    public void Connect(IConnection connection)
    {
        Disconnect(connection);
        connections.Add(connection);
        connection.filterView.OnSearchInputValueChanged += HandleSearchChanged;
        connection.filterView.OnResetTypeClicked += HandleResetTypes;
        connection.filterView.OnSingleTypeToggled += HandleTypeToggled;
        connection.filterView.RefreshView(context);
    }

    public void Disconnect(IConnection connection)
    {
        if (!connections.Remove(connection))
            return;
        connection.filterView.OnSearchInputValueChanged -= HandleSearchChanged;
        connection.filterView.OnResetTypeClicked -= HandleResetTypes;
        connection.filterView.OnSingleTypeToggled -= HandleTypeToggled;
    }

    private void HandleSearchChanged(string value)
    {
        context.SearchString = value ?? string.Empty;
        Changed();
    }

    private void HandleResetTypes()
    {
        context.TypeFlags = MarkerChatFilterContext.TypeFilterFlags.None;
        Changed();
    }

    private void HandleTypeToggled(MarkerChatFilterContext.TypeFilterFlags flag)
    {
        context.TypeFlags ^= flag;
        Changed();
    }

    private void Changed()
    {
        foreach (var connection in connections)
            connection.filterView.RefreshView(context);
        OnChanged?.Invoke();
    }
}

/// <summary>
/// The comments of the open issue that are still unread; the chat starts a new one for each
/// issue and clears it when the issue closes.
/// </summary>
public class UnreadCommentTracker
{
    private readonly HashSet<Guid> unread = new HashSet<Guid>();

    public void Clear() => unread.Clear();
}
