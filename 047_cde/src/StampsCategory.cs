/*
 * Base for stamp categories: it owns a list of StampType that is kept sorted by
 * StampsHelperShared.SortStampsList and exposed both as StampType and as IStampDataForList through
 * explicit interface members. Subclasses supply identity (id, GUID, MarkerPreset) and how the
 * broken flag is computed. WorkflowSycnedEventHandler re-evaluates that flag for the category and
 * its stamps.
 */
using System;
using System.Collections.Generic;
using static UIHelperShared;

public abstract class StampsCategory : ICategoryDataForList<StampType>, IGotName
    , IElementsHolder<StampType>, IGeneralCategoryData
    , ICategoryDataForList<IStampDataForList>, IElementsHolder<IStampDataForList>
{
    public abstract bool IsSameGuid(Guid vimGuid);

    protected List<StampType> stamps { get; private set; }


    public List<StampType> GetStamps => stamps;

    public abstract string nameStr { get; }

    public abstract bool IsNoCategory { get; }

    public bool IsBroken { get; set; }

    public StampsCategory(List<StampType> stamps = null)
    {
        // Copies the passed entries into a new list, so later changes to the caller's list do not
        // affect the category; null gives an empty list.
        this.stamps = new List<StampType>();

        if (stamps != null)
        {
            this.stamps.AddRange(stamps);
        }

        SortStamps();
    }

    /// <summary>
    /// Passing sort as false lets a caller add several stamps and then sort once with SortStamps.
    /// </summary>
    public void AddStamp(StampType stamp, bool sort = true)
    {
        stamps.Add(stamp);

        if (sort)
        {
            SortStamps();
        }
    }

    public void SortStamps()
    {
        StampsHelperShared.SortStampsList(stamps);
    }

    public bool RemoveStamp(StampType stamp)
    {
        return stamps.Remove(stamp);
    }

    public abstract void HandleDataChange();

    public virtual void RefreshBrokenStatus()
    {
        IsBroken = false;
    }

    /// <summary>
    /// Refreshes the category and every non-null stamp, and returns true if any broken flag
    /// changed. For example, if the category is unchanged but one stamp goes from false to true,
    /// the result is true.
    /// </summary>
    public bool WorkflowSycnedEventHandler()
    {
        var isBrokenOld = IsBroken;
        var hasChanges = false;

        RefreshBrokenStatus();

        hasChanges = isBrokenOld != IsBroken;

        if (stamps?.Count > 0)
        {
            foreach (var stamp in stamps)
            {
                if (stamp != null)
                {
                    isBrokenOld = stamp.IsBroken;
                    stamp.RefreshBrokenStatus();

                    hasChanges = hasChanges || isBrokenOld != stamp.IsBroken;
                }
            }
        }

        return hasChanges;
    }

    public abstract bool TryGetGuid(out Guid guid);

    public abstract vim.MarkerPreset TryGetVimData();

    public abstract string id { get; }

    protected virtual StampCategoryType categoryType => StampCategoryType.Regular;
    public StampCategoryType type => categoryType;

    int IElementsHolder<StampType>.Count => stamps.Count;
    StampType IElementsHolder<StampType>.Get(int i) => stamps[i];

    StampCategoryType ICategoryDataForList<IStampDataForList>.type => categoryType;

    int IElementsHolder<IStampDataForList>.Count => stamps.Count;

    IStampDataForList IElementsHolder<IStampDataForList>.Get(int i) => stamps[i];
}
