/*
 * Presenter that ties an item model to a pooled MainGalleryNameItem view. It fills the view from
 * the model, pushes selection, multiselect state and width into it, and re-raises the view's
 * double-click and multiselect events for the table. The row height comes from the prefab's height
 * field. View events are attached in SubscribeForView and detached in UnsubscribeFromView, as a
 * matched pair, so a reused view stops calling this presenter.
 */
using System;
using cde.multioperations;
using cde.util;
using ui.groups_list;

namespace cde.maingallery
{
    public class MainGalleryNamePresenter: SelectableToggleablePresenter<MainGalleryNameItem, IMainGalleryItemModel>
    {
        public event Action OnDoubleClick;
        public event Action OnDoubleShiftClick;
        public event Action OnMultiselectClick;
        public event Action OnMultiselectShiftClick;
        public MultiSelectData MultiSelectData { get; private set; }

        public MainGalleryNamePresenter(IMainGalleryItemModel model, MainGalleryNameItem namePrefab)
            : base(model, namePrefab, namePrefab.height)
        {
        }

        #region IMainGallery members
        /// <summary>
        /// Stores the new state and passes its IsSelected flag to the base Toggle, keeping the base
        /// toggle state in step with the multiselect selection.
        /// </summary>
        public void SetMultiSelectData(MultiSelectData multiSelect)
        {
            MultiSelectData = multiSelect;
            Toggle(multiSelect.IsSelected);
        }

        public void ForceRefresh()
        {
            RefreshView();
        }

        public const float MinWidth = 165f;

        private float width;

        /// <summary>
        /// Redraws immediately, so a width change shows without waiting for another state change.
        /// </summary>
        public void SetWidth(float width)
        {
            this.width = width;
            RefreshView();
        }

        #endregion

        protected override void RefreshView()
        {
            // Does nothing while no view is bound. The first refresh on a view, including a
            // released and reused one, runs Init before Refresh.
            if (View != null)
            {
                if (!View.IsInitialized)
                {
                    View.Init(data.IsFolder, data.Name, data.FileExtension);
                }
                View.Refresh(data.ItemFlags, IsSelected, MultiSelectData, width);
            }
        }

        protected override void SubscribeForView()
        {
            // The base subscription runs first, then this class's four extra view events are
            // added.
            base.SubscribeForView();
            View.OnDoubleClick += View_OnDoubleClick;
            View.OnDoubleShiftClick += View_OnDoubleShiftClick;
            View.OnMultiselectClick += View_OnMultiselectClick;
            View.OnMultiselectShiftClick += View_OnMultiselectShiftClick;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();
            View.OnDoubleClick -= View_OnDoubleClick;
            View.OnDoubleShiftClick -= View_OnDoubleShiftClick;
            View.OnMultiselectClick -= View_OnMultiselectClick;
            View.OnMultiselectShiftClick -= View_OnMultiselectShiftClick;
        }

        private void View_OnMultiselectClick()
        {
            OnMultiselectClick?.Invoke();
        }

        private void View_OnMultiselectShiftClick()
        {
            OnMultiselectShiftClick?.Invoke();
        }

        private void View_OnDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }

        private void View_OnDoubleShiftClick()
        {
            OnDoubleShiftClick?.Invoke();
        }
    }
}
