// Written from its callers: a mode of the sheet viewer component (SheetViewerComponentLogic.currentMode,
// ModeBase and its subclasses): what the sheet shows and which gestures it takes.
using System;
using System.Collections.Generic;
using input2;

namespace Split.SheetViewer
{
    public interface IMode : IConsumer
    {
        event Action OnMarkupsChanged;

        SheetMarkupsData markupsData { get; }

        IGetEventedProperty<bool> IsCompareControlsCouldBeVisible { get; }
        IGetEventedProperty<bool> IsViewportsVisible { get; }
        IGetEventedProperty<bool> IsLinksVisible { get; }
        IGetEventedProperty<bool> IsIssuesVisible { get; }
        IGetEventedProperty<bool> Is3WayToggleVisible { get; }
        IGetEventedProperty<bool> IsHalftoneAllowed { get; }
        IGetEventedProperty<bool> IsShowIssuesIdAllowed { get; }
        IGetEventedProperty<bool> ShowUserPosition { get; }

        bool IsVisible { get; }

        void Activate();

        void Tick();

        void Exit();

        List<IGestureHandler2> GetGestureHandlers();

        SheetViewerOpenData GetCurrentOpenData();

        SheetViewerOpenData GetSheetLinkOpenData(Sheet2SheetLinks.SheetLinkOpenData linkOpenData);

        void RefreshMarkupsOnVisibleMarkersChanged();

        void HandleSheetReload();
    }
}
