// Written from its callers: what the results panel reads from a clash or clash group (ClashBase).
using System;
using System.Collections.Generic;

namespace ClashDetection.ResultsPanel
{
    public interface IClashData
    {
        Guid GUID { get; }
        string Name { get; }
        long Number { get; }
        bool IsGroup { get; }
        bool IsNew { get; }
        ClashDetectionGroupDataWrapper Parent { get; }
        List<ClashBase> Children { get; }
        vim.Marker TargetMarker { get; }
        eMarkerState MarkerState { get; }
        eReviewStatus ReviewStatus { get; }
        eClashState ClashingState { get; }
        bool IsFiltered { get; }
        bool IsApproved { get; }
        string ZoneCaption { get; }
        void SetIsFiltered(bool value);
        void RefreshItemsLocations();
    }
}
