namespace documents;


using aux;


using static vim.Marker;



public enum DocumentNodeTypeEnum
{
    Unknown,
    Root,
    Catalog,
    FakeCatalog,
    Item,
    // the viewpoints tree's names (ViewpointsManager builds a named catalog, folders from data, viewpoint items)
    CatalogAllViewpoints = Catalog, CatalogUserViewpoints = FakeCatalog, Viewpoint = Item,
}

/// <summary>
/// Bit flags for scene changes; All is 0x0FFFFFFF, which covers every defined bit, and Unknown is
/// -1.
/// </summary>
public enum SceneChangeTypeEnum
{
    Unknown = -1,
    None = 0,

    All = 268435455,

    SectionCut = 1 << 0,
    Sheet = 1 << 1,
    ColorCoding = 1 << 2,
    Visibility = 1 << 3,
    ObjectSelection = 1 << 4
}
