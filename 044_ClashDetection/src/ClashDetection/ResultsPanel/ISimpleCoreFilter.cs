// Written from its callers: a clash filter that marks each item filtered or not, one item at a time
// (the results panel filters clashes, the test panel filters clash tests).
namespace ClashDetection.ResultsPanel
{
    public interface ISimpleCoreFilter : ICoreFilter
    {
        void ProcessFilter(IClashData clashData);
    }
}

namespace ClashDetection.TestPanel
{
    public interface ISimpleCoreFilter : ICoreFilter
    {
        void ProcessFilter(ClashTestDataWrapper clashTest);
    }
}
