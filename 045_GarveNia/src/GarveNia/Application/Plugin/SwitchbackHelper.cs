/*
 * Maps entities to Revit element ids and applies a visual operation (hide, show, select or
 * transparent isolation) to the active 3D view. ApplyVisualOperation collects ids through
 * CollectElements, which tries an IFC GUID match, then an entity path of level, category, family
 * and type, then a numeric authoring-tool id. It then removes earlier "Evvirel" filters in their
 * own transaction before it opens the transaction for the operation. Id lookups fall back to
 * linked documents held in a static set. CacheLinkDocuments fills that set only while it is empty,
 * so ClearLinkDocumentsCache must run before caching for another document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using vim.Switchback;

namespace GarveNia.Application.Plugin
{
    internal static class SwitchbackHelper
    {
        /// <summary>
        /// At 100 the filter is hidden outright; any other value is applied as a
        /// surface-transparency override.
        /// </summary>
        private const int FullTransparent = 100;
        private const int HalfTransparent = 50;
        /// <summary>
        /// Static, so cached link instances persist across calls until ClearLinkDocumentsCache
        /// empties the set.
        /// </summary>
        private static HashSet<RevitLinkInstance> LinkInstances { get; } = new HashSet<RevitLinkInstance>();

        /// <summary>
        /// Logs the message and returns it in a response with the given result code.
        /// </summary>
        public static PlainResponse ErrorPlainResponse(global::vim.Switchback.Result result, string message)
        {
            DorviLin.SLog.Write(message);
            return new PlainResponse { Result = result, ErrorMessage = message };
        }

        public static void ApplyVisualOperation(UIApplication uiApplication,
            List<global::vim.Switchback.Entity> entities, VisualOperation operation)
        {
            using var _ = ralveto.Utils.LogStopwatch.New($"ApplyVisualOperation '{operation}'");
            // A null entity list or None returns at once, with no transaction and no filter
            // cleanup.
            if (entities == null || operation == VisualOperation.None)
            {
                return;
            }

            var uiDocument = uiApplication.ActiveUIDocument;
            var document = uiDocument.Document;

            // Only 3D views are handled; for any other active view nothing changes.
            if (document.ActiveView is not View3D view)
            {
                return;
            }

            // ToList runs the lazy CollectElements once, so the count, the Any check and the
            // operation all share one set of ids.
            var elementIdsToSelect = CollectElements(document, entities).ToList();
            amazon.lib.Log.Write($"{elementIdsToSelect.Count} elements collected");

            // This runs before the main transaction starts because it opens and commits its own
            // transaction.
            RemoveEvvirelFilters(view, document);

            var transaction = new Transaction(document, "ApplyVisualOperation: " + Enum.GetName(typeof(VisualOperation), operation));
            using (transaction)
            {
                transaction.Start();

                // Temporary hide/isolate is reset first, so every operation starts from a view
                // with no temporary hiding.
                if (document.ActiveView?.IsTemporaryHideIsolateActive() == true)
                {
                    document.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }

                if (!elementIdsToSelect.Any())
                {
                    // When nothing matched, the selection is replaced with just InvalidElementId
                    // and no visual operation runs.
                    uiDocument.Selection.SetElementIds(new List<ElementId> { ElementId.InvalidElementId });
                }
                else
                {
                    switch (operation)
                    {
                        case VisualOperation.Hide:
                            document.ActiveView?.HideElementsTemporary(elementIdsToSelect);
                            break;
                        case VisualOperation.Select:
                            uiDocument.Selection.SetElementIds(elementIdsToSelect);
                            break;
                        case VisualOperation.Show:
                            document.ActiveView?.UnhideElements(elementIdsToSelect);
                            break;
                        case VisualOperation.IsolateInFullTransparency:
                            // IsolateInFullTransparency and IsolateInHalfTransparency share this
                            // helper and differ only in the transparency value.
                            ApplyIsolateInTransparencyOperation(view, document, elementIdsToSelect, FullTransparent);
                            break;
                        case VisualOperation.IsolateInHalfTransparency:
                            ApplyIsolateInTransparencyOperation(view, document, elementIdsToSelect, HalfTransparent);
                            break;
                    }
                }

                transaction.Commit();
            }
        }

        public static void CacheLinkDocuments(UIApplication uiApplication)
        {
            // A non-empty cache is kept as it is, even if it came from another document.
            if (LinkInstances.Any()) return;
            foreach (var linkInstance in new FilteredElementCollector(uiApplication.ActiveUIDocument.Document).OfCategory(BuiltInCategory.OST_RvtLinks).OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>())
            {
                LinkInstances.Add(linkInstance);
            }
        }

        public static void ClearLinkDocumentsCache()
        {
            foreach (var linkInstance in LinkInstances)
            {
                // Each instance is disposed before the set is cleared.
                linkInstance.Dispose();
            }
            LinkInstances.Clear();
        }

        /// <summary>
        /// For each entity the first strategy that returns true wins. The IFC strategy returns true
        /// for every IFC model, even with an empty list, so in IFC models the path and id
        /// strategies never run.
        /// </summary>
        private static IEnumerable<ElementId> CollectElements(Document document,
            List<global::vim.Switchback.Entity> entities)
        {
            foreach (var entity in entities)
            {
                if (TryGetElementIdsByIfcGuidProperty(document, entity, out var filteredElementIds))
                {
                    foreach (var elementId in filteredElementIds)
                    {
                        yield return elementId;
                    }
                }
                else if (TryGetElementIdsByEntityPath(document, entity, out var elementIds))
                {
                    foreach (var elementId in elementIds)
                    {
                        yield return elementId;
                    }
                }
                else if (TryGetElementIdsByAuthoringToolId(document, entity, out var elementId))
                {
                    yield return elementId;
                }
            }
        }

        /// <summary>
        /// Matches the entity's AuthoringToolId by exact string equality against each element's
        /// IFC_GUID parameter.
        /// </summary>
        private static bool TryGetElementIdsByIfcGuidProperty(Document document, global::vim.Switchback.Entity entity, out ICollection<ElementId> filteredElementIds)
        {
            if (!CommonUtils.IsIfcModel(document))
            {
                filteredElementIds = null;
                return false;
            }
            var provider = new ParameterValueProvider(new ElementId(BuiltInParameter.IFC_GUID));
            var rule = new FilterStringEquals();
            var filter = new ElementParameterFilter(new FilterStringRule(provider, rule, entity.AuthoringToolId));
            filteredElementIds = new FilteredElementCollector(document).WherePasses(filter).ToElements().Select(e => e.Id).ToList();
            return true;
        }

        private static bool TryGetElementIdsByEntityPath(Document document, global::vim.Switchback.Entity entity,
            out ICollection<ElementId> filteredElementIds)
        {
            var entityPath = entity.EntityPath;
            // A null or empty path returns false, which lets CollectElements fall back to the
            // numeric id.
            if (entityPath?.path == null || entityPath.path.Count <= 0)
            {
                filteredElementIds = null;
                return false;
            }

            // Path layout: [0] level, [1] category, [2] family name, [3] type; the level and type
            // items may hold element ids instead of names.
            const int levelPathIndex = 0;
            const int familyPathIndex = 2;
            const int typePathIndex = 3;

            var levelPath = entityPath.path[levelPathIndex];
            ElementId modelLevelId;

            if (entityPath.IsAuthoringToolIdPathItem(levelPathIndex))
            {
                var element = FindElementById(document, levelPath, "level");
                if (element == null)
                {
                    // An unresolved id returns true with an empty list, so the entity yields
                    // nothing and no other strategy is tried.
                    filteredElementIds = new List<ElementId>();
                    return true;
                }

                // If the id does not point at a Level, it is taken as the target element itself
                // and returned alone; this path id takes precedence over AuthoringToolId.
                if (element is not Level)
                {
                    if (levelPath != entity.AuthoringToolId)
                    {
                        amazon.lib.Log.Write($"element id from path({levelPath}) && from batId({entity.AuthoringToolId}) mismatch. Use from path");
                    }

                    filteredElementIds = new List<ElementId> { element.Id };
                    return true;
                }

                modelLevelId = element.Id;
            }
            else
            {
                // Levels looked up by name fall back to ElementId(-1), so a level filter is still
                // built.
                modelLevelId = FindLevel(document, levelPath) ?? new ElementId(-1);
            }

            string familyName = null;
            string typeName = null;

            // The category collector is built here; the family and type filters are applied to it
            // later.
            var filteredElementCollection = GetFilteredElementCollection(document, entityPath, modelLevelId);

            if (entityPath.path.Count >= 3)
            {
                // An id in the family slot is only logged, and familyName stays null.
                if (entityPath.IsAuthoringToolIdPathItem(2))
                {
                    amazon.lib.Log.Write("unexpected BatId for family. Expected familyName");
                }
                else
                {
                    familyName = entityPath.path[familyPathIndex];
                }
            }

            if (entityPath.path.Count >= 4)
            {
                typeName = entityPath.path[typePathIndex];
                // A type id is resolved to its element name, so elements are later compared by
                // type name.
                if (entityPath.IsAuthoringToolIdPathItem(3))
                {
                    var typeElement = FindElementById(document, typeName, "type");
                    if (typeElement == null)
                    {
                        filteredElementIds = new List<ElementId>();
                        return true;
                    }

                    typeName = typeElement.Name;
                }
            }

            if (filteredElementCollection == null)
            {
                filteredElementIds = new List<ElementId>();
                return true;
            }

            // Keeps only instances (not types) that are view independent, within the level and
            // category filters.
            var collection = filteredElementCollection.WhereElementIsNotElementType()
                .WhereElementIsViewIndependent();
            if (collection.GetElementCount() == 0)
            {
                amazon.lib.Log.Write($"no element in collection (all: {filteredElementCollection.GetElementCount()})");
                filteredElementIds = new List<ElementId>();
                return true;
            }

            // The family must match exactly, and the type only when one was given. For example,
            // path [L1, Doors, "Single", "900"] keeps doors on L1 of family "Single" and type
            // "900".
            if (!string.IsNullOrEmpty(familyName) || !string.IsNullOrEmpty(typeName))
            {
                filteredElementIds = collection
                    .Where(e =>
                    {
                        CommonUtils.GetElementFamilyAndType(document, e, out var elementFamilyName,
                            out var elementTypeName);
                        return elementFamilyName == familyName && (typeName == null || elementTypeName == typeName);
                    })
                    .Select(e => e.Id)
                    .ToList();

                if (!filteredElementIds.Any())
                {
                    amazon.lib.Log.Write($"no elements found with familyName='{familyName}' and typeName={typeName}");
                }
            }
            else
            {
                // With no family or type, every instance from the level and category collector is
                // returned.
                filteredElementIds = collection.Select(e => e.Id).ToList();
            }

            return true;
        }

        private static bool TryGetElementIdsByAuthoringToolId(Document document, global::vim.Switchback.Entity entity,
            out ElementId elementId)
        {
            // Last resort: "12345" becomes ElementId(12345), which counts only if it is found in
            // the host document or a cached link document.
            if (!int.TryParse(entity.AuthoringToolId, out var elementIntId))
            {
                amazon.lib.Log.Write("neither path no batid");
                elementId = null;
                return false;
            }

            elementId = new ElementId(elementIntId);
            if (FindElementById(document, elementId) is not null)
            {
                return true;
            }

            amazon.lib.Log.Write($"element with id: '{elementId}' not found in doc");
            return false;
        }

        private static FilteredElementCollector GetFilteredElementCollection(Document document,
            global::vim.EntityPath entityPath, ElementId levelId)
        {
            // An empty path gives null, and the caller turns that into an empty result.
            if (!entityPath.path.Any())
            {
                return null;
            }

            if (entityPath.path.Count == 1)
            {
                // A path with one item filters by level only.
                return new FilteredElementCollector(document).WherePasses(new ElementLevelFilter(levelId));
            }

            const int categoryPathIndex = 1;

            var categoryPath = entityPath.path[categoryPathIndex];
            List<ElementId> categoryIds = null;
            if (entityPath.IsAuthoringToolIdPathItem(categoryPathIndex))
            {
                var category = FindElementById(document, categoryPath, "category");
                if (category != null)
                {
                    categoryIds = new List<ElementId> { category.Id };
                }
            }
            else
            {
                // One category name can match several built-in categories, so all of their ids are
                // collected.
                categoryIds = FindCategory(document, categoryPath);
            }

            if (categoryIds == null || categoryIds.Count == 0)
            {
                amazon.lib.Log.Write($"category with name: '{categoryPath}' not found in doc");
                // An unresolved category falls back to the level-only filter instead of returning
                // nothing.
                return new FilteredElementCollector(document).WherePasses(new ElementLevelFilter(levelId));
            }
            Autodesk.Revit.DB.FilteredElementCollector collection = null;
            // The collectors are unioned per category: ids A and B give (A on level) ∪ (B on
            // level).
            foreach (var categoryId in categoryIds)
            {
                if (collection == null)
                {
                    collection = new FilteredElementCollector(document)
                            .OfCategoryId(categoryId)
                            .WherePasses(new ElementLevelFilter(levelId));
                }
                else
                {
                    collection = new FilteredElementCollector(document)
                            .OfCategoryId(categoryId)
                            .WherePasses(new ElementLevelFilter(levelId))
                            .UnionWith(collection);
                }
            }
            return collection;
        }

        /// <summary>
        /// Removes, in its own transaction, every view filter and every parameter or selection
        /// filter whose name starts with "Evvirel". Failures are only logged.
        /// </summary>
        private static void RemoveEvvirelFilters(View3D view, Document document)
        {
            try
            {
                // These are filters applied to the view, selected by the name of the filter
                // element each id points to.
                var filterIds = view.GetFilters()
                       .Where(f => view.Document.GetElement(f).Name.StartsWith("Evvirel"))
                       .ToList();

                var filters = new FilteredElementCollector(view.Document)
                       .OfClass(typeof(ParameterFilterElement))
                       .ToElements()
                       .Where(f => f.Name.StartsWith("Evvirel"))
                       .Select(f => f.Id);

                var selectionFilters = new FilteredElementCollector(view.Document)
                       .OfClass(typeof(SelectionFilterElement))
                       .ToElements()
                       .Where(f => f.Name.StartsWith("Evvirel"))
                       .Select(f => f.Id);

                // Parameter and selection filters with the prefix are deleted from the document,
                // not only from this view.
                var filtersToRemove = filters.Concat(selectionFilters).ToList();

                // When nothing matches, no transaction is opened.
                if (!filterIds.Any() && !filtersToRemove.Any())
                {
                    return;
                }

                using (var t = new Transaction(document, "Remove Evvirel Filters"))
                {
                    t.Start();

                    foreach (var filterId in filterIds)
                    {
                        view.RemoveFilter(filterId);
                    }

                    if (filtersToRemove.Any())
                    {
                        view.Document.Delete(filtersToRemove);
                    }

                    t.Commit();
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, and ApplyVisualOperation continues with its own
                // transaction.
                amazon.lib.Log.Write("Exception occurred during removing evvirel filters {0}", e.ToString());
            }
        }
        /// <summary>
        /// Runs inside the caller's transaction. The isolated elements and the hosts of their
        /// hosted instances stay as they are, while every other element in the view goes into a new
        /// selection filter. That filter is then hidden at 100 or drawn with transparency and
        /// halftone otherwise.
        /// </summary>
        private static void ApplyIsolateInTransparencyOperation(View3D view, Document document, List<ElementId> isolatedIds, int transparency)
        {
            try
            {
                if (view.CanModifyDisplayStyle())
                {
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }

                // Hosted family instances without a Location keep their host visible, so that host
                // is added to the kept ids.
                var hostIds = new FilteredElementCollector(document, view.Id).ToElements().OfType<FamilyInstance>().Where(e => isolatedIds.Contains(e.Id) && e.Host is not null && e.Location == null).Select(f => f.Host.Id).Distinct();

                var isolatedAndHostIds = isolatedIds.Concat(hostIds).ToList();
                var otherIds = new FilteredElementCollector(document, view.Id)
                    .Excluding(isolatedAndHostIds)
                    .WhereElementIsViewIndependent()
                    .ToElementIds();

                // A fresh unique name is used because earlier "Evvirel" filters were already
                // deleted, and Create needs a name not in use.
                var filterName = MakeUniqueFilterName(document);
                var filter = SelectionFilterElement.Create(document, filterName);
                filter.SetElementIds(otherIds);
                view.AddFilter(filter.Id);
                if (transparency == FullTransparent)
                {
                    view.SetFilterVisibility(filter.Id, false);
                }
                else
                {
                    var overrideSettings = new OverrideGraphicSettings().SetSurfaceTransparency(transparency).SetHalftone(true);
                    view.SetFilterOverrides(filter.Id, overrideSettings);
                }

            }
            catch (Exception e)
            {
                // An exception is only logged; changes made before it stay in the caller's
                // transaction, which still commits.
                amazon.lib.Log.Write($"Exception occurred in Filters during Apply Isolate in Transparency: {e}");
            }

            // Adds a numeric suffix starting at 1 until the name is unique, for example "Evvirel
            // Isolate In Transparency Hidden 2".
            string MakeUniqueFilterName(Document doc)
            {
                // If the base name is taken, suffixes 1, 2, … are tried in order; with the base
                // name and "… 1" taken, "… 2" is returned.
                const string startingName = "Evvirel Isolate In Transparency Hidden";
                if (FilterElement.IsNameUnique(doc, startingName))
                {
                    return startingName;
                }
                else
                {
                    var i = 1;
                    for (; ; )
                    {
                        var nextName = $"{startingName} {i}";
                        if (FilterElement.IsNameUnique(doc, nextName))
                        {
                            return nextName;
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
            }
        }

        private static ElementId FindLevel(Document document, string name)
        {
            // Returns the first level whose name matches exactly, using case-sensitive string
            // equality, or null.
            return new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Levels).FirstOrDefault(l => l.Name.Equals(name))?.Id;
        }

        private static List<ElementId> FindCategory(Document document, string name)
        {
            var result = new List<ElementId>();
            // Every BuiltInCategory value is tried; those that throw InvalidOperationException are
            // skipped, and names are compared exactly.
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
            {
                try
                {
                    var category = Category.GetCategory(document, bic);
                    if (category != null && category.Name == name)
                    {
                        result.Add(category.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            }
            return result;
        }

        private static Element FindElementById(Document document, string idStr, string logInfo = "element")
        {
            // A non-numeric id string logs and returns null without any lookup.
            if (int.TryParse(idStr, out var elementIntId))
            {
                return FindElementById(document, new ElementId(elementIntId), logInfo);
            }

            amazon.lib.Log.Write($"error parsing {logInfo} id: '{idStr}'");
            return null;
        }

        private static Element FindElementById(Document document, ElementId elementId,
              string logInfo = "element")
        {
            // Looks in the host document first, then in each cached link document; the first match
            // wins, even when it is in a link.
            Element result = document.GetElement(elementId);
            if (result != null)
            {
                return result;
            }
            foreach (var linkInstance in LinkInstances)
            {
                var element = linkInstance.GetLinkDocument()?.GetElement(elementId);
                if (element is not null)
                {
                    return element;
                }
            }

            amazon.lib.Log.Write($"{logInfo} with id: '{elementId}' not found in doc");
            return null;
        }
    }
}
