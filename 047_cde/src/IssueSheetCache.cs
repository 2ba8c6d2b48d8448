/*
 * Caches where issues fall on 2D sheets, in two directions: for each issue GUID, the sheets it
 * appears on with its position there; for each sheet UUID, the issues on it. Each direction is
 * kept separately for plain issues and for individual clash pairs. Getters fill the caches lazily
 * by testing one sheet–issue pair at a time through BelongsToThisSheet, so either direction can be
 * cached without the other. Sheet and marker handlers patch or drop entries, while oversized sheet
 * batches clear everything.
 */
using UnityEngine;
using static ralveto.Project;
using UnityEngine.Pool;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TypeHelperShared = aux.TypeHelperShared;
using SheetDoc = ralveto.Project.Sheet;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Plane = UnityEngine.Plane;

public class IssueSheetCache
{
    /// <summary>
    /// One cached hit: a sheet UUID and the issue's 2D position on that sheet.
    /// </summary>
    public class Sheet
    {
        public string UUID;
        public Vector2 pos;

        public Sheet(string UUID, Vector2 pos)
        {
            this.UUID = UUID;
            this.pos = pos;
        }
    }

    /// <summary>
    /// An issue, or one of its clash pairs, found on a sheet at a 2D position; marker and clashId
    /// simply read from info.
    /// </summary>
    public class MarkerCreateData
    {
        public Vector2 pos;

        public MarkerComponent marker => info.comp;
        public ClashPair? clashId => info.clashId;
        public IssueInfo info;

        public MarkerCreateData(MarkerComponent marker, Vector2 pos, ClashPair? clashId = null)
        {
            this.info = new IssueInfo(marker, clashId);
            this.pos = pos;
        }

        public IssueClashId GetId()
        {
            return info.GetId();
        }
    }

    /// <summary>
    /// Shared empty result for a missing component or missing sheet list; it is returned but never
    /// stored in a dictionary.
    /// </summary>
    private readonly IReadOnlyList<Sheet> _emptySheets = new List<Sheet>();
    /// <summary>
    /// Keyed by issue data GUID. GetMarkerSheets fills it when called without a clash, AddSheets
    /// extends it and RemoveSheets prunes it.
    /// </summary>
    private Dictionary<Guid, List<Sheet>> marker2Sheets = new();
    /// <summary>
    /// Keyed by sheet UUID. Filled by GetSheetMarkers and IncludeNewMarkerIntoSheetsCache.
    /// </summary>
    private Dictionary<string, List<MarkerCreateData>> sheet2Markers = new();

    /// <summary>
    /// Per issue GUID and per clash pair, the sheets that clash appears on. Both sheet handlers
    /// discard this wholesale rather than patching it.
    /// </summary>
    private Dictionary<Guid, Dictionary<ClashPair, List<Sheet>>> issue2clash2Sheets = new();
    private Dictionary<string, Dictionary<Guid, List<MarkerCreateData>>> sheet2Issue2Clashes = new();

    /// <summary>
    /// Above this many changed sheets, the sheet handlers clear every cache instead of patching
    /// entries one by one.
    /// </summary>
    public const int SHEETS_MAX_FOR_GRANULAR_REFRESH = 1000;

    public void Clear()
    {
        marker2Sheets.Clear();
        sheet2Markers.Clear();

        issue2clash2Sheets.Clear();
        sheet2Issue2Clashes.Clear();
    }

    public List<Sheet> GetPossibleMarkerSheets(MarkerComponent markerComp, ClashPair? clashId)
    {
        // Copied into a new list so that the reordering below leaves the cached list untouched.
        List<Sheet> res = new List<Sheet>(GetMarkerSheets(markerComp, clashId));

        var sheet3d = markerComp?.selectedData.sheet;
        if (sheet3d != null)
        {
            var idx = res.FindIndex(s => s.UUID == sheet3d.UUID);
            // An index of 0 already sits first and -1 means the issue's own sheet is absent, so
            // only idx > 0 moves it; for example, [A, B, S] becomes [S, A, B].
            if(idx > 0)
            {
                var sh3d = res[idx];
                res.RemoveAt(idx);
                res.Insert(0, sh3d);
            }
        }

        return res;
    }

    public IReadOnlyList<Sheet> GetMarkerSheets(MarkerComponent markerComp, ClashPair? clashId)
    {
        if (markerComp == null)
        {
            return _emptySheets;
        }

        // Without a clash the issue-level cache is used. With a clash, a per-issue dictionary is
        // created on first use and the clash pair itself becomes the key.
        if (!clashId.HasValue)
        {
            return CheckSheetsDict(markerComp, null, markerComp.data.GUID, marker2Sheets);
        }

        if (!issue2clash2Sheets.TryGetValue(markerComp.data.GUID, out var clashDict))
        {
            clashDict = new Dictionary<ClashPair, List<Sheet>>();
            issue2clash2Sheets[markerComp.data.GUID] = clashDict;
        }

        return CheckSheetsDict(markerComp, clashId.Value, clashId.Value, clashDict);
    }


    /// <summary>
    /// Generic over the key so the same fill logic serves both the GUID-keyed cache and the
    /// ClashPair-keyed cache. On a miss it tests every pooled sheet and stores the hits, even an
    /// empty list, so the scan runs only once per key.
    /// </summary>
    private IReadOnlyList<Sheet> CheckSheetsDict<K>(MarkerComponent comp, ClashPair? clashId, K key, Dictionary<K, List<Sheet>> dict)
    {
        using (SheetsHelper.GetSheetsPooled(out var sheets))
        {
            // Returns without caching, so a later call made when sheets are available still builds
            // the entry.
            if (sheets == null || comp == null)
            {
                return _emptySheets;
            }

            if (!dict.ContainsKey(key))
            {
                List<Sheet> list = new List<Sheet>(sheets.Count);
                foreach (var sheet in sheets)
                {
                    if (BelongsToThisSheet(sheet, comp, clashId, out var pos))
                    {
                        list.Add(new Sheet(sheet.UUID, pos));
                    }
                }
                dict[key] = list;
                return dict[key];
            }
            return dict[key];
        }
    }

    /// <summary>
    /// Clears all caches, warms the issue-to-sheets cache for every issue and the sheet-to-issues
    /// cache for every sheet, then logs the total hit count and the timings.
    /// </summary>
    public void CalculateFullCache()
    {
        List<MarkerComponent> markers = Markers2.Instance.issues;
        using (SheetsHelper.GetSheetsPooled(out var sheets))
        {
            Clear();
            Stopwatch allSW = new Stopwatch();
            allSW.Start();

            Stopwatch sw1 = new Stopwatch();
            sw1.Start();
            for (int i = 0; i < markers.Count; i++)
            {
                var marker = markers[i];
                GetMarkerSheets(marker, null);
            }
            sw1.Stop();

            Stopwatch sw2 = new Stopwatch();
            sw2.Start();
            var cnt = 0;
            for (int i = 0; i < sheets.Count; i++)
            {
                var sheet = sheets[i];
                var mrks = GetSheetMarkers(sheet, markers);
                cnt += mrks.Count();
            }
            sw2.Stop();

            UnityEngine.Debug.LogWarning(cnt);

            allSW.Stop();
            UnityEngine.Debug.LogError(" CalculateFullCache " + markers.Count + " markers to " + sheets.Count + " sheets :"
                + allSW.Elapsed.TotalSeconds + " = " + sw1.Elapsed.TotalSeconds +" + " + sw2.Elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Builds the sheet's issue list once by testing each given marker. Later calls return the
    /// cached list whatever markers are passed, so a new marker only appears through
    /// IncludeNewMarkerIntoSheetsCache or after the sheet's entry has been removed.
    /// </summary>
    public List<MarkerCreateData> GetSheetMarkers(SheetDoc sheetDoc, IReadOnlyList<MarkerComponent> markers)
    {
        if (!sheet2Markers.ContainsKey(sheetDoc.UUID))
        {
            List<MarkerCreateData> res = new List<MarkerCreateData>(markers.Count);
            foreach (MarkerComponent marker in markers)
            {
                if (BelongsToThisSheet(sheetDoc, marker, null, out var pos))
                {
                    res.Add(new MarkerCreateData(marker, pos));
                }
            }
            sheet2Markers[sheetDoc.UUID] = res;
        }
        return sheet2Markers[sheetDoc.UUID];
    }

    public List<MarkerCreateData> GetSheetClashMarkers(SheetDoc sheetDoc, MarkerComponent marker)
    {
        if (marker == null || !MarkersHelperShared.IsClash(marker.selectedData))
        {
            // A fresh empty list is returned and nothing is cached for null or non-clash markers.
            return new List<MarkerCreateData>();
        }

        if (!sheet2Issue2Clashes.TryGetValue(sheetDoc.UUID, out var issue2Clashes))
        {
            issue2Clashes = new Dictionary<Guid, List<MarkerCreateData>>();
            sheet2Issue2Clashes[sheetDoc.UUID] = issue2Clashes;
        }

        if (issue2Clashes.TryGetValue(marker.data.GUID, out var clashes))
        {
            return clashes;
        }

        // Each clash index i from 0 to count-1 yields one ClashPair, tested separately; only the
        // pairs that map onto this sheet are kept.
        var clashesCount = MarkersHelperShared.GetClashesCount(marker.selectedData);
        clashes =  new List<MarkerCreateData>(clashesCount);
        for (int i = 0; i < clashesCount; i++)
        {
            ClashPair clashId = MarkersHelperShared.CreateClashIDs(marker.selectedData, i);
            if (BelongsToThisSheet(sheetDoc, marker, clashId, out var pos))
            {
                clashes.Add(new MarkerCreateData(marker, pos, clashId));
            }
        }
        issue2Clashes[marker.data.GUID] = clashes;

        return clashes;
    }

    private bool HasPortId(vim.Marker.Sheet sheetData)
    {
        if (sheetData == null)
        {
            return false;
        }

        return !string.IsNullOrEmpty(sheetData.PortId);
    }

    /// <summary>
    /// Decides whether an issue, or one of its clash pairs, shows on the given sheet and computes
    /// its 2D position. Three cases are tried in order: issues created on a sheet, clash items, and
    /// ordinary 3D issues.
    /// </summary>
    private bool BelongsToThisSheet(SheetDoc sheetDoc, MarkerComponent markerComp, ClashPair? clashId, out Vector2 pos)
    {
        pos = Vector2.zero;
        var sheet = sheetDoc.sheet;
        var markerData = markerComp.selectedData;
        var sheetData = markerData.sheet;

        if (MarkersHelperShared.IsMarkerCreatedOnSheet(markerData))
        {
            // A sheet-created issue matches this sheet by its stored UUID, or failing that by its
            // stored Guid.
            bool match = !string.IsNullOrEmpty(sheetData.UUID) && sheetDoc.UUID == sheetData.UUID;
            if (!match && !string.IsNullOrEmpty(sheetData.Guid) && sheetDoc.UUID == sheetData.Guid)
            {
                match = true;
            }

            if (match)
            {
                // Given a viewport id and a 3D position, the point is projected through that
                // viewport. If that fails, the stored ViewMarker is used, so a matched sheet
                // always returns true.
                if (HasPortId(sheetData) && sheet != null)
                {
                    if (markerComp.issuePos.HasValue)
                    {
                        string portId = sheetData.PortId;
                        var viewport = sheet.viewPorts.Find(p => p.Id == portId);
                        if (viewport != null)
                        {
                            if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos.Value, viewport, out pos, out _))
                            {
                                return true;
                            }
                        }
                    }
                }
                pos = TypeHelperShared.ToV2(sheetData.ViewMarker);
                return true;
            }

            // An issue created on another sheet can still appear here if its 3D position maps onto
            // this sheet.
            if (markerComp.issuePos.HasValue)
            {
                if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos.Value, out pos, out _))
                {
                    return true;
                }
            }
        }
        else if (clashId.HasValue)
        {
            // A clash is placed at the center of its clash item; with no center, the clash is not
            // shown.
            var center = MarkersHelperShared.GetClashItemCenter(markerComp.selectedData, clashId.Value);
            if (center.HasValue)
            {
                if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, center.Value, out pos, out _))
                {
                    return true;
                }
            }
        }
        else
        {
            // Ordinary issues first try the viewport-plane projection, which only applies when
            // this is the issue's own 3D sheet, and then fall back to the general scene-to-sheet
            // transform.
            if (markerComp.issuePos.HasValue && sheet != null)
            {
                if (ProjectOnSheetInScene(sheetDoc, markerComp, markerComp.issuePos.Value, out pos))
                {
                    return true;
                }
                if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos.Value, out pos, out _))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Maps an issue's 3D position onto a 3D sheet's viewport plane, whose normal is the port view
    /// direction and which passes through the sheet's Position3d. The point is then shifted by the
    /// port origin's distance from that plane before the final sheet transform.
    /// </summary>
    private bool ProjectOnSheetInScene(SheetDoc sheetDoc, MarkerComponent markerComp, Vector3 issuePos, out Vector2 pos)
    {
        pos = Vector2.zero;
        var markerData = markerComp.selectedData;
        var sheetData = markerData.sheet;

        if (!MarkersHelperShared.IsClash(markerData) && sheetData is { Is3d: true } &&  sheetData.UUID == sheetDoc.UUID)
        {
            var viewport = SheetsHelper.GetViewPort(sheetDoc.sheet, sheetData.PortId);
            if (viewport != null)
            {
                Vector3 viewDir = SheetsHelper.GetPortViewDir(sheetDoc, viewport);
                Plane plane = new Plane(viewDir, TypeHelperShared.ToV3(sheetData.Position3d));

                // When the issue sits at the camera position, it is cast along the camera's
                // forward direction onto the plane instead of being projected straight onto it; a
                // ray that does not hit the plane gives false.
                if (markerData.Camera != null &&
                    aux.MarkupHelper.Math2d.ApproximatelySame(TypeHelperShared.ToV3(markerData.Camera.Position), issuePos))
                {
                    var dir = TypeHelperShared.ToV3(markerData.Camera.Forward);
                    var ray = new Ray(issuePos, dir);
                    if (plane.Raycast(ray, out var dist))
                    {
                        var raycastPoint = ray.origin + dist * ray.direction;

                        //check that the sheet port is displaced forward along the normal of the
                        //sheet at the distance that the camera position is displaced
                        var portOrigin = SheetsHelper.GetPortOrigin(sheetDoc, viewport);
                        var distToPort = plane.GetDistanceToPoint(portOrigin);
                        raycastPoint += viewDir * distToPort;

                        if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, raycastPoint, viewport, out pos, out _, true))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    //Project point to real plane using independent axis
                    float distanceModelToPlane = plane.GetDistanceToPoint(issuePos);
                    // Orthogonal projection example: with normal (0,0,1), a plane through the
                    // origin and issuePos (2,3,5), the distance is 5 and projPoint is (2,3,0). A
                    // port origin at z 0.5 then moves the point to (2,3,0.5).
                    var projPoint = issuePos - distanceModelToPlane * plane.normal;

                    //check that the sheet port is displaced forward along the normal of the
                    //sheet at the distance that the camera position is displaced
                    Vector3 portOrigin = SheetsHelper.GetPortOrigin(sheetDoc, viewport);
                    float distToPort = plane.GetDistanceToPoint(portOrigin);
                    projPoint += plane.normal * distToPort;

                    if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, projPoint, viewport, out pos, out _, true))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Treats changed sheets as removed and then re-added, so their cached entries are dropped and
    /// re-tested against current issue data.
    /// </summary>
    public void HandleSheetsBodyChanged(IReadOnlyCollection<SheetDoc> sheets)
    {
        if (sheets.Count > SHEETS_MAX_FOR_GRANULAR_REFRESH)
        {
            Clear();
            return;
        }

        RemoveSheets(sheets);
        AddSheets(sheets);
    }

    public void AddSheets(IReadOnlyCollection<SheetDoc> sheets)
    {
        if (!sheets.Any())
        {
            return;
        }

        if (sheets.Count > SHEETS_MAX_FOR_GRANULAR_REFRESH)
        {
            Clear();
            return;
        }

        // Clash entries are not patched; the whole clash cache is dropped and rebuilt lazily.
        issue2clash2Sheets.Clear();
        foreach (var newDoc in sheets)
        {
            // Only issues already in marker2Sheets are extended, and GUIDs with no live component
            // are skipped. No sheet2Markers entry is made for the new sheet here; GetSheetMarkers
            // builds it on demand.
            foreach (var mrkGuid in marker2Sheets.Keys)
            {
                MarkerComponent comp = Markers2.Instance.issues.FirstOrDefault(comp => comp.data.GUID == mrkGuid);

                if (comp != null)
                {
                    List<Sheet> sheetsRefs = marker2Sheets[mrkGuid];
                    if (sheetsRefs != null)
                    {
                        // Skipping here prevents a duplicate entry when the same sheet is added
                        // twice.
                        if (sheetsRefs.Exists(sh => sh.UUID == newDoc.UUID))
                        {
                            continue;
                        }
                    }
                   
                    if (BelongsToThisSheet(newDoc, comp, null, out var pos))
                    {
                        sheetsRefs?.Add(new Sheet(newDoc.UUID, pos));
                    }
                }
            }
        }
    }

    public void RemoveSheets(IReadOnlyCollection<SheetDoc> docs)
    {
        if (!docs.Any())
        {
            return;
        }
        if (docs.Count > SHEETS_MAX_FOR_GRANULAR_REFRESH)
        {
            Clear();
            return;
        }

        // Clash-to-sheet entries are dropped wholesale, while sheet-keyed clash entries are
        // removed per sheet below.
        issue2clash2Sheets.Clear();

        foreach (List<Sheet> sheetsRefs in marker2Sheets.Values)
        {
            sheetsRefs?.RemoveAll(sh => docs.Any(removedDoc => removedDoc.UUID == sh.UUID));
        }
        foreach (var doc in docs)
        {
            sheet2Markers.Remove(doc.UUID);

            sheet2Issue2Clashes.Remove(doc.UUID);
        }
    }

    /// <summary>
    /// Adds the issue only to sheets whose issue list is already cached, skipping lists that
    /// already contain it. Sheets that are not cached pick the issue up when GetSheetMarkers builds
    /// them.
    /// </summary>
    public void IncludeNewMarkerIntoSheetsCache(MarkerComponent comp)
    {
        foreach (var uuid in sheet2Markers.Keys)
        {
            var markerList = sheet2Markers[uuid];

            if (!markerList.Exists(m => m.marker.data.GUID == comp.data.GUID))
            {
                var doc = SheetsHelper.GetSheetDocByUUID(uuid);
                if (doc != null && BelongsToThisSheet(doc, comp, null, out var pos))
                {
                    markerList.Add(new MarkerCreateData(comp, pos));
                }
            }
        }
    }

    /// <summary>
    /// Removing and then including re-tests the marker against every cached sheet using its current
    /// data; its marker2Sheets entry stays removed until the next GetMarkerSheets call rebuilds it.
    /// </summary>
    public void RefreshMarkerCache(MarkerComponent marker)
    {
        RemoveMarkersFromSheetsCache(new List<MarkerComponent>() { marker });
        IncludeNewMarkerIntoSheetsCache(marker);
    }

    public void RemoveMarkersFromSheetsCache(List<MarkerComponent> comps)
    {
        // Clash entries are keyed by sheet and then by issue, so any clash issue in the batch
        // clears the whole sheet-to-clash cache instead of searching it.
        if (comps.Exists(c => MarkersHelperShared.IsClash(c.selectedData)))
        {
            sheet2Issue2Clashes.Clear();
        }

        foreach (var comp in comps)
        {
            // The issue's sheet list shows which sheet lists to prune. If that list was not
            // cached, this call computes and caches it, and the Remove below then discards it.
            foreach (var sheetRef in GetMarkerSheets(comp, null))
            {
                if (sheet2Markers.TryGetValue(sheetRef.UUID, out var markerList))
                {
                    var idx = markerList.FindIndex(m => m.marker.data.GUID == comp.data.GUID);
                    if (idx >= 0)
                    {
                        markerList.RemoveAt(idx);
                    }
                }
            }

            marker2Sheets.Remove(comp.data.GUID);
            issue2clash2Sheets.Remove(comp.data.GUID);
        }
    }
}
