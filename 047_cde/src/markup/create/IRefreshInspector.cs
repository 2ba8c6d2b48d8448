/*
 * A single RefreshInspector call, inherited by IHasInspectors and ISupportHistoryMode.
 */
namespace markup.create
{
    public interface IRefreshInspector
    {
        void RefreshInspector();
    }
}
