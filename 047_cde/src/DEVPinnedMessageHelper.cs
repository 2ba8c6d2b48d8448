/*
 * Holds an in-memory pinned flag for each marker-and-comment pair, reached through
 * LSingleton.Instance. The key is the marker GUID string and the comment GUID joined by an
 * underscore, and pairs never set read as false. SetIsPinned raises OnIsPinnedChanged only when
 * the stored value really changes.
 */
using System;
using System.Collections.Generic;
using ralveto;

public class DEVPinnedMessageHelper
{
    public static DEVPinnedMessageHelper Instance => aux.LSingleton<DEVPinnedMessageHelper>.Instance;
    
    public event Action<MarkerComponent, vim.Marker.Comment> OnIsPinnedChanged;

    private Dictionary<string, bool> guidToValue = new Dictionary<string, bool>();
    
    public DEVPinnedMessageHelper()
    {
        // Wiping the map on every project change keeps pinned flags from one project out of the
        // next.
        LoadedProject.OnProjectWasChanged += (_, _) => Clear();
    }

    public bool IsPinned(MarkerComponent marker, vim.Marker.Comment comment)
    {
        var key = GetKey(marker, comment);
        if (guidToValue.TryGetValue(key, out var result))
        {
            return result;
        }

        return false;
    }

    public void SetIsPinned(MarkerComponent marker, vim.Marker.Comment comment, bool value)
    {
        if (IsPinned(marker, comment) == value)
        {
            return;
        }

        var key = GetKey(marker, comment);
        guidToValue[key] = value;
        OnIsPinnedChanged?.Invoke(marker, comment);
    }

    private void Clear()
    {
        guidToValue.Clear();
    }

    private string GetKey(MarkerComponent marker, vim.Marker.Comment comment)
    {
        return $"{marker.GuidString}_{comment.GUID}";
    }
}
