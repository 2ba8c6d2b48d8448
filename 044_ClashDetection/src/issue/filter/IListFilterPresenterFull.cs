/*
 * Full list filter presenter initialised with the prefabs for its filter elements.
 */
namespace issue.filter
{
    public interface IListFilterPresenterFull
    {
        void InitElementFactory(FilterElementPrefabs elementFactory);
    }
}
