// Written from its callers: the ObjectsSearchResult values they name.
public enum ObjectsSearchResult
{
    NoItemsFound,
    NoTreeModel,
    Ok,
    SelectionFailed,
    Success,
}
