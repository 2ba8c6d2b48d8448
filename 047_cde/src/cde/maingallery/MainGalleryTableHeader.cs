/*
 * Drives the gallery table's header row. It spawns one sortable column per shown property and
 * forwards clicks on those columns and on the name button as sort requests. It also redraws the
 * ascending and descending icons and relays the multi-select button. RefreshSortingView only
 * checks the columns built by the last RefreshPropertyTypes.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using ui5;
using UnityEngine;
using UnityEngine.UI;

using DevButton = UnityEngine.UI.Button;

namespace cde.maingallery
{
    public class MainGalleryTableHeader : MonoBehaviour
    {
        [SerializeField] RectTransform itemsHolder = null;
        [SerializeField] MainGalleryTableHeaderItem itemPrefab = null;
        [SerializeField] ButtonMultiState5 multiOpSelectionStateButton = null;
        [SerializeField] DevButton nameSortingButton = null;
        [SerializeField] GameObject nameSortingAscIcon = null;
        [SerializeField] GameObject nameSortingDescIcon = null;

        public event Action<PropTypeFlags> OnToggleSortingRequested;
        public event Action OnMultiOpSelectionStateButtonClick;

        List<MainGalleryTableHeaderItem> items = new List<MainGalleryTableHeaderItem>();

        private void Start()
        {
            // At most two columns, date and size, are ever spawned, matching this pool size of 2.
            itemPrefab.CreatePool(2);

            // The name button sends NONE, which the comparers' GetCompareMethod resolves to name
            // order.
            nameSortingButton.onClick.AddListener(() => OnToggleSortingRequested?.Invoke(PropTypeFlags.NONE));
            multiOpSelectionStateButton.OnWasClicked += () => OnMultiOpSelectionStateButtonClick?.Invoke();
        }

        public void RefreshPropertyTypes(PropTypeFlags flags)
        {
            Clear();

            // Columns always appear in the order date then size, whatever the flags hold.
            TryMakeViewForSingleProp(PropTypeFlags.ModificationDate, flags);
            TryMakeViewForSingleProp(PropTypeFlags.Size, flags);

            foreach (MainGalleryTableHeaderItem item in items)
            {
                item.SetStretchable(true);
            }
            // Every column stretches except the last. With both flags, date stretches and size
            // does not; with no flags the list is empty and LastOrDefault gives null, so nothing
            // is called.
            items.LastOrDefault()?.SetStretchable(false);
        }

        public void RefreshMultiOpState(bool active, bool interactable, int visualState)
        {
            multiOpSelectionStateButton.gameObject.SetActive(active);
            multiOpSelectionStateButton.Interactable = interactable;
            multiOpSelectionStateButton.State = visualState;
        }

        public void RefreshSortingView(PropTypeFlags singleFlag, bool isAscending)
        {
            bool isCurrentSortingAmongItems = false;
            foreach (MainGalleryTableHeaderItem item in items)
            {
                // The item call comes first so that every column refreshes its icons. If the two
                // sides of || were swapped, short-circuiting would skip all columns after the
                // first match.
                isCurrentSortingAmongItems = item.RefreshSortingView(singleFlag, isAscending) || isCurrentSortingAmongItems;
            }

            // The name icons show only when no column owns the sort, as for NONE.
            nameSortingAscIcon.SetActive(!isCurrentSortingAmongItems && isAscending);
            nameSortingDescIcon.SetActive(!isCurrentSortingAmongItems &&  !isAscending);
        }

        void Item_OnToggleSortingRequested(PropTypeFlags singleFlag) => OnToggleSortingRequested?.Invoke(singleFlag);

        void TryMakeViewForSingleProp(PropTypeFlags singleProp, PropTypeFlags flags)
        {
            if ((flags & singleProp) == singleProp)
            {
                MainGalleryTableHeaderItem propTypeView = itemPrefab.Spawn<MainGalleryTableHeaderItem>(itemsHolder);
                propTypeView.Refresh(singleProp);
                propTypeView.OnToggleSortingRequested += Item_OnToggleSortingRequested;
                items.Add(propTypeView);
            }
        }

        void Clear()
        {
            foreach (MainGalleryTableHeaderItem item in items)
            {
                // Unsubscribing before recycling stops a reused item from raising each request
                // twice after it is spawned and subscribed again.
                item.OnToggleSortingRequested -= Item_OnToggleSortingRequested;
                item.Recycle(true);
            }
            items.Clear();
        }
    }
}
