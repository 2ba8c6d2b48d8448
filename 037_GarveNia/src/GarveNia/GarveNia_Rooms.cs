/*
 * Exports the spatial elements of the current document into the current scene. Rooms and MEP or
 * analytic spaces become solids computed at their finish boundary, and areas are colored from
 * matching color fill schemes. Clear must run before either export, because it creates the
 * per-document sets and resolves the 3D view; without it the Add calls hit null sets, and the
 * catch only logs the error. Each export runs at most once per document between Clear calls, and
 * does nothing when the view id did not resolve to a View3D.
 */
using System;
using System.Linq;
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Windows.Media;
using ralveto;
using static ralveto.Utils;
using Color = Autodesk.Revit.DB.Color;

namespace GarveNia
{
    class RoomCalculator
    {
        /// <summary>
        /// Must be created by Init before GetGeometry is called for an element the calculator can
        /// process.
        /// </summary>
        SpatialElementGeometryCalculator _calculator;

        public void Init(Document document)
        {
            // Finish location makes the solid follow the finish faces of bounding elements rather
            // than their core or centre line.
            SpatialElementBoundaryOptions options = new()
            { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            _calculator = new SpatialElementGeometryCalculator(document, options);
        }

        public Solid GetGeometry(SpatialElement room)
        {
            // Elements the calculator reports it cannot process return null, so callers must
            // accept a null solid.
            if (!SpatialElementGeometryCalculator.CanCalculateGeometry(room)) return null;
            return _calculator.CalculateSpatialElementGeometry(room).GetGeometry();
        }
    }

    static class Rooms
    {
        /// <summary>
        /// Documents already exported since the last Clear; a false Add makes a repeated export of
        /// the same document a no-op.
        /// </summary>
        static HashSet<Document> ExportedRooms { get; set; }
        static HashSet<Document> ExportedAreas { get; set; }
        static View3D View { get; set; }
        public static void Clear(Document doc, ElementId viewId)
        {
            ExportedRooms = new HashSet<Document>();
            ExportedAreas = new HashSet<Document>();
            // Null when viewId is not a 3D view, which disables both exports.
            View = doc.GetElement(viewId) as View3D;
        }
        public static void ExportRoomsFromCurrentDocument()
        {
            using (LogStopwatch.New("Rooms"))
                try
                {
                    Document doc = DocumentStack.GetCurrentDocument();
                    Scene scene = DocumentStack.GetCurrentScene();

                    // The document is marked before the view check, so a call made with no view
                    // still counts as done for this document.
                    if (!ExportedRooms.Add(doc)) return;
                    if (View == null) return;

                    View view = View;
                    // The phase is matched by the displayed name of the view's phase, not by its
                    // id; if no phase has that name, no phase filter is applied and spatial
                    // elements of all phases are collected.
                    var viewPhaseParam = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
                    string currentPhaseName = viewPhaseParam.AsValueString();
                    ElementId currentPhaseId = viewPhaseParam.AsElementId();

                    IEnumerable<Phase> currentPhase = new FilteredElementCollector(doc).OfClass(typeof(Phase))
                        .Cast<Phase>().Where(f => f.Name == currentPhaseName);
                    FilteredElementCollector collector = new FilteredElementCollector(doc);

                    collector.OfClass(typeof(SpatialElement));

                    // Keeps only spatial elements whose room phase parameter equals the matched
                    // phase id.
                    ParameterValueProvider provider = new ParameterValueProvider(new ElementId(BuiltInParameter.ROOM_PHASE));
                    if (currentPhase.FirstOrDefault() != null)
                    {
                        ElementParameterFilter filter = new ElementParameterFilter(new FilterElementIdRule(provider,
                            new FilterNumericEquals(), currentPhase.FirstOrDefault().Id));
                        collector = collector.WherePasses(filter);
                    }

                    // Counts every spatial element that passes, including areas and spaces that
                    // the loop skips, so nRooms can be lower than count even when every room
                    // succeeds.
                    int count = collector.Count();
                    Log.Write($"rooms: {count}");
                    ProgressLongOps ops = new ProgressLongOps();
                    // When no message is supplied, progress reads as "i of count".
                    ops.Init(null, (i, msg) => Export.SetProgress(msg ?? $"processing rooms: {i} of {count}"),
                        null, 5000);

                    RoomCalculator calculator = new RoomCalculator();
                    calculator.Init(doc);

                    int nRooms = 0;
                    foreach (Element element in collector)
                    {
                        var room = element as Room;
                        if (room == null) continue;
                        // A false Pulse returns from the whole method, so the space loops and the
                        // final log flush are skipped too.
                        if (!ops.Pulse()) return;
                        if (scene.CreateSpatialElementGeometry(calculator, room)) nRooms++;
                    }

                    if (nRooms != count) Log.Write($"{nRooms} rooms exported");

                    // Analytic spaces are counted by category and then cast to Space; elements
                    // that are not Space still count but are skipped.
                    collector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_AnalyticSpaces);

                    int nAnalyticSpaces = collector.Count();
                    Log.Write($"analyticSpaces: {nAnalyticSpaces}");
                    int nSpacesExported = 0;
                    foreach (Element element in collector)
                    {
                        var analyticSpace = element as Space;
                        if (analyticSpace == null) continue;
                        if (!ops.Pulse()) return;
                        if (scene.CreateSpatialElementGeometry(calculator, analyticSpace)) nSpacesExported++;
                    }
                    if (nSpacesExported != nAnalyticSpaces) Log.Write($"{nSpacesExported} analyticSpaces exported");

                    collector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces);

                    // Both counters are reused for MEP spaces, which go through the same Pulse and
                    // calculator as rooms.
                    nAnalyticSpaces = collector.Count();
                    Log.Write($"mepSpaces: {nAnalyticSpaces}");
                    nSpacesExported = 0;
                    foreach (Element element in collector)
                    {
                        var mepSpace = element as Space;
                        if (mepSpace == null) continue;
                        if (!ops.Pulse()) return;
                        if (scene.CreateSpatialElementGeometry(calculator, mepSpace)) nSpacesExported++;
                    }
                    if (nSpacesExported != nAnalyticSpaces) Log.Write($"{nSpacesExported} mepSpaces exported");
                    // The doubled braces leave a literal {0} in the string passed to FlushRepeats.
                    Log.FlushRepeats($"creating Room.MeshComponent: '{{0}}'");
                }
                catch (Exception ex)
                {
                    Log.WriteError(nameof(ExportRoomsFromCurrentDocument), ex);
                }
        }

        public static void ExportAreasFromCurrentDocument()
        {
            using (LogStopwatch.New("Areas"))
                try
                {
                    Document doc = DocumentStack.GetCurrentDocument();
                    Scene scene = DocumentStack.GetCurrentScene();

                    // As with rooms, the document is marked before the view check.
                    if (!ExportedAreas.Add(doc)) return;
                    if (View == null) return;

                    // Keeps only color fill schemes for the Areas category; non-schemes become
                    // null, and comparing null with the category value is false, so they drop out.
                    var colorFillSchemes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ColorFillSchema)
                        .Select(s => s as ColorFillScheme).Where(s => s?.CategoryId.IntegerValue == (int)BuiltInCategory.OST_Areas)
                        .ToList();

                    // Non-Area elements become null entries that the loop skips but nAreas still
                    // counts.
                    var areas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas)
                        .Select(a => a as Area).ToList();

                    int nAreas = areas.Count();
                    Log.Write($"areas count: {nAreas}");
                    int iArea = 0;
                    foreach (Area area in areas)
                    {
                        // Cancellation is checked directly, so no progress message is reported for
                        // areas.
                        if (Export.IsCancelled) return;
                        if (area == null)
                            continue;
                        Color areaColor = null;
                        // The scheme is matched by area scheme id; if several match, Find returns
                        // the first.
                        ColorFillScheme fillScheme = colorFillSchemes.Find(s => s.AreaSchemeId == area.AreaScheme.Id);
                        if (fillScheme != null)
                        {
                            ElementId categoryParameter = fillScheme.ParameterDefinition;
                            // Reads the area's value of the parameter the scheme colors by,
                            // treating the definition's id as a built-in parameter.
                            Parameter areaParameterValue = area.get_Parameter((BuiltInParameter)categoryParameter.IntegerValue);
                            // The first entry that Scene.IsMatching accepts gives the color; with
                            // no matching entry or no scheme, areaColor stays null.
                            ColorFillSchemeEntry schemeEntry = fillScheme.GetEntries()
                                .FirstOrDefault(e => Scene.IsMatching(e, areaParameterValue));
                            if (schemeEntry != null)
                                areaColor = schemeEntry.Color;
                        }

                        // Areas are passed without a geometry calculator, unlike rooms and spaces.
                        if (scene.CreateSpatialElementGeometry(null, area, areaColor))
                            iArea++;
                    }
                    if (iArea != nAreas) Log.Write($"{iArea} of {nAreas} areas exported");
                    Log.FlushRepeats($"creating Room.MeshComponent: '{{0}}'");
                }
                catch (Exception ex)
                {
                    Log.WriteError(nameof(ExportAreasFromCurrentDocument), ex);
                }
        }
    }
}
