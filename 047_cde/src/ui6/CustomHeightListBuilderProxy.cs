/*
 * Sits in front of a replaceable CustomHeightListBuilder and remembers the active flag and the
 * linked element holder, so a newly attached builder gets both. Scroll and focus calls are
 * forwarded, and they are dropped silently while no builder is attached. ReleaseListBuilder
 * deactivates, releases and unlinks the current builder before forgetting it.
 */
using UnityEngine;

namespace ui6
{
    public class CustomHeightListBuilderProxy: IListBuilder
    {
        private CustomHeightListBuilder internalListBuilder;
        private bool isActive;
        private IElementsHolderCustom elementsHolderCustom;

        public bool IsActive
        {
            get => isActive;
            set
            {
                // Forwards only on a real change. The flag is kept even with no builder, so
                // SetListBuilder can apply it later.
                if (isActive != value)
                {
                    isActive = value;
                    if (internalListBuilder != null)
                    {
                        internalListBuilder.IsActive = value;
                    }
                }
               
            }
        }

        public void SetListBuilder(CustomHeightListBuilder listBuilder)
        {
            // Switching to a different builder tears down the old one first. Passing the same
            // builder again skips teardown and only relinks it and reapplies the flag. Passing
            // null releases the current builder.
            if (internalListBuilder != listBuilder)
            {
                ReleaseListBuilder();
            }
            internalListBuilder = listBuilder;
            if (internalListBuilder != null)
            {
                if (elementsHolderCustom != null)
                {
                    internalListBuilder.LinkList(elementsHolderCustom);
                }

                internalListBuilder.IsActive = isActive;
            }
        }

        public void ReleaseListBuilder()
        {
            if (internalListBuilder != null)
            {
                // The builder is deactivated before Release and unlinked after it, so the old
                // builder no longer refers to the shared holder.
                internalListBuilder.IsActive = false;
                internalListBuilder.Release();
                internalListBuilder.LinkList(null);
            }
            internalListBuilder = null;
        }

        public void LinkList(IElementsHolderCustom elementsHolderCustom)
        {
            this.elementsHolderCustom = elementsHolderCustom;
            if (internalListBuilder != null)
            {
                internalListBuilder.LinkList(elementsHolderCustom);
            }
        }

        public void FocusOnElem(IDrawableCustomHeight elem, float time, bool forceFocusOnTop, bool tryExecuteThisFrame, bool centerOnElement)
        {
            internalListBuilder?.FocusOnElem(elem, time, forceFocusOnTop, tryExecuteThisFrame, centerOnElement);
        }

        public void ScrollToBottom()
        {
            internalListBuilder?.ScrollToBottom();
        }

        public void ScrollToTop()
        {
            internalListBuilder?.ScrollToTop();
        }

        public void SetDirty()
        {
            internalListBuilder?.SetDirty();
        }

        public void SwitchPage(bool down)
        {
            internalListBuilder?.SwitchPage(down);
        }
    }
}
