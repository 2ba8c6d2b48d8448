// Written from its callers: the StampCategoryType values they name.
public enum StampCategoryType
{
    COPY,
    Copy,
    NO_CATEGORY,
    NoCategory,
    Org,
    Project,
    Recent,
    Regular,
    Sketchfab,
    Unigine,
    broken,
    recentStamps,
}
