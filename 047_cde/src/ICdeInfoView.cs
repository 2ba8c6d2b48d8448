/*
 * View behind a CDE info panel: it reports its CdeInfoState and separately refreshes the name,
 * icon, preview or loading preview and custom parameters, and the issue count, offline toggle and
 * open buttons with their click handlers.
 */
using info;
using System;
using System.Collections.Generic;
using paramData;
using UnityEngine;
using ZXing.Common.ReedSolomon;
using vim;



public interface ICdeInfoView
{
    CdeInfoState State { get; }

    void RefreshName(string objectName);

    void HideAndClear();

    void RefreshRelatedIssues(int? count, Action ClickHandler);

    void RefreshAvaliableOffline(bool show, bool state, bool interactable, Action<bool> ClickHandler);
        
        
    

    void RefreshAllCustomParams(List<IParamData> paramsData);


    void RefreshIcon(bool trueFolder_falseIcon, string extension);

    IEventedProperty<bool> loading { get; }

    void SetLoadingPreview();

    void RefreshPreviewImage(Texture2D texture);

    void RefreshOpenAsDocButton(Action ClickHandler);

    void RefreshOpenFileFolderButton(Action ClickHandler);
}
