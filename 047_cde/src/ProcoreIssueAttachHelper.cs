/*
 * Tracks issue markers whose Procore detach was requested, keyed by GUID. Each entry is cleared
 * silently by a marker change for that GUID. A Procore error for that GUID also clears it and
 * raises the failure event with the error's result info.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using messagesqueue;
using vim;

public class ProcoreIssueAttachHelper
{
    public event Action<MarkerComponent> OnIssueAttachStateRequestedToChange;
    public event Action<MarkerComponent, ResultInfo> OnIssueAttachStateFailedToChange;

    private const long ProcoreRfiIdUploadingField = 1L << 26;

    /// <summary>
    /// Pending detach requests by marker GUID; an entry lives from DetachFromProcore until a change
    /// or error event for that GUID.
    /// </summary>
    private Dictionary<Guid, MarkerComponent> markersWaitingForChanges;

    public ProcoreIssueAttachHelper()
    {
        markersWaitingForChanges = new Dictionary<Guid, MarkerComponent>();

        Singleton<Markers2>.Instance.OnMarkersChanged += HandleMarkersChanged;
        LSingleton<MessagesQueue>.Instance.OnProcoreErrorAdded += HandleProcoreError;
    }

    public void DetachFromProcore(MarkerComponent issue)
    {
        // Dictionary.Add throws if this GUID is already pending, so a second detach before the
        // first resolves fails here.
        markersWaitingForChanges.Add(issue.data.GUID, issue);
        Marker.api.ProcoreDetach(issue.data);
        OnIssueAttachStateRequestedToChange?.Invoke(issue);
    }

    public bool IsWaitingForAttachStateChange(MarkerComponent issue)
    {
        // A marker also counts as pending while bit 26 of UploadingFields is set, even with no
        // local entry.
        return markersWaitingForChanges.ContainsKey(issue.data.GUID) 
            || (((long)issue.data.UploadingFields & ProcoreRfiIdUploadingField) != 0);
    }

    private void HandleProcoreError(MarkerError error)
    {
        var clientOp = error.operation;
        var procoreMarker = clientOp.in_marker ?? clientOp.out_marker;
        
        if (markersWaitingForChanges.TryGetValue(procoreMarker.GUID, out var issue))
        {
            markersWaitingForChanges.Remove(procoreMarker.GUID);
            OnIssueAttachStateFailedToChange?.Invoke(issue, clientOp.ResInfo);
        }
    }

    private void HandleMarkersChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
    {
        foreach (var change in changes)
        {
            markersWaitingForChanges.Remove(change.issue.data.GUID);
        }
    }
}
