/*
 * Front for the breadcrumb view that can be used before a view exists. Path builders and
 * selections requested while no view is set are kept, only the latest of each, and replayed by
 * InitView. After that, calls go straight to the view, and clicks from the view are raised again
 * as OnElementClick.
 */
using static amazon.lib.Box;
using System;
using cde.maingallery;

namespace cde.treetrace
{
    public class TreeTraceController : ITreeTraceController
    {
        public event Action<ITreeTraceElement> OnElementClick;
        ITreeTraceView view;

        TreeTraceItemConverter treeTraceItemConverter;
        ElementWithTitle unhandledItemToSelect;
        ITreeTracePathBuilder unhandledPathBuilder;

        public TreeTraceController(TreeTraceItemConverter treeTraceItemConverter = null)
        {
            this.treeTraceItemConverter = treeTraceItemConverter;
        }
        public void InitView(ITreeTraceView view)
        {
            this.view = view;
            view.OnElementClick += HandleElementClick;

            // The builder is replayed before the selection because setting a builder clears the
            // view's selection.
            if (unhandledPathBuilder != null)
            {
                view.RefreshPathBuilder(unhandledPathBuilder);
                unhandledPathBuilder = null;
            }

            if (unhandledItemToSelect != null)
            {
                view.SetSelectedElement(unhandledItemToSelect);
                unhandledItemToSelect = null;
            }
        }

        void HandleElementClick(ITreeTraceElement element)
        {
            OnElementClick?.Invoke(element);
        }
        /// <summary>
        /// Does nothing until InitView has run.
        /// </summary>
        public void HandleAvailableWidthChanged()
        {
            view?.HandleAvailableWidthChanged();
        }

        /// <summary>
        /// Without a view this does nothing, and any pending builder or selection stays queued.
        /// </summary>
        public void Clear()
        {
            view?.Clear();
        }

        /// <summary>
        /// A null model yields a null element, which clears the selection or the pending selection.
        /// </summary>
        public void ShowSelectedItem(IMainGalleryItemModel selectedItem)
        {
            var element = selectedItem?.Convert(treeTraceItemConverter);
            ShowSelectedItem(element);
        }
        public void ShowSelectedItem(ElementWithTitle selectedItem)
        {
            if (view == null)
            {
                unhandledItemToSelect = selectedItem;
                return;
            }

            view.SetSelectedElement(selectedItem);
        }

        public void ShowPathForConnectBoxDialog(Folder folder)
        {
            var connectBoxPathBuilder = new ConnectBoxPathBuilder(folder);
            if (view == null)
            {
                unhandledPathBuilder = connectBoxPathBuilder;
                return;
            }
            view.RefreshPathBuilder(connectBoxPathBuilder);
        }


        public void ShowPathFromSource(PathSource pathSource)
        {
            var pathSourcePathBuilder = new PathSourcePathBuilder(pathSource);
            if (view == null)
            {
                unhandledPathBuilder = pathSourcePathBuilder;
                return;
            }
            view.RefreshPathBuilder(pathSourcePathBuilder);
        }
    }
}
