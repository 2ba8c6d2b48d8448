// Written from its callers: the view of one info field of data type TData (ViewFieldController refreshes it).
namespace info
{
    public interface IInfoFieldView<in TData> : IInfoFieldView
    {
        void Refresh(TData data);
    }
}
