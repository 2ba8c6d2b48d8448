/*
 * Item container that holds a single viewer item. GetCurrent always returns that item, activation
 * and navigation do nothing, and both state queries return null, so no next, previous or index
 * information is available. The issue flag given at construction is reported back unchanged.
 */
using System;

namespace embedded_viewer
{
    public class SingleItemContainer : IItemsContainer
    {
        private IViewerCaller item;
        private bool isIssueItem;

        public SingleItemContainer(IViewerCaller item, bool isIssueItem)
        {
            this.item = item;
            this.isIssueItem = isIssueItem;
        }

        public IViewerCaller GetCurrent() => item;

        public event Action OnContextChanged;

        private void Fire() => OnContextChanged?.Invoke();

        public void Activate()
        {

        }

        public void Deactivate()
        {

        }

        public void GoNext()
        {

        }

        public void GoPrevious()
        {

        }

        public void GetNextPreviousState(out NextPrevData? state)
        {
            state = null;
        }

        public void GetCurrentIndex(out IndexData? state)
        {
            state = null;
        }

        bool IItemsContainer.IsIssueItems()
        {
            return isIssueItem;
        }
    }
}
