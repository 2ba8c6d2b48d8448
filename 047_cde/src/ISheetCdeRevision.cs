// Written from its callers: a sheet revision that lives in a CDE (SheetCdeRevizion).
using System;
using aux;
using vim;
using cde;
using cde.maingallery;

public interface ISheetCdeRevision
{
    IGetEventedProperty<string> HistoryID { get; }
    IGetEventedProperty<string> versionLabel { get; }
    IGetEventedProperty<bool> isOffline { get; }
    IGetEventedProperty<DateTime?> offlineSyncDate { get; }
    vim.Marker.CDELink TryGetFullRevisionDataWithCurrentProject();
    string GetName();
    void DetermineIfLastRevision(Action<bool?> handleIsLatestDetermined);
    void Load(SheetLoadInPresenterData2 data, UnityEngine.Vector2 viewportUiSize);
    IIconButtonConnection GetExportConnection();
    void ShowInCdeGallery();
    NN<ICde> GetCdeObj();
}
