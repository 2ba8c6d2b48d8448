/*
 * Adds a text search field to a dropdown, hiding the items whose caption does not match the typed
 * text. Awake connects the filter to the search view and subscribes to its change event. Opening
 * or closing the dropdown clears the text. When the presenter list is replaced, the current text
 * is applied again to the new items. After each filter change the dropdown is asked to resize and
 * redraw. Items that report they cannot be filtered by search stay visible.
 */
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace AppProfiler {
    public class DropdownSearchComponent : DropdownComponent {

        [SerializeField] private bool focusFieldOnOpen = true;
        [SerializeField] private SimpleFilterViewImpl5 simpleFilterView;

        protected FilterImpl<string> filter = new FilterImpl<string>();

        public override float height { get => 52f; }

        List<DropdownElementPresenter> options;

        void Awake()
        {
            filter.OnFilterChanged += RefreshFilterImpHandler;
            filter.ConnectRequest(new StringFilterRequest5(simpleFilterView, 0));
        }

        public override void OnOpen()
        {
            simpleFilterView.Clear();
            if (focusFieldOnOpen)
            {
                simpleFilterView.SelectInputField();
            }
        }

        public override void OnClose()
        {
            simpleFilterView.Clear();
        }

        public override void PresentersChangedHandler()
        {
            base.PresentersChangedHandler();
            // Applies text already typed to the new presenters and requests a resize. With an
            // empty field this does nothing, so every item stays visible.
            ReapplyFilter(true);
        }

        private void RefreshFilterImpHandler()
        {
            if (presenters == null)
                return;

            // ReapplyFilter skips empty text, so this branch must show every item explicitly.
            // Without it, items hidden by earlier text would stay hidden after the field is
            // cleared.
            if (simpleFilterView.IsNullOrEmpty)
            {
                presenters.ForEach((p) => { p.isFiltered = false; });
            }
            else
            {
                // Passes false because the size refresh is requested just below for both branches.
                ReapplyFilter(false);
            }

            FireRefreshSizeRequest();
            FireRefreshPresentersListChangedEvent();
        }

        private void ReapplyFilter(bool refreshSize)
        {
            if (!simpleFilterView.IsNullOrEmpty && presenters != null)
            {
                foreach (IDropdownElement item in presenters)
                {
                    // A separator has CanBeFilteredBySearch false, so it passes every search; a
                    // normal item passes only when its caption matches.
                    bool passFilter = !item.CanBeFilteredBySearch || filter.PassFilter(item.Caption);
                    item.isFiltered = !passFilter;
                }

                if (refreshSize)
                {
                    FireRefreshSizeRequest();
                }
            }
        }
    }
}
