// Written from its callers: a group keeping the selection of its items, fed with keyboard input (SingleSelectableGroupController).
using input2;

namespace ui7
{
    public interface ISelectableGroupController : IConsumer
    {
    }
}
