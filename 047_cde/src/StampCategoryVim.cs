/*
 * Wraps a MarkerPreset as a stamp category: the name is read live from the preset's Title, while
 * GUID and the id string are captured once in the constructor. The broken flag comes from
 * StampBrokenHelper checking the preset. It is recomputed at construction and on HandleDataChange,
 * which then tells every stamp about the change.
 */
using System;
using System.Collections.Generic;
using vim;

public class StampCategoryVim : StampsCategory
{
    private string _GuidStr;
    private MarkerPreset vimData;

    public Guid GUID { get; private set; }

    public override string nameStr { get => vimData.Title; }

    public StampCategoryVim(MarkerPreset vimData, List<StampType> stamps = null) : base(stamps)
    {
        this.vimData = vimData;
        GUID = vimData.GUID;
        _GuidStr = vimData.GUID.ToString();
        FillPropsFromData();
    }

    public override bool IsNoCategory => false;

    public override string id => _GuidStr;

    public override bool IsSameGuid(Guid vimGuid) => vimData.GUID == vimGuid;

    public override void HandleDataChange()
    {
        FillPropsFromData();

        stamps.ForEach(st => st.HandleCategoryDataChange());
    }

    public override void RefreshBrokenStatus()
    {
        IsBroken = StampBrokenHelper.CheckPresetHasMissings(vimData);
    }

    private void FillPropsFromData()
    {
        RefreshBrokenStatus();
    }

    public override bool TryGetGuid(out Guid guid)
    {
        guid = GUID;
        return true;
    }

    public override MarkerPreset TryGetVimData() => vimData;
}
