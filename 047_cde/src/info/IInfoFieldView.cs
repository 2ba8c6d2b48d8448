// Written from its callers: the view of one info field of data type TData (ViewFieldController
// refreshes it; FieldController takes it as the IRefreshableBy view of its data).
namespace info
{
    public interface IInfoFieldView<in TData> : IInfoFieldView, IRefreshableBy<TData>
    {
    }
}
