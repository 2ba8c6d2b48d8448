/*
 * Immutable carrier for a marker, one of its diff comments and a CDE link; all three are set in
 * the constructor and are get-only.
 */
using UnityEngine;
using vim;

public struct GUIMarkerChatCdeAttachClick
{
    public Marker marker { get; }
    public Marker.DiffComment diff { get; }
    public vim.Marker.CDELink cdeLink { get; }

    public GUIMarkerChatCdeAttachClick(Marker marker, Marker.DiffComment diff, vim.Marker.CDELink link)
    {
        this.marker = marker;
        this.diff = diff;
        this.cdeLink = link;
    }
}
