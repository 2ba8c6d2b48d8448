/*
 * Drives a list view linked to an elements holder: marking it dirty, scrolling, paging by
 * direction, and focusing one element over a given time.
 */
namespace ui6
{
    public interface IListBuilder
    {
        bool IsActive
        {
            set;
            get;
        }

        void LinkList(IElementsHolderCustom elementsHolderCustom);
        void SetDirty();
        void ScrollToTop();
        void ScrollToBottom();
        void SwitchPage(bool down);

        void FocusOnElem(IDrawableCustomHeight elem, float time, bool forceFocusOnTop,
            bool tryExecuteThisFrame, bool centerOnElement);
    }
}
