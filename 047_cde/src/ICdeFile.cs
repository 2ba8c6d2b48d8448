/*
 * CDE file contract that exposes its name, history id, path, version label and offline state as
 * evented properties, and offers version selection and last-version checks, link and revision
 * helpers, loading into image or vector sheet presenters, and a loader factory.
 */
using amazon.lib;
using aux;
using cde;
using System;
using UnityEngine;
using static ralveto.Project;
using ralveto;
using vim;
using embedded_viewer;
using info;
using loader;
using Vector2 = UnityEngine.Vector2;

public interface ICdeFile
{
    string Name { get; }

    IEventedProperty<string> HistoryID { get; }
    IEventedProperty<string> FilePath { get; }
    /// <summary>
    /// isMAO and the two offline properties are read-only evented values, while the three
    /// properties above also accept writes.
    /// </summary>
    IGetEventedProperty<bool> isMAO { get; }
    IEventedProperty<string> versionLabel { get; }


    IGetEventedProperty<bool> IsOfflineProp();
    IGetEventedProperty<DateTime?> OfflineSyncDateProp();

    string InitOrLoadedVersionId { get; }

    bool SelectVersion(IRevisionItem revisionItem);

    void SelectLastVersion();

    CdeFileLink GetCdeLink();
    ICheckerIsVersionLast CreateVersionIsLastChecker();
    RevisionStory.IRevisionsHolder CreateNewRevisionsHolder();

    void LoadImageIn(BaseImagePresenter presenter);

    void LoadVectorSheetIn(SheetLoadInPresenterData2 data, Vector2 viewportUiSize);

    void ShowInCdeGallery();

    void HandleMaoToggle();

    ILoader<ICdeFileWithVersionResult> GetNewLoader();
}
