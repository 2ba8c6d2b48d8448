// Written from its callers (CancelableLoaderWrapper, OptionsPicker's rightsLoader): a loader whose
// pending result can be dropped with Cancel.
namespace loader
{
    public interface ICancelableLoader<DATA> : ILoader<DATA>, ICancelable
    {
    }
}
