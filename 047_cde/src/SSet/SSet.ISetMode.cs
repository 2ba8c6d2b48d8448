// Written from its callers: a mode of the search sets window (default, share), SearchSetController.currentMode.
namespace SSet
{
    public interface ISetMode : IMode
    {
        StateEnum currentState { get; }

        bool IsDragAndDropEnabled { get; }
    }
}
