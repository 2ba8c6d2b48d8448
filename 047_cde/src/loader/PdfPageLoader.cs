/*
 * Loads one PDF page into a sheet view and reports a PageResult to a single handler. When asked to
 * try the first page, it first fetches the page count asynchronously and resets an out-of-range
 * index to 0; otherwise it loads the stored page index directly. Both paths end in LoadPage, which
 * maps the view's result code to a page index.
 */
using amazon.lib;
using System;
using UnityEngine;
using ralveto;

namespace loader
{
    public class PdfPageLoader : ILoader<PageResult>
    {
        private readonly PDVFSheetView5 view;
        private readonly string path;
        private readonly Page page;
        private readonly bool tryLoadFirstPage;
        private readonly bool multipage;
        private readonly string sheetUuid;
        private readonly int _sheetRevisionId;
        private readonly Vector2 viewportUiSize;

        public PdfPageLoader(PDVFSheetView5 view,
            string path, string sheetUuid, int sheetRevisionId,
            bool multipage, Page page, bool tryLoadFirstPage, Vector2 viewportUiSize)
        {
            this.view = view;
            this.path = path;
            this.sheetUuid = sheetUuid;
            this.page = page;
            this.multipage = multipage;
            this.tryLoadFirstPage = tryLoadFirstPage;
            this.viewportUiSize = viewportUiSize;
            this._sheetRevisionId = sheetRevisionId;
        }

        void ILoader<PageResult>.Load(Action<PageResult> loadHandler)
        {
            if (tryLoadFirstPage)
            {
                VectorDocumentProcessor.Instance.AsyncGetDocumentPagesCount(path, countV =>
                {
                    Load_OR_TryLoadFirstPage(countV, loadHandler);
                });
            }
            else
            {
                var index = page.index;
                LoadPage(index, loadHandler);
            }
        }

        /// <summary>
        /// A null count yields an Unexpected result with no index. An index equal to or above the
        /// count falls back to 0: for example, page.index 3 with count 3 loads page 0. Negative
        /// indices pass through unchanged.
        /// </summary>
        private void Load_OR_TryLoadFirstPage(int? countV, Action<PageResult> loadHandler)
        {
            if (countV != null)
            {
                var index = page.index;
                if (index >= countV.Value)
                {
                    index = 0;
                }

                LoadPage(index, loadHandler);
            }
            else
            {
                loadHandler?.Invoke(new PageResult(null, VectorDocumentProcessor.OpenResultCode.Unexpected));
            }
        }

        private void LoadPage(int pageIndexToLoad, Action<PageResult> loadHandler)
        {
            view.Refresh(path, multipage, pageIndexToLoad, page.rotation, viewportUiSize,
                result =>
                {
                    // The index stays null unless the refresh returned 0, so the handler receives
                    // a page index only on that result and otherwise gets just the code.
                    int? pageIndexResult = null;
                    if (result == 0)
                        pageIndexResult = pageIndexToLoad;
                    loadHandler?.Invoke(new PageResult(pageIndexResult, result));
                }, sheetUuid, _sheetRevisionId);
        }
    }
}
