/*
 * Layout element that mirrors the preferred size of another ILayoutElement on layoutHolder and
 * also reports that size as its minimum, with no flexible size, so a layout group cannot shrink it
 * below the mirrored content. The target is the first ILayoutElement on the holder other than this
 * component. It is looked up lazily, cached, and handed the layout input calculations. OnValidate
 * drops the cache so that inspector changes choose the target again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui7.util
{
    public class NotCollapsedLayoutElement : MonoBehaviour, ILayoutElement
    {
        [SerializeField] private GameObject layoutHolder;
        private ILayoutElement _layoutElement;

        public float minWidth => preferredWidth;
        /// <summary>
        /// With no holder, or no other element on it, the sizes report 0.
        /// </summary>
        public float preferredWidth => layoutElement?.preferredWidth ?? 0f;
        public float flexibleWidth => 0f;

        public float minHeight => preferredHeight;
        public float preferredHeight => layoutElement?.preferredHeight ?? 0f;
        public float flexibleHeight => 0f;

        /// <summary>
        /// The private setter is not used in this class, so the priority stays 0.
        /// </summary>
        public int layoutPriority { get; private set; }

        private ILayoutElement layoutElement
        {
            get
            {
                if (_layoutElement == null)
                {
                    if (layoutHolder == null)
                    {
                        return null;
                    }
                    else
                    {
                        var layoutElements = layoutHolder.GetComponents<ILayoutElement>();
                        foreach (var le in layoutElements)
                        {
                            // Skipping itself matters when this component sits on layoutHolder;
                            // otherwise preferredWidth would read itself and recurse without end.
                            if (le != this)
                            {
                                _layoutElement = le;
                                break;
                            }
                        }
                    }
                }

                return _layoutElement;
            }
        }

        private void OnValidate()
        {
            _layoutElement = null;
        }

        public void CalculateLayoutInputHorizontal()
        {
            if (layoutElement == null)
            {
                return;
            }
            // Forwarding lets the mirrored element refresh its sizes before this element reports
            // them.
            layoutElement.CalculateLayoutInputHorizontal();
        }

        public void CalculateLayoutInputVertical()
        {
            if (layoutElement == null)
            {
                return;
            }
            layoutElement.CalculateLayoutInputVertical();
        }
    }

}
