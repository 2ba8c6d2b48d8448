/*
 * Info panel facade refreshed from a gallery item model; it raises open-as-document, open-folder
 * and available-offline requests, and HideAndClear empties it.
 */
using aux;
using info;
using System;
using vim;
using embedded_viewer;

using paramData;
using static ralveto.Project.Props5;
using cde.maingallery;



public interface ICdeInfoFassad
{
    event Action OnOpenAsDoc;
    event Action OnOpenFileFolder;

    public event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;


    void HideAndClear();

    void Refresh(IMainGalleryItemModel model);
}
