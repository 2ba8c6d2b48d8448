/*
 * Adapts an ICdeFile to ISheetCdeRevision for the sheet viewer. Most members forward to the file.
 * The export connection comes from a module built once in the constructor and tagged with the
 * vector-sheet copy statistic.
 */
using UnityEngine;
using UnityEngine.Assertions;
using aux;
using vim;
using cde;
using cde.maingallery;
using System;


public class SheetCdeRevizion : ISheetCdeRevision
{
    readonly ICdeFile cdeFile;
    readonly IconButtonConnection exportConnection;

    public SheetCdeRevizion(ICdeFile cdeFile)
    {
        this.cdeFile = cdeFile;

        // Built once from the file path and name. Only its connection is kept, and
        // GetExportConnection returns that same instance on every call.
        embedded_viewer.IExportModule exportModule = new embedded_viewer.ExportIsCopyModule(
            TypeHelperShared.TRUE_PROP,
            cdeFile.FilePath,
            new EventedProperty<string>(cdeFile.Name));

        exportModule.SetStat(vim.StatActionType.CdeVectorSheets_copy);
        this.exportConnection = exportModule.conection;
    }

    IGetEventedProperty<string> ISheetCdeRevision.HistoryID => cdeFile.HistoryID;
    IGetEventedProperty<string> ISheetCdeRevision.versionLabel => cdeFile.versionLabel;
    IGetEventedProperty<bool> ISheetCdeRevision.isOffline => cdeFile.IsOfflineProp();
    IGetEventedProperty<DateTime?> ISheetCdeRevision.offlineSyncDate => cdeFile.OfflineSyncDateProp();

    vim.Marker.CDELink ISheetCdeRevision.TryGetFullRevisionDataWithCurrentProject()
    {
        var revisionId = cdeFile.InitOrLoadedVersionId;
        // Returns null when the file has no loaded version id or no project is loaded, because the
        // link needs both.
        if (revisionId is null || LoadedProject.Instance is null)
        {
            return null;
        }

        var info = cdeFile.GetCdeLink();
        // Passed as null, so no element id is given to the link.
        string showOnlyInThisElementId = null;
        return new vim.Marker.CDELink(LoadedProject.Instance,
                                      info.cdeObj.nn.Provider(),
                                      info.fileId,
                                      cdeFile.Name,
                                      showOnlyInThisElementId,
                                      revisionId);
    }

    string ISheetCdeRevision.GetName() => this.cdeFile.Name;
    void ISheetCdeRevision.DetermineIfLastRevision(Action<bool?> handleIsLatestDetermined)
    {
        // A new checker is created on each call; the answer arrives through the callback and may
        // be null.
        var checker = cdeFile.CreateVersionIsLastChecker();
        checker.Check(handleIsLatestDetermined);
    }


    void ISheetCdeRevision.Load(SheetLoadInPresenterData2 data, UnityEngine.Vector2 viewportUiSize) => this.cdeFile.LoadVectorSheetIn(data, viewportUiSize);

    IIconButtonConnection ISheetCdeRevision.GetExportConnection()
    {
        return this.exportConnection;
    }

    void ISheetCdeRevision.ShowInCdeGallery() => cdeFile.ShowInCdeGallery();
    NN<ICde> ISheetCdeRevision.GetCdeObj() => cdeFile.GetCdeLink().cdeObj;
}
