// Written from its callers: the state of the search sets window (SearchSetController.SetWindowState).
namespace SSet
{
    public enum StateEnum
    {
        Default,
        Share
    }
}
