/*
 * Immutable stamp choice for selection lists, built from a stamp type, a creation source or a bare
 * abbreviation. GetListFromService converts every stamp type from the Stamps singleton.
 * TryFindOrAddInCollection then matches the current abbreviation in that list and appends a
 * placeholder when it is missing, so the current value can still be shown as selected.
 */
using System;
using System.Collections.Generic;

namespace info;

public sealed class StampSelectableData
{
    public readonly string Abr;
    public readonly string Desc;
    public readonly Guid? Id;
    public readonly vim.ColorTypeEnum? Color;

    private StampSelectableData(string abbr, string desc, Guid? id = null, vim.ColorTypeEnum? color = null)
    {
        Abr = abbr;
        Desc = desc;
        Id = id;
        Color = color;
    }

    public static StampSelectableData CreateFromSource(IStampDataForCreation source)
    {
        // Entries built from a creation source have no Id.
        return new StampSelectableData(source.ABR, source.desc, null, source.colorEnum);
    }

    public static StampSelectableData CreateFromType(StampType type)
    {
        // The color is resolved from the type's stamp and category data.
        var enumColor = StampsHelperShared.GetColorOrDefault(type.vimStampData, type.vimCategoryData);
        return new StampSelectableData(type.ABR, type.desc, type.GUID, enumColor);
    }

    public static StampSelectableData CreateMissing(string abbr)
    {
        // A placeholder uses the abbreviation as its description and has no Id or Color.
        return new StampSelectableData(abbr, abbr);
    }

    public static StampSelectableData TryFindOrAddInCollection(vim.Marker marker, List<StampSelectableData> stampList)
    {
        if (marker != null)
        {
            return TryFindOrAddInCollection(marker.StampAbbr, stampList);
        }

        return null;
    }

    /// <summary>
    /// Linear search with an exact, case-sensitive match on Abr; if there are duplicates, the first
    /// one wins. This mutates stampList: looking up "X" in a 3-item list without it returns a new
    /// entry and leaves 4 items.
    /// </summary>
    public static StampSelectableData TryFindOrAddInCollection(string abbr, List<StampSelectableData> stampList)
    {
        // A null or empty abbreviation returns null and leaves the list untouched.
        if (string.IsNullOrEmpty(abbr))
        {
            return null;
        }

        foreach (var stamp in stampList)
        {
            if (stamp.Abr == abbr)
            {
                return stamp;
            }
        }

        var missing = CreateMissing(abbr);
        stampList.Add(missing);
        return missing;
    }

    public static List<StampSelectableData> GetListFromService()
    {
        return aux.LSingleton<Stamps>.Instance.GetStamps().ConvertAll(x => CreateFromType(x));
    }
}
