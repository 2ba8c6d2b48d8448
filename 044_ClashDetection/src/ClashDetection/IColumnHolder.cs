/*
 * Gives indexed access to result header presenters and moves a header from one index to another.
 */
namespace ClashDetection
{
    public interface IColumnHolder
    {
        int Count { get; }
        ResultsPanel.IHeaderPresenter Get(int i);
        int GetIndex(ResultsPanel.IHeader target);
        void ChangeHeaderPos(int from, int to);
    }
}
