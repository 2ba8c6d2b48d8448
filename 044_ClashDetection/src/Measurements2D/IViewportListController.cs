// Written from its callers: the calibration viewports list panel.
global using IViewportListController = Measurements2D.IViewportListController;
using Properties;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using UnityEngine;
using aux;
using input2;

namespace Measurements2D
{
    public interface IViewportListController
    {
        bool IsActive { get; }
        void SetIsVisible(bool value);
        bool HasWholePageViewport();
        void Consume(IReusableData inputData);
        void SetHasRightsToEditSheet(bool value);
        void Refresh(List<CustomViewport> viewports);
        event Action<CustomViewport, bool> OnViewportChangeIsSelected;
        event Action OnSaveCustomViewportsRequested;
        event Action<List<CustomViewport>> OnRemoveCustomViewportsRequested;
        event Action OnCreateNewViewportRequested;
        event Action OnCloseButtonClicked;
        event Action<List<CustomViewport>> OnCalibrateSelectedPresentersRequested;
        event Action<List<CustomViewport>> OnApplyToWithSelectedPresentersRequested;
    }
}
