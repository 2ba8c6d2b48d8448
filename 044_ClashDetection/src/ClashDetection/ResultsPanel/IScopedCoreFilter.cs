// Written from its callers (FiltersCore, the results-panel filter controllers): a results filter
// that applies either to clash groups or to their sub-clashes; the scope is also what its usage
// statistics are logged under.
namespace ClashDetection.ResultsPanel
{
    public interface IScopedCoreFilter : ICoreFilter
    {
        ClashResultFilterScope Scope { get; }
        void SetScope(ClashResultFilterScope scope);
    }
}
