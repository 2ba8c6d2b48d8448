/*
 * Bundles the inputs for loading a sheet: generic data plus viewer, page, success-handler,
 * view-type, markup-filter and halftone settings. Every property is get-only and set only by the
 * constructor, so a value cannot change after creation. default(SheetLoadInputG<DATA>) leaves the
 * handler and page at their defaults.
 */
using UnityEngine;
using vim;
using ralveto;

namespace loader
{
    public struct SheetLoadInputG<DATA>
    {
        public DATA data                    { get; }
        public bool useMulipagedViewer      { get; }
        public global::Page page                { get; }
        public bool tryLoadFirstPage        { get; }
        public ISheetSuccessHandler successHandler { get; }
        public SheetViewType viewType { get; }
        public MarkupsFilterMode pyre2dMode { get; }
        public bool isHalftone { get; }

        public SheetLoadInputG(DATA data, bool useMulipagedViewer, global::Page page, bool tryLoadFirstPage, ISheetSuccessHandler successHandler, SheetViewType viewType, MarkupsFilterMode pyre2dMode, bool isHalftone)
        {
            this.data = data;
            this.useMulipagedViewer = useMulipagedViewer;
            this.page = page;
            this.tryLoadFirstPage = tryLoadFirstPage;
            this.successHandler = successHandler;
            this.viewType = viewType;
            this.pyre2dMode = pyre2dMode;
            this.isHalftone = isHalftone;
        }
    }
}
