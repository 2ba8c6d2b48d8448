/*
 * Stands for stamps without a preset: a fixed id constant, a localized caption, no GUID and no
 * MarkerPreset. It keeps the base RefreshBrokenStatus, so a refresh resets its broken flag to
 * false, and data changes are ignored.
 */
using System;
using System.Collections.Generic;
using vim;

public sealed class StampNoCategory : StampsCategory
{
    public const string NoCategoryId = "CUSTOM_NO_CATEGORY_ID";

    public static string NoCategoryCaption { get => aux.UserText.GetLocalizedString("No Category"); }

    public override string nameStr => NoCategoryCaption;

    public StampNoCategory(List<StampType> stamps = null) : base(stamps)
    {
    }

    public override bool IsNoCategory => true;

    public override string id => NoCategoryId;

    public override bool IsSameGuid(Guid vimGuid) => false;

    public override void HandleDataChange() { }

    public override bool TryGetGuid(out Guid guid)
    {
        // The empty Guid only fills the out parameter; callers must check the false return.
        guid = new Guid();
        return false;
    }

    public override MarkerPreset TryGetVimData() => null;

    protected override StampCategoryType categoryType => StampCategoryType.NoCategory;
}
