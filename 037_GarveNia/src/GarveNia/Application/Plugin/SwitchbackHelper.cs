/*
 * Maps entities from a switchback request to Revit element ids and applies a visual operation to
 * them in the active 3D view. The operation can be a temporary hide, a selection, an unhide or a
 * transparency fade. ApplyVisualOperation drives the flow: it resolves ids through
 * CollectElements, removes leftover "Evvirel" filters in their own transaction, then applies the
 * operation in a second transaction. Each entity is resolved by IFC GUID, then by entity path,
 * then by a numeric authoring-tool id. Id lookups fall back to linked documents held in a static
 * set, which CacheLinkDocuments fills and ClearLinkDocumentsCache disposes and empties.
 */
#nullable enable
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Utils;
using amazon.lib;
using DorviLin;

namespace GarveNia.Application.Plugin
{
    internal static class SwitchbackHelper
    {
        /// <summary>
        /// Only this exact value makes ApplyIsolateInTransparencyOperation hide the other elements.
        /// Any other value, such as HalfTransparent's 50, is used as a surface transparency
        /// percentage.
        /// </summary>
        private const int FullTransparent = 100;
        private const int HalfTransparent = 50;

        /// <summary>
        /// Logs the message, then wraps it with the given result code in a PlainResponse for the
        /// caller to return.
        /// </summary>
        public static vim.Switchback.PlainResponse ErrorPlainResponse(vim.Switchback.Result result, string message)
        {
            SLog.Write(message);

            return new vim.Switchback.PlainResponse {Result = result, ErrorMessage = message};
        }

        /// <summary>
        /// Shared by every call for the life of the process. It lets id lookups search linked
        /// documents as well as the host document. Only CacheLinkDocuments adds to it and only
        /// ClearLinkDocumentsCache empties it.
        /// </summary>
        private static HashSet<RevitLinkInstance> LinkInstances { get; } = new HashSet<RevitLinkInstance>();

        /// <summary>
        /// Does nothing for a null entity list, an unspecified operation or an active view that is
        /// not 3D. Earlier Evvirel filters are removed first, so the previous fade never stacks
        /// with a new one.
        /// </summary>
        public static void ApplyVisualOperation(UIApplication uiApplication, List<vim.Switchback.Entity>? entities,
            vim.Switchback.VisualOperation operation)
        {
            // Disposed when the method exits, so the logged timing covers every path, including
            // the early returns.
            using var _ = new LogStopwatch($"ApplyVisualOperation '{operation}'", show: true);

            if (entities == null || operation == vim.Switchback.VisualOperation.VisualOperationUnspecified)
            {
                return;
            }

            var uiDocument = uiApplication.ActiveUIDocument;
            var document = uiDocument.Document;
            // Any non-3D view, such as a plan or a sheet, gives null here and the method returns
            // without changing anything.
            var activeView = document.ActiveView as View3D;

            if (activeView == null)
            {
                return;
            }

            // ToList runs the lazy CollectElements once, before any transaction starts, so the
            // logged count and the switch below use the same ids.
            var elementsToResetVisualOperationFor = CollectElements(document, entities).ToList();
            amazon.lib.Log.Write($"{elementsToResetVisualOperationFor.Count} elements collected");

            // Called before the main transaction starts because RemoveEvvirelFilters opens and
            // commits a transaction of its own.
            RemoveEvvirelFilters(activeView, document);

            using var transaction =
                new Transaction(document, "ApplyVisualOperation: " + System.Enum.GetName(typeof(vim.Switchback.VisualOperation), operation));

            transaction.Start();

            // Any temporary hide/isolate still active in the view is switched off before the new
            // operation is applied.
            var isIsolateInTemporaryMode = document.ActiveView?.IsTemporaryHideIsolateActive();

            if (isIsolateInTemporaryMode == true)
            {
                document.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            }

            if (elementsToResetVisualOperationFor.Count == 0)
            {
                // With no matching elements, the selection is replaced by a list holding only
                // InvalidElementId, so no real element is left selected.
                uiDocument.Selection.SetElementIds(new List<ElementId> {ElementId.InvalidElementId});
            }

            else
            {
                // Unspecified was already rejected above. Any value not listed here changes
                // nothing, but the transaction still commits.
                switch (operation)
                {
                    case vim.Switchback.VisualOperation.VisualOperationUnchanged:
                        document.ActiveView?.HideElementsTemporary(elementsToResetVisualOperationFor);
                        break;
                    case vim.Switchback.VisualOperation.VisualOperationIsolate:
                        uiDocument.Selection.SetElementIds(elementsToResetVisualOperationFor);
                        break;
                    case vim.Switchback.VisualOperation.VisualOperationUnisolate:
                        document.ActiveView?.UnhideElements(elementsToResetVisualOperationFor);
                        break;
                    case vim.Switchback.VisualOperation.VisualOperationIsolateInTransparency:
                        // A full fade hides every other element in the view; a half fade draws
                        // them halftone at 50% surface transparency.
                        ApplyIsolateInTransparencyOperation(activeView, document, elementsToResetVisualOperationFor,
                            FullTransparent);
                        break;
                    case vim.Switchback.VisualOperation.VisualOperationIsolateInHalfTransparent:
                        ApplyIsolateInTransparencyOperation(activeView, document, elementsToResetVisualOperationFor,
                            HalfTransparent);
                        break;
                }
            }
            
            transaction.Commit();
        }

        /// <summary>
        /// Returns early once the set has any entry. The cache therefore keeps the links of the
        /// first document it was filled from until ClearLinkDocumentsCache runs.
        /// </summary>
        public static void CacheLinkDocuments(UIApplication uiApplication)
        {
            if (LinkInstances.Any())
            {
                return;
            }

            var linkInstances = new FilteredElementCollector(uiApplication.ActiveUIDocument.Document)
                .OfCategory(BuiltInCategory.OST_RvtLinks)
                .OfClass(typeof(RevitLinkInstance))
                .OfType<RevitLinkInstance>();

            foreach (var linkInstance in linkInstances)
            {
                LinkInstances.Add(linkInstance);
            }
        }

        /// <summary>
        /// Each cached instance is disposed before the set is cleared, so none may be used after
        /// this call.
        /// </summary>
        public static void ClearLinkDocumentsCache()
        {
            foreach (var linkInstance in LinkInstances)
            {
                linkInstance.Dispose();
            }

            LinkInstances.Clear();
        }

        /// <summary>
        /// Strategies run per entity in order: IFC GUID, entity path, then numeric authoring-tool
        /// id. The first strategy that returns true wins even when its list is empty, so in an IFC
        /// model the path lookup is never reached. Iteration is lazy and runs only when the caller
        /// enumerates.
        /// </summary>
        private static IEnumerable<ElementId> CollectElements(Document document, List<vim.Switchback.Entity> entities)
        {
            foreach (var entity in entities)
            {
                if (TryGetElementIdsByIfcGuidProperty(document, entity, out var filteredElementIds))
                {
                    foreach (var elementId in filteredElementIds)
                    {
                        yield return elementId;
                    }

                    continue;
                }

                if (TryGetElementIdsByEntityPath(document, entity, out var elementIds))
                {
                    foreach (var elementId in elementIds)
                    {
                        yield return elementId;
                    }

                    continue;
                }

                // Reached only when the entity path is missing or empty. The parsed id is yielded
                // only if it exists in the host document or in a cached link.
                if (TryGetElementIdsByAuthoringToolId(document, entity, out var elementId2))
                {
                    yield return elementId2;
                }
            }
        }

        /// <summary>
        /// Used only for IFC models. Compares the entity's AuthoringToolId for string equality with
        /// each element's IFC GUID parameter, then returns true with the matches, which may be
        /// none.
        /// </summary>
        private static bool TryGetElementIdsByIfcGuidProperty(Document document, vim.Switchback.Entity entity,
            out ICollection<ElementId>? filteredElementIds)
        {
            if (!CommonUtils.IsIfcModel(document))
            {
                filteredElementIds = null;
                return false;
            }

            var rule = new FilterStringRule(
                new ParameterValueProvider(new ElementId(BuiltInParameter.IFC_GUID)),
                new FilterStringEquals(),
                entity.AuthoringToolId);

            var filter = new ElementParameterFilter(rule);

            filteredElementIds = new FilteredElementCollector(document)
                .WherePasses(filter)
                .ToElements()
                .Select(e => e.Id)
                .ToList();

            return true;
        }

        /// <summary>
        /// Path items as read here: item 0 is the level, item 1 the category, item 2 the family
        /// name and item 3 the type name. Items flagged by IsAuthoringToolIdPathItem hold numeric
        /// ids instead of names. Returns false only for a missing or empty path; every other
        /// outcome returns true with a possibly empty list.
        /// </summary>
        private static bool TryGetElementIdsByEntityPath(Document document, vim.Switchback.Entity entity,
            out ICollection<ElementId>? filteredElementIds)
        {
            var path = entity.EntityPath;

            if (path?.path == null || path.path.Count <= 0)
            {
                filteredElementIds = null;
                return false;
            }

            var levelName = path.path[0];

            ElementId levelId;
            // If item 0 is flagged as an id, it is resolved by id. Otherwise it is taken as a
            // level name, and an unknown name falls back to id -1, the value of
            // ElementId.InvalidElementId.
            if (path.IsAuthoringToolIdPathItem(0))
            {
                // Level has to be defined
                var level = FindElementById(document, levelName, logInfo: "level");
                // An id at item 0 that does not resolve gives an empty result; it does not fall
                // back to the other strategies.
                if (level == null)
                {
                    filteredElementIds = new List<ElementId>();
                    return true;
                }

                // If the id at item 0 resolves to an element that is not a Level, that element
                // alone is the result and the rest of the path is ignored.
                if (!(level is Level))
                {
                    if (levelName != entity.AuthoringToolId)
                    {
                        Log.Write($"element id from path({levelName}) && from batId({entity.AuthoringToolId}) mismatch. Use from path");
                    }

                    filteredElementIds = new List<ElementId> {level.Id};
                    return true;
                }

                levelId = level.Id;
            }
            else
            {
                // Assume that level is not defined, try to use default level
                levelId = FindLevel(document, levelName) ?? new ElementId(-1);
            }

            string? familyName = null;
            string? typeName = null;
            // The collector filters only by level and category; family and type are matched
            // further down.
            var filteredElementCollector = GetFilteredElementCollection(document, path, levelId);
            if (path.path.Count >= 3)
            {
                // A numeric id at item 2 is logged and skipped, so familyName stays null for the
                // match below.
                if (path.IsAuthoringToolIdPathItem(2))
                {
                    Log.Write($"unexpected BatId for family. Expected familyName");
                }
                else
                {
                    familyName = path.path[2];
                }
            }

            if (path.path.Count >= 4)
            {
                typeName = path.path[3];
                // A type given by id is replaced by that element's Name so it can be compared with
                // names below. An id that does not resolve gives an empty result.
                if (path.IsAuthoringToolIdPathItem(3))
                {
                    var typeElement = FindElementById(document, typeName, logInfo: "type");
                    if (typeElement == null)
                    {
                        filteredElementIds = new List<ElementId>();
                        return true;
                    }

                    typeName = typeElement.Name;
                }
            }

            if (filteredElementCollector == null)
            {
                filteredElementIds = new List<ElementId>();
                return true;
            }

            // Keeps only instances that are not owned by a single view, dropping family and type
            // elements.
            var elements = filteredElementCollector
                .WhereElementIsNotElementType() // exclude family and types from result
                .WhereElementIsViewIndependent();

            if (elements.GetElementCount() == 0)
            {
                Log.Write($"no element in collection (all: {filteredElementCollector.GetElementCount()})");
                filteredElementIds = new List<ElementId>();
                return true;
            }

            // When either name is set, an element's family name must equal familyName, and its
            // type name must also match when typeName is set. Example: path [L1, Walls, Basic
            // Wall, Generic] keeps only elements on level L1 in the Walls category whose family is
            // "Basic Wall" and whose type is "Generic".
            if (!string.IsNullOrEmpty(familyName) || !string.IsNullOrEmpty(typeName))
            {
                filteredElementIds = elements.Where(e =>
                    {
                        CommonUtils.GetElementFamilyAndType(document, e,
                            out var elemFamilyName, out var elemTypeName);

                        return elemFamilyName == familyName && (typeName == null || elemTypeName == typeName);
                    })
                    .Select(e => e.Id).ToList();
                if (!filteredElementIds.Any())
                {
                    Log.Write($"no elements found with familyName='{familyName}' and typeName={typeName}");
                }
            }
            else
            {
                filteredElementIds = elements.Select(e => e.Id).ToList();
            }

            return true;
        }

        private static bool TryGetElementIdsByAuthoringToolId(Document document, vim.Switchback.Entity entity,
            out ElementId? elementId)
        {
            // Text that is not an integer cannot be turned into an ElementId here, so the entity
            // yields nothing.
            if (!int.TryParse(entity.AuthoringToolId, out int value))
            {
                Log.Write("neither path no batid");
                elementId = null;
                return false;
            }

            // The out value is set even when the lookup below fails. In that case false is
            // returned and CollectElements yields nothing for the entity.
            elementId = new ElementId(value);
            var element = FindElementById(document, elementId);
            if (element != null)
            {
                return true;
            }

            Log.Write($"element with id: '{elementId}' not found in doc");
            return false;
        }

        /// <summary>
        /// Returns null only for an empty path. With one item it filters by level alone; with a
        /// category item it unions one level-restricted collector per matching category id.
        /// </summary>
        private static FilteredElementCollector? GetFilteredElementCollection(Document document,
            vim.EntityPath entityPath, ElementId levelId)
        {
            if (!entityPath.path.Any())
            {
                return null;
            }

            if (entityPath.path.Count == 1)
            {
                return new FilteredElementCollector(document).WherePasses(new ElementLevelFilter(levelId));
            }

            var categoryName = entityPath.path[1];
            List<ElementId>? catEleId = null;
            if (entityPath.IsAuthoringToolIdPathItem(1))
            {
                var cat = FindElementById(document, categoryName, logInfo: "category");
                if (cat != null)
                {
                    catEleId = new List<ElementId>() { cat.Id };
                }
            }
            else
            {
                // Several ids can come back when more than one built-in category has the same
                // display name.
                catEleId = FindCategory(document, categoryName);
            }

            // When the category cannot be resolved, the category constraint is dropped and every
            // element on the level is returned.
            if (catEleId == null || catEleId.Count == 0)
            {
                Log.Write($"category with name: '{categoryName}' not found in doc");
                return new FilteredElementCollector(document).WherePasses(new ElementLevelFilter(levelId));
            }

            FilteredElementCollector? filtered = null;

            foreach (var catId in catEleId)
            {
                if (filtered == null)
                {
                    filtered = new FilteredElementCollector(document).OfCategoryId(catId)
                        .WherePasses(new ElementLevelFilter(levelId));
                }
                else
                {
                    // UnionWith merges the previous collector into the new one, so the last
                    // collector covers every matching category.
                    filtered = new FilteredElementCollector(document).OfCategoryId(catId)
                        .WherePasses(new ElementLevelFilter(levelId)).UnionWith(filtered);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Every filter whose name starts with "Evvirel" is treated as owned by this add-in and is
        /// removed. Failures are logged and swallowed, so ApplyVisualOperation keeps going.
        /// </summary>
        private static void RemoveEvvirelFilters(View3D view, Document document)
        {
            try
            {
                // Gathers two sets: filters applied to this view, and ParameterFilterElement and
                // SelectionFilterElement instances anywhere in the document. Names are matched by
                // prefix, case-sensitively.
                var viewOverrideFilterIds = view.GetFilters()
                    .Where(f => view.Document.GetElement(f).Name.StartsWith("Evvirel"))
                    .ToList();

                var parameterFilterElementsIds = new FilteredElementCollector(view.Document)
                    .OfClass(typeof(ParameterFilterElement))
                    .ToElements()
                    .Where(f => f.Name.StartsWith("Evvirel"))
                    .Select(f => f.Id);

                var selectionFilterElementsIds = new FilteredElementCollector(view.Document)
                    .OfClass(typeof(SelectionFilterElement))
                    .ToElements()
                    .Where(f => f.Name.StartsWith("Evvirel"))
                    .Select(f => f.Id);

                var filterElementIds = parameterFilterElementsIds
                    .Concat(selectionFilterElementsIds)
                    .ToList();

                // Returning here avoids opening a transaction when there is nothing to remove.
                if (!viewOverrideFilterIds.Any() && !filterElementIds.Any())
                {
                    return;
                }

                using var t = new Transaction(document, "Remove Evvirel Filters");
                t.Start();

                foreach (var viewOverrideFilterId in viewOverrideFilterIds)
                {
                    // Filters are detached from the view first; the filter elements are then
                    // deleted in the same transaction.
                    view.RemoveFilter(viewOverrideFilterId);
                }

                if (filterElementIds.Any())
                {
                    view.Document.Delete(filterElementIds);
                }

                t.Commit();
            }
            catch (System.Exception exception)
            {
                Log.Write($"Exception occurred during removing evvirel filters {exception.ToString()}");
            }
        }

        /// <summary>
        /// Builds a selection filter holding every element in the view except the isolated ones and
        /// their hosts. The filter is then either hidden (transparency 100) or drawn halftone with
        /// the given surface transparency. Exceptions are logged and swallowed, so the caller's
        /// transaction still commits whatever was applied before the failure.
        /// </summary>
        private static void ApplyIsolateInTransparencyOperation(View3D view, Document document,
            List<ElementId> isolatedIds, int transparency)
        {
            try
            {
                if (view.CanModifyDisplayStyle())
                {
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }

                // Isolated family instances that have a host and no Location contribute their
                // host's id, so those hosts also stay out of the fade.
                var hosts = new FilteredElementCollector(document, view.Id)
                    .ToElements()
                    .OfType<FamilyInstance>()
                    .Where(e => isolatedIds.Contains(e.Id) && e.Host != null && e.Location == null)
                    .Select(f => f.Host.Id)
                    .Distinct();

                var ignoredEmitterElements = isolatedIds.Concat(hosts).ToList();

                // View-specific elements are left out, so the filter only affects model elements.
                var emitterIds = new FilteredElementCollector(document, view.Id)
                    .Excluding(ignoredEmitterElements)
                    .WhereElementIsViewIndependent()
                    .ToElementIds();
                
                // If the base name is taken, "… Hidden 1", "… Hidden 2" and so on are tried in
                // turn. The "Evvirel" prefix means RemoveEvvirelFilters deletes this filter on the
                // next call.
                var filterName = MakeUniqueFilterName("Evvirel Isolate In Transparency Hidden");
                var filter = SelectionFilterElement.Create(document, filterName);
                filter.SetElementIds(emitterIds);
                view.AddFilter(filter.Id);

                if (transparency == FullTransparent)
                {
                    view.SetFilterVisibility(filter.Id, false);
                }
                else
                {
                    var overridesSettings = new OverrideGraphicSettings()
                        .SetSurfaceTransparency(transparency)
                        .SetHalftone(true);
                    view.SetFilterOverrides(filter.Id, overridesSettings);
                }
            }
            catch (System.Exception e)
            {
                Log.Write($"Exception occurred in Filters during Apply Isolate in Transparency: {e}");
            }

            string MakeUniqueFilterName(string name)
            {
                if (FilterElement.IsNameUnique(document, name))
                {
                    return name;
                }

                var i = 1;
                while (true)
                {
                    var proposedName = $"{name} {i}";
                    if (FilterElement.IsNameUnique(document, proposedName))
                    {
                        return proposedName;
                    }

                    ++i;
                }
            }
        }

        /// <summary>
        /// The first element in the Levels category whose name equals the text exactly wins; no
        /// match gives null.
        /// </summary>
        private static ElementId? FindLevel(Document document, string name)
        {
            var level = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_Levels)
                .FirstOrDefault(l => l.Name.Equals(name));
            return level?.Id;
        }

        /// <summary>
        /// Checks every BuiltInCategory value and collects each category whose Name equals the text
        /// exactly. Values that throw InvalidOperationException are skipped.
        /// </summary>
        private static List<ElementId> FindCategory(Document document, string name)
        {
            var result = new List<ElementId>();
            foreach (BuiltInCategory bic in System.Enum.GetValues(typeof(BuiltInCategory)))
            {
                try
                {
                    var category = Category.GetCategory(document, bic);
                    if (category != null && category.Name == name)
                    {
                        result.Add(category.Id);
                    }
                }
                catch (InvalidOperationException)
                {
                    // some invalid operation like Category.GetCategory(document, BuiltInCategory.OBJECTS_OFF)
                }
            }

            return result;
        }

        /// <summary>
        /// Text that does not parse as an integer is logged and gives null.
        /// </summary>
        private static Element? FindElementById(Document document, string idStr, string logInfo = "element")
        {
            if (int.TryParse(idStr, out var id))
            {
                return FindElementById(document, new ElementId(id), logInfo);
            }

            Log.Write($"error parsing {logInfo} id: '{idStr}'");

            return null;
        }

        /// <summary>
        /// Searches the host document first, then each cached link document in set order. The first
        /// hit wins, so an element from a link is returned when the host lacks that id.
        /// </summary>
        private static Element? FindElementById(Document document, ElementId elementId, string logInfo = "element")
        {
            var element = document.GetElement(elementId);
            if (element != null)
            {
                return element;
            }

            foreach (var linkInstance in LinkInstances)
            {
                var res = linkInstance.GetLinkDocument()?.GetElement(elementId);
                if (res != null)
                {
                    return res;
                }
            }

            Log.Write($"{logInfo} with id: '{elementId}' not found in doc");
            return null;
        }
    }
}
