/*
 * Builds user-facing messages for search sets whose status is not OK, and formats set reference
 * paths. GetNodeStatusString picks a path according to status. GetStatusPathString turns a list of
 * set GUIDs into loaded set names joined by " => ". GetStatusString or GetRecursiveStatusString
 * then fills the set name and path into format strings from aux.UserText.
 */
using System;
using System.Collections.Generic;
using System.Text;
using vim;

public class SearchSetStatusUtil
{
    public enum eEvvirelZoneErrorType
    {
        NONE,
        SearchSetNotSetted,
        BrokenLink,
        RecursiveLink,
        LinkFromSharedToPersonal,
        SearchSetNotFound
    }

    public string GetNodeStatusString(MarkerSearchSet mss)
    {
        // Only regular nodes with a problem status get text; null, non-regular or OK sets give an
        // empty string.
        if (mss == null || mss.Role != MarkerSearchSet.NodeRole.Regular || mss.Status == MarkerSearchSet.SearchSetStatus.OK)
        {
            return String.Empty;
        }
        string statusPathStr = String.Empty;
        if (mss.Status == MarkerSearchSet.SearchSetStatus.LinkToMissingSS)
        {
            // The missing set's name is the last element of the broken link's path and is appended
            // after the arrow chain; it is empty when the link or its path is null.
            string brokenLinkName = mss.StatusBrokenLink?.Path != null ?
                mss.StatusBrokenLink.Path[mss.StatusBrokenLink.Path.Count - 1] : string.Empty;
            statusPathStr = GetStatusPathString(mss.StatusPath, brokenLinkName);
        }
        else if (mss.Status == MarkerSearchSet.SearchSetStatus.LinkToPersonalFromShared)
        {
            statusPathStr = GetStatusPathString(mss.StatusPath);
        }
        else if (mss.Status == MarkerSearchSet.SearchSetStatus.RecursiveLink)
        {
            // Recursive links bypass GetStatusString so the wording can distinguish a link back to
            // this set from a link to another set.
            return GetRecursiveStatusString(mss);
        }
        else if (mss.StatusPath.Count > 2)
        {
            statusPathStr = GetStatusPathString(mss.StatusPath);
        }
        
        return GetStatusString(mss, statusPathStr);
    }

    private string GetStatusString(MarkerSearchSet mss, string statusPathStr)
    {
        if (mss.Status == MarkerSearchSet.SearchSetStatus.LinkToMissingSS)
        {
            return String.Format(aux.UserText.SSContainsLinkToMissingSSFormat, mss.Name, statusPathStr);
        }
        else if (mss.Status == MarkerSearchSet.SearchSetStatus.RecursiveLink)
        {
            if (String.IsNullOrEmpty(statusPathStr))
            {
                return String.Format(aux.UserText.SSContainsRecursiveLinkNoPathFormat, mss.Name);
            }
            return String.Format(aux.UserText.SSContainsRecursiveLinkToItselfWithPathFormat, mss.Name, statusPathStr);
        }
        else if (mss.Status == MarkerSearchSet.SearchSetStatus.LinkToPersonalFromShared)
        {
            return String.Format(aux.UserText.SSSharedContainsLinkToPersonalSSFormat, mss.Name, statusPathStr);
        }
        // Statuses without a message format are shown as the enum name.
        return mss.Status.ToString();
    }

    private string GetRecursiveStatusString(MarkerSearchSet set)
    {
        string recursiveStatusString = String.Empty;
        Guid lastSetGuid = set.StatusPath[set.StatusPath.Count - 1];
        var lastSet = vim.Marker.api.SearchSets.GetLoaded(lastSetGuid);
        // Self-recursion means the last GUID in the status path resolves to this set, e.g. path A
        // => B => A for set A.
        bool isStatusPath1Element = lastSet == set;
        var descriptionEPath = GetStatusPathString(set.StatusPath);
        if (isStatusPath1Element)
        {
            recursiveStatusString = String.Format(aux.UserText.SSContainsRecursiveLinkToItselfWithPathFormat, set.Name, descriptionEPath);
        }
        else
        {
            // "Null" stands in for the name when the last set in the path is not loaded.
            recursiveStatusString = String.Format(aux.UserText.SSContainsRecursiveLinkWithPathFormat, 
                set.Name, lastSet?.Name ?? "Null", descriptionEPath);
        }
        return recursiveStatusString;
    }

    private string GetStatusPathString(List<Guid> guids, string brokenLinkName = null)
    {
        // A non-empty brokenLinkName is appended after a trailing arrow.
        bool brokenLink = !String.IsNullOrEmpty(brokenLinkName);
        StringBuilder statusPathStringBuilder = new StringBuilder();
        int lastIndex = guids.Count - 1;
        for (int i = 0; i <= lastIndex; i++)
        {
            Guid elementGuid = guids[i];
            MarkerSearchSet pathSet = vim.Marker.api.SearchSets.GetLoaded(elementGuid);
            // Stops at the first GUID without a loaded set and drops the later entries. For
            // example, GUIDs for A, B, an unloaded set and D give "A => B => ".
            if (pathSet == null)
            {
                break;
            }
            statusPathStringBuilder.Append(pathSet.Name);
            // An arrow follows every name but the last, and follows the last one too when a broken
            // link name comes next: [A, B] with "C" gives "A => B => C".
            if (i != lastIndex || brokenLink)
            {
                statusPathStringBuilder.Append(" => ");
            }
        }

        if (brokenLink)
        {
            statusPathStringBuilder.Append(brokenLinkName);
        }

        return statusPathStringBuilder.ToString();
    }

    public string GetSetRefPathAsString(ralveto.Project.Props5.Search.SetRef setRef)
    {
        // A null or empty path gives an empty string. Otherwise the segments are joined by "/", so
        // ["Shared", "Doors"] becomes "Shared/Doors".
        if (setRef.Path == null || setRef.Path.Count == 0)
        {
            return string.Empty;
        }
        StringBuilder setRefStringBuilder = new StringBuilder();
        bool first = true;
        foreach (string path in setRef.Path)
        {
            if (!first)
            {
                setRefStringBuilder.Append("/");
            }
            first = false;
            setRefStringBuilder.Append(path);
        }
        return setRefStringBuilder.ToString();
    }
}
