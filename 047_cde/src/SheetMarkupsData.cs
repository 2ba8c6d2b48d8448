/*
 * Holds the issue markup packs shown on a sheet, split into opaque and transparent lists, plus
 * visibility, focus and fade flags. Clear, also run by the constructor, resets the flags and gives
 * fresh empty lists. The setters copy or rebuild the lists rather than keep the caller's list, so
 * later changes to the caller's list do not reach this data.
 */
using System.Collections.Generic;
using markup;
using UnityEngine;
using vim;

/** Class that represents markups data which is held on the sheet */
public class SheetMarkupsData
{
    public SheetMarkupsData()
    {
        Clear();
    }

    public bool IsVisible;
    public bool focusOnMarkups;
    public bool animateTransparentMarkups { get; private set;}                
    public List<IssueAndMarkupsPack> opaqueMarkups { get; private set;}      //for opaque markups
    public List<IssueAndMarkupsPack> transparentMarkups { get; private set;} //for transparent markups

    /** clear sheet */
    public void Clear()
    {
        IsVisible = false;
        focusOnMarkups = false;
        animateTransparentMarkups = false;
        opaqueMarkups = new List<IssueAndMarkupsPack>();
        transparentMarkups = new List<IssueAndMarkupsPack>();
    }
    
    public void SetOpaqueMarkups(List<IssueAndMarkupsPack> markups)
    {
        if (markups != null)
            opaqueMarkups = new List<IssueAndMarkupsPack>(markups);
        else
            opaqueMarkups = new List<IssueAndMarkupsPack>();
    }

    /// <summary>
    /// The list is replaced and holds one pack only when both the issue and the markups are given;
    /// otherwise it stays empty.
    /// </summary>
    public void SetOpaqueMarkups(MarkerComponent selectedIssue, IMarkupsPack markupsOverSheet)
    {
        opaqueMarkups = new List<IssueAndMarkupsPack>();
        if (selectedIssue != null && markupsOverSheet != null)
            opaqueMarkups.Add(new IssueAndMarkupsPack(selectedIssue, markupsOverSheet));
    }    

    public void SetTransparentMarkups(List<IssueAndMarkupsPack> markups, bool animate)
    {
        animateTransparentMarkups = animate;
        // Unlike SetOpaqueMarkups, null is not mapped to an empty list, and the List constructor
        // throws on null.
        transparentMarkups = new List<IssueAndMarkupsPack>(markups);
    }
}
