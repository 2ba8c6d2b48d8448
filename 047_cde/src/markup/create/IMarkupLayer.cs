// Written from its callers: a markup layer (sheet or image) whose markup manager is the MarkupManager.
namespace markup.create
{
    public interface IMarkupLayer : IMarkupLayerBase<MarkupManager>
    {
    }
}
