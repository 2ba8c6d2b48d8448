/// <summary>
/// Named stamp category that holds elements and has a string id and a category type.
/// </summary>
public interface ICategoryDataForList<STAMP_DATA> : IGotName, UIHelperShared.IElementsHolder<STAMP_DATA>
    where STAMP_DATA : IStampDataForList
{
    string id { get; }
    StampCategoryType type { get; }
}
