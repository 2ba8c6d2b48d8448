
/// <summary>
/// Supplies the folder flag and the name that search-set sorting reads.
/// </summary>
public interface ISearchSetSortingData
{
    bool IsFolder { get; }
    string Name { get; }
}
