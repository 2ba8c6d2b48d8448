/*
 * Wraps a marker preset and its category as a stamp entry for lists and for issue creation. The
 * colour and the broken flag are derived from the preset and the category's data. The constructor,
 * the category change and both change handlers rerun that derivation, so callers must call the
 * matching handler after the preset or category data changes. The GUID string is captured once, at
 * construction.
 */
using System;
using aux;
using vim;

public class StampType : IStampDataForList, IStampDataForCreation
{
    public Guid GUID => vimStampData.GUID;

    public int order { get; set; }

    public string ABR => vimStampData.StampAbbr;
    public string desc => vimStampData.Title;
    public string CustomTypeName => vimStampData.CustomType;
    /// <summary>
    /// Null means no colour was resolved; creation then falls back to ColorTypeEnum.Black.
    /// </summary>
    private RefNullable<ColorTypeEnum> colorEnum { get; set; }

    public StampMarkupsSaveData markups => null;

    public StampsCategory category { get; private set; }

    string IStampDataForCreation.id => guidString;
    ColorTypeEnum IStampDataForCreation.colorEnum => colorEnum != null ? colorEnum.Value : ColorTypeEnum.Black;

    private string guidString;
    public MarkerPreset vimStampData { get; private set; }
    public MarkerPreset vimCategoryData { get; private set; }

    public bool IsBroken { get; private set; }

    public StampType(MarkerPreset stampData, StampsCategory category)
    {
        guidString = stampData.GUID.ToString();
        vimStampData = stampData;
        this.category = category;
        vimCategoryData = category.TryGetVimData();
        FillPropsFromData();
    }

    public void HandleStampDataChange()
    {
        FillPropsFromData();
    }

    public void HandleCategoryDataChange()
    {
        FillPropsFromData();
    }

    public void ChangeCategory(StampsCategory category)
    {
        this.category = category;
        vimCategoryData = category.TryGetVimData();
        FillPropsFromData();
    }

    public void RefreshBrokenStatus()
    {
        // Only the broken flag is re-checked here; the colour keeps its last derived value.
        IsBroken = StampBrokenHelper.CheckPresetHasMissings(vimStampData);
    }

    private void FillPropsFromData()
    {
        colorEnum = StampsHelperShared.GetColor(vimStampData, vimCategoryData);
        RefreshBrokenStatus();
    }

    public bool IsSameId(StampType other)
    {
        // Compares preset GUIDs, so two entries wrapping the same preset match; other must not be
        // null.
        return other.GUID == GUID;
    }

    /// <summary>
    /// The entry already is a stamp, so it returns itself.
    /// </summary>
    StampType IStampDataForList.TryGetStamp()
    {
        return this;
    }

    public NN<IssueTemplateData> CreateIssueTemplate(float? lastSize = null)
    {
        // The template starts from the preset title and is then filled from the preset and
        // category data, with lastSize passed through unchanged.
        IssueTemplateData issueTemplate = new(vimStampData.Title);
        issueTemplate.FillStampIssueData(vimStampData, vimCategoryData, lastSize);
        return GeneralHelper.CreateNN(issueTemplate).Value;
    }
}
