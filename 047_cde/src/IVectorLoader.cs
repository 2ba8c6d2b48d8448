// Written from its callers (SheetLoadInPresenterData2.presenter, SheetViewer, CDE_helper,
// SheetFullscreenLogic): the sheet presenter that loads a vector sheet from a sheet document, a
// cached file path, an attachment or a CDE file (AnySheetPresenter).
using aux;
using loader;
using ralveto;
using UnityEngine;

public interface IVectorLoader
{
    void Load(SheetLoadInputG<Project.Sheet> input, Vector2 viewportUISize);
    void LoadVector(SheetLoadInputG<MarkerAttach> input, ICde cdeObj, Vector2 viewportUiSize);
    void LoadVectorFromCachedFilePath(SheetLoadInputG<NN<string>> input, ICde cdeObj, Vector2 viewportUiSize);
    void LoadCdeVector(ILoader<ICdeFileWithVersionResult> loadable, bool useMulipagedViewer, Page page, bool tryLoadFirstPage,
        ISheetVersionSuccessHandler successHandler, NN<ICde> cdeType, SheetViewType viewType, MarkupsFilterMode pyre2dMode, bool isHalftone,
        Vector2 viewportUiSize);
}
