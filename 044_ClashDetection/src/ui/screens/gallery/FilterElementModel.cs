/*
 * Gallery filter element with name and order, repainted at a vertical position and released.
 */
namespace ui.screens.gallery
{
    public interface FilterElementModel
    {
        string Name { get; }
        int Order { get; }

        void Repaint(float y);
        void Release();
    }
}
