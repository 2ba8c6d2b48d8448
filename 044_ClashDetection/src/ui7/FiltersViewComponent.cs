/*
 * Supplies filter item views for one container: pooled views are spawned into it and released
 * back, and both pooled and externally built views are moved to the end of its children.
 */
using UnityEngine;

namespace ui7
{
    public class FiltersViewComponent : MonoBehaviour
    {
        [SerializeField] private RectTransform filtersContainer;
        [SerializeField] private FilterItem7 filterViewPrefab;

        public FilterItem7 CreateFilterView()
        {
            var view = ElementsPool.Spawn(filterViewPrefab, filtersContainer);
            view.RectTransform.SetAsLastSibling();
            return view;
        }

        public void ReleaseFilterView(FilterItem7 view)
        {
            ElementsPool.Release(view);
        }

        public void AddView(Transform viewContainer)
        {
            // With worldPositionStays false the view keeps its local layout values instead of its
            // world position.
            viewContainer.SetParent(filtersContainer, false);
            viewContainer.SetAsLastSibling();
        }
    }
}
