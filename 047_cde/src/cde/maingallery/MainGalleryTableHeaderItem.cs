/*
 * One sortable column header. Refresh binds it to a single property and sets the label text and a
 * width configured for that property. Its button reports that property as a sort request, and
 * RefreshSortingView shows an icon only when this column owns the current sort.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace cde.maingallery
{
    public class MainGalleryTableHeaderItem : MonoBehaviour
    {
        [SerializeField] Button sortingToggleArea = null;
        [SerializeField] GameObject sortingAscIcon = null;
        [SerializeField] GameObject sortingDescIcon = null;
        [SerializeField] LayoutElement thisLayout = null;
        [SerializeField] ZText label = null;
        [SerializeField] GameObject stretchElement = null;

        PropTypeFlags propType;

        public event Action<PropTypeFlags> OnToggleSortingRequested;

        void Start() => sortingToggleArea.onClick.AddListener(HandleClick);

        void HandleClick() => OnToggleSortingRequested?.Invoke(propType);

        public void Refresh(PropTypeFlags singleProp)
        {
            propType = singleProp;

            label.text = TryGetTextForSingleProp(singleProp);
            thisLayout.minWidth = thisLayout.preferredWidth = PropColumnsConfig.TryGetWidthByPropType(singleProp);
        }

        public bool RefreshSortingView(PropTypeFlags singleProp, bool isAscending)
        {
            // This needs an exact match, and the return value tells the header whether its name
            // icons must stay hidden.
            bool isSorting = propType == singleProp;

            sortingAscIcon.SetActive(isSorting && isAscending);
            sortingDescIcon.SetActive(isSorting && !isAscending);

            return isSorting;
        }

        /// <summary>
        /// The header turns this off only for its last column.
        /// </summary>
        public void SetStretchable(bool stretchable) => stretchElement.SetActive(stretchable);

        string TryGetTextForSingleProp(PropTypeFlags singleProp)
        {
            // Only single flags have labels; a combined value such as ModificationDate | Size gets
            // an empty label.
            switch (singleProp)
            {
                case PropTypeFlags.ModificationDate: 
                {
                    return UserText.Modified;
                }
                case PropTypeFlags.Size: 
                {
                    return UserText.Size;
                }
                default:
                {
                    return string.Empty;
                }
            }
        }
    }
}
