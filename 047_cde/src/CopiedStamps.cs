/*
 * Keeps a most-recent-first list of copied stamp markers, capped at max (5), and lets list UIs
 * read it through Get and Count. AddStamp checks that the marker is a stamp and records a
 * statistic. It may capture sheet markups, then removes any earlier copy that matches. The new
 * copy goes in at the front, the tail is trimmed, and OnChanged is raised.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class CopiedStamps : IGeneralCategoryData, ICategoryDataForList<IStampDataForList>, IGotName, UIHelperShared.IElementsHolder<IStampDataForList>
{
    /// <summary>
    /// Starts with an empty delegate, so OnChanged() can be called without a null check.
    /// </summary>
    public event Action OnChanged = () => { };

    public const int maxStampsInList = 3;
    public const int max = 5;

    List<StampCopy> stamps = new List<StampCopy>();


    public string id => "STAMPS_COPY_CATEGORY_CUSTOM_ID";

    public IStampDataForList Get(int i)
    {
        return stamps[i];
    }

    public int Count => stamps.Count;

    public int order { get; set; }

    StampCategoryType ICategoryDataForList<IStampDataForList>.type => StampCategoryType.Copy;


    public string nameStr => UserText.GetLocalizedString("Copied");


    public void AddStamp(vim.Marker stampMarker, Vector2? sheetSize = default)
    {
        if (stampMarker == null || !StampsHelperShared.IsStamp(stampMarker))
        {
            Debug.LogError("supplied wrong stamp for copied category");
            return;
        }

        Statistics.AddStat(StatActionType.COPY_STAMP);
        
        // Markup data is captured only when a sheet size is given, the marker was created on a
        // sheet and it has markups; otherwise the copy gets null.
        StampMarkupsSaveData markerMarkupData = null;
        if (sheetSize != null && MarkersHelperShared.IsMarkerCreatedOnSheet(stampMarker) && stampMarker.Markups != null)
        {
            markerMarkupData = new StampMarkupsSaveData(stampMarker, sheetSize.Value);
        }
        StampCopy newCopy = new StampCopy(stampMarker, markerMarkupData);

        // A copy is a duplicate when both ABR and colorEnum match. Removing it first moves that
        // stamp to the front instead of keeping two entries.
        int index = stamps.FindIndex(st => st.ABR == newCopy.ABR && st.colorEnum == newCopy.colorEnum);
        if (index >= 0)
        {
            stamps.RemoveAt(index);
        }

        stamps.Insert(0, newCopy);

        if (stamps.Count > max)
        {
            stamps.RemoveAt(stamps.Count - 1);
        }
        
        OnChanged();
    }

    public void Clear()
    {
        if (stamps.Count > 0)
        {
            stamps.Clear();
            OnChanged();
        }
    }

}
