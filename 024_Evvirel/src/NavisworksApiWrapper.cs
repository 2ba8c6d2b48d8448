/*
 * Finds model items in the active Navisworks document from external element identifiers and
 * applies camera, section-box, selection, hiding and highlighting changes driven by incoming
 * marker and switchback data. Item lookup runs through TryFindItems, which tries property-name
 * searches, then display-name searches, then a brace-delimited id. ApplyVisualOperation narrows
 * ambiguous hits with ComparePath before selecting, hiding or colouring them. Every search works
 * through the document's CurrentSelection, so calling any finder replaces whatever the user had
 * selected. Temporary transparency and colour overrides set here are undone by UnhideAllItems,
 * which resets all temporary materials.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ApplicationParts;
using Autodesk.Navisworks.Api.DocumentParts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Evvirel
{
    /// <summary>
    /// Class provides methods for Navisworks API wrapper
    /// </summary>
    static class NavisworksApiWrapper
    {
        /// <summary>
        /// ResetTool compares these values against the integer value of the current document tool,
        /// and writes SelectTool back when one of the first two matches.
        /// </summary>
        private const int AnimationTool = 603;
        private const int SectionTool = 508;
        private const int SelectTool = 1;

        /// <summary>
        /// The method should show all hidden items in active document
        /// </summary>
        internal static void UnhideAllItems()
        {
            using (new ralveto.Utils.LogStopwatch("On UnhideAllItems:"))
            {
                // Clearing the selection and resetting every temporary material reverses both the
                // transparency set by HideUnselectedItems and the red colour set by the Highlight
                // operation.
                Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.Clear();
                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.ResetAllTemporaryMaterials();
            }
        }

        /// <summary>
        /// The method should find items in the next order:
        /// 1. By the property names from AtidProps;
        /// 2. By the property display names from AtidPropsByDisplayNames;
        /// 3. By NWC id with properties {Item, (LcOaNodeGuid &amp; LcOaSceneBaseUserName)};
        /// </summary>
        /// <param name="authoringToolId">ID</param>
        /// <returns>Found items</returns>
        internal static ModelItemCollection TryFindItems(string authoringToolId)
        {
            // A null id returns null rather than an empty collection, so callers must check for
            // both.
            if (authoringToolId == null)
                return null;

            // Each pair is tried in list order, and the first search that yields at least one item
            // wins. Later pairs are never searched, so a match on an earlier pair hides any
            // matches a later pair would have found.
            foreach (var pair in AtidProps)
            {
                var toReturn = TryFindByProperty(authoringToolId, pair.Key, pair.Value);
                if (toReturn != null && toReturn.Count > 0)
                    return toReturn;
            }
            foreach (var pair in AtidPropsByDisplayNames)
            {
                var toReturn = TryFindByDisplayNameProperty(authoringToolId, pair.Key, pair.Value);
                if (toReturn != null && toReturn.Count > 0)
                    return toReturn;
            }
            // As the last resort this returns null when the id does not contain exactly one brace
            // pair, and otherwise a possibly empty collection.
            var toReturnFinal = TryFindByNWCId(authoringToolId);
            return toReturnFinal;
        }

        /// <summary>
        /// The method find property by name in ModelItem
        /// </summary>
        /// <param name="id">ID property object</param>
        /// <param name="category">The property category</param>
        /// <param name="property">The name of property</param>
        /// <returns>List of ModelItems</returns>
        static ModelItemCollection TryFindByProperty(string id, string category, string property)
        {
            var collection = new ModelItemCollection();

            // SelectAll makes the search scope the whole model, and DescendantsAndSelf includes
            // nested items; an item matches when the named property equals the id parsed from its
            // display string.
            var search = new Search();
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(category, property).EqualValue(VariantData.FromDisplayString(id)));
            search.Locations = SearchLocations.DescendantsAndSelf;
            search.Selection.SelectAll();

            // Results pass through the document's CurrentSelection, which is cleared first so only
            // this search's hits remain; the user-visible selection is replaced as a side effect.
            Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.Clear();
            Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.CopyFrom(search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false));
            // Items are copied into a new collection, so the returned object is separate from the
            // selection that later searches overwrite.
            collection.AddRange(Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.SelectedItems);
            return collection;
        }

        /// <summary>
        /// The method find property by display name in ModelItem
        /// </summary>
        /// <param name="id">ID property object</param>
        /// <param name="category">The property category</param>
        /// <param name="property">The name of property</param>
        /// <returns>List of ModelItems</returns>
        static ModelItemCollection TryFindByDisplayNameProperty(string id, string category, string property)
        {
            // This works like TryFindByProperty, except that category and property are matched by
            // their displayed names, which the pairs in AtidPropsByDisplayNames rely on.
            var collection = new ModelItemCollection();

            var search = new Search();
            search.SearchConditions.Add(SearchCondition.HasPropertyByDisplayName(category, property).EqualValue(VariantData.FromDisplayString(id)));
            search.Locations = SearchLocations.DescendantsAndSelf;
            search.Selection.SelectAll();

            Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.Clear();
            Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.CopyFrom(search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false));
            collection.AddRange(Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.SelectedItems);
            return collection;
        }

        /// <summary>
        /// These are short aliases for API category and property name constants, used to build the
        /// (category, property) pairs below.
        /// </summary>
        private static string LcRevitId => PropertyCategoryNames.RevitElementId;
        private static string LcOaNode => PropertyCategoryNames.Item;
        private static string LcDgnElementId => PropertyCategoryNames.MicrostationElementId;
        private static string LcOaNodeGuid => DataPropertyNames.ItemGuid;
        private static string LcOaNat64AttributeValue => DataPropertyNames.RevitElementIdValue;
        private static string LcOaSceneBaseUserName => DataPropertyNames.ItemName;
        private static string LcOpDwgEntityAttrib => PropertyCategoryNames.AutoCadEntityHandle;

        /// <summary>
        /// Read-only list of KeyValuePairs for AUTHORING TOOL ID
        /// </summary>
        static readonly IReadOnlyCollection<KeyValuePair<string, string>> AtidProps =
            new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>(LcRevitId, LcOaNat64AttributeValue),
                new KeyValuePair<string, string>(LcOpDwgEntityAttrib, LcOaNat64AttributeValue),
                new KeyValuePair<string, string>(LcOaNode, LcOaNat64AttributeValue),
                new KeyValuePair<string, string>(LcDgnElementId, LcOaNat64AttributeValue),
                new KeyValuePair<string, string>(LcOaNode, LcOaNodeGuid),
                new KeyValuePair<string, string>(LcOaNode, LcOaSceneBaseUserName)
            };

        /// <summary>
        /// These pairs are matched by display name, and they are tried only after every
        /// internal-name pair in AtidProps has failed, both in TryFindItems and in Compare.
        /// </summary>
        static readonly IReadOnlyCollection<KeyValuePair<string, string>> AtidPropsByDisplayNames =
            new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Element", "IfcGUID"),
                new KeyValuePair<string, string>("IFC", "GLOBALID"),
            };

        /// <summary>
        /// The method should find ModelItem by NWC id in format "...{guid}name":
        /// 1. Property "LcOaNodeGuid" equal to guid
        /// 2. Property "LcOaSceneBaseUserName" equal to name, if name is set
        /// </summary>
        /// <param name="id">ID for comparison</param>
        /// <returns>Found ModelItems</returns>
        static ModelItemCollection TryFindByNWCId(string id)
        {
            // For example, "x{1a2b}Door" splits into ["x", "1a2b", "Door"], giving guid 1a2b and
            // name Door, while "{1a2b}" gives ["", "1a2b", ""], so only the guid is matched. A
            // plain id without braces yields 1 part and one with two brace pairs yields 5, so both
            // fall through to null.
            var s = id.Split('{', '}');

            if (s.Length == 3)
            {
                var elementId = s[1];
                var sceneBase = s[2];

                //Find by Id
                var collection = new ModelItemCollection();
                var search = new Search();

                // Both properties are matched by internal name in the Item category. When a name
                // follows the closing brace both conditions are added, and an item must satisfy
                // both.
                search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid").EqualValue(VariantData.FromDisplayString(elementId)));

                if (!string.IsNullOrEmpty(sceneBase))
                    search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseUserName").EqualValue(VariantData.FromDisplayString(sceneBase)));

                search.Selection.SelectAll();
                search.Locations = SearchLocations.DescendantsAndSelf;
                // As with the other finders, the hits replace the document's current selection.
                Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.Clear();
                Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.CopyFrom(search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false));
                collection.AddRange(Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.SelectedItems);

                return collection;
            }

            // TryFindItems passes this null straight on to its caller.
            return null;
        }

        /// <summary>
        /// The method should set section box by markers
        /// </summary>
        /// <param name="m">Marker</param>
        /// <param name="min">Min point of section box</param>
        /// <param name="max">Max point of section box</param>
        /// <param name="scale">Scale</param>
        internal static void addSectionBox(vim.SMarker m, Vector3D min, Vector3D max, double scale)
        {
            // Any existing section cuts on the marker are discarded, so afterwards it holds only
            // the six planes added below.
            m.sectioncuts = new List<vim.Plane>();
            // The box is widened by 10% of its size on every side. For example, min (0,0,0) and
            // max (10,20,30) give offset (1,2,3), so the box becomes min (-1,-2,-3) and max
            // (11,22,33).
            var offset = (max - min) * 0.1;
            min -= offset;
            max += offset;
            // Each call stores one plane whose normal is the negated basis and whose distance is
            // the given magnitude, kept both as the double bound value and as a float.
            NavisToEvvirel.ProcessSectionBoxPlaneDelegate func = (basis, magnitute) =>
            {
                var val = new vim.Plane();
                val.exist_bind = true;
                val.normal_bind = Geometry.toSVector3(-1 * basis);
                val.dist_bind = magnitute;
                val.dist = (float)val.dist_bind;
                val.normal = val.normal_bind;
                m.sectioncuts.Add(val);
            };

            // Planes are added in the order -X, +X, -Y, +Y, -Z, +Z, with distances divided by
            // scale. With scale 1 and the widened box above, the first plane gets normal (1,0,0)
            // and distance 1, and the second gets normal (-1,0,0) and distance 11.
            func(-1 * new Vector3D(1, 0, 0),  -min.X / scale);
            func(    new Vector3D(1, 0, 0),   max.X / scale);
            func(-1 * new Vector3D(0, 1, 0),  -min.Y / scale);
            func(    new Vector3D(0, 1, 0),   max.Y / scale);
            func(-1 * new Vector3D(0, 0, 1),  -min.Z / scale);
            func(    new Vector3D(0, 0, 1),   max.Z / scale);
        }

        /// <summary>
        /// The method should convert States from Navisworks to VIM
        /// </summary>
        /// <param name="st">Navisworks native status</param>
        /// <returns>The status of the marker</returns>
        internal static vim.SMarker.StatusEnum toMarkerStatus(Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus st)
        {
            // NEW and ACTIVE both become Active, APPROVED becomes Resolved, and RESOLVED and
            // REVIEWED become Closed. Any other value, including NUM and UNMERGED, falls back to
            // Active.
            switch (st)
            {
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_ACTIVE:
                    return vim.SMarker.StatusEnum.Active;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_APPROVED:
                    return vim.SMarker.StatusEnum.Resolved;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_NEW:
                    return vim.SMarker.StatusEnum.Active;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_RESOLVED:
                    return vim.SMarker.StatusEnum.Closed;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_REVIEWED:
                    return vim.SMarker.StatusEnum.Closed;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_NUM:
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_UNMERGED:
                default:
                    return vim.SMarker.StatusEnum.Active;
            }
        }
        #region Viewport
        /// <summary>
        /// The method should apply changes to current camera in Navisworks
        /// </summary>
        /// <param name="viewport">Current viewport of Navisworks</param>
        /// <param name="camera">Camera from switchback</param>
        internal static void ApplyCamera(Viewpoint viewport, vim.Switchback.CameraSwitchback camera)
        {
            // A null camera leaves the viewpoint untouched.
            if (camera == null) return;
            var scale = NwUnitInfo.GetUnitsScale();
            // Axes are converted so that (x, y, z) becomes (-x, -z, y), and the position is also
            // multiplied by the unit scale; for example, position (1, 2, 3) with scale 2 gives
            // (-2, -6, 4). Direction vectors get the same swap but no scaling.
            var goodPos = new Point3D(-camera.Position.x * scale, -camera.Position.z * scale, camera.Position.y * scale);
            var forward = new Vector3D(-camera.Forward.x, -camera.Forward.z, camera.Forward.y);
            var up = new Vector3D(-camera.Up.x, -camera.Up.z, camera.Up.y);
            forward = forward.Normalize();
            up = up.Normalize();
            var right = up.Cross(forward);
            var goodMatrix = new Geometry.Matrix3x3()
            {
                m00 = right.X,
                m01 = right.Y,
                m02 = right.Z,
                m10 = up.X,
                m11 = up.Y,
                m12 = up.Z,
                m20 = -forward.X,
                m21 = -forward.Y,
                m22 = -forward.Z
            };
            Geometry.ToQuaternion(goodMatrix);
            // Orthographic views take a height of twice the view-to-world scale in document units.
            // Perspective views convert the field of view from degrees to radians, so 60 becomes
            // about 1.047.
            if (camera.Type == vim.CameraTransform5.CameraType.Orthographic)
            {
                viewport.Projection = ViewpointProjection.Orthographic;
                viewport.HeightField = camera.ViewToWorldScale * 2 * scale;
            }
            else
            {
                viewport.Projection = ViewpointProjection.Perspective;
                viewport.HeightField = camera.FieldOfView * Math.PI / 180;
            }
            viewport.Position = goodPos;
            // Rotation is reset first so the final orientation comes only from the forward and up
            // alignments, not from the previous view.
            viewport.Rotation = Rotation3D.Identity;
            viewport.AlignDirection(forward);
            viewport.AlignUp(up);
        }
        #endregion

        /// <summary>
        /// Method should be compare element by id and properties
        /// </summary>
        /// <param name="modelItem">Element to be compared</param>
        /// <param name="authoringToolId">ID for compare</param>
        /// <param name="cancellationToken">Cancel token</param>
        /// <returns>True if the element is suitable</returns>
        internal static bool Compare(ModelItem modelItem, string authoringToolId, CancellationToken cancellationToken)
        {
            // The item's own properties are checked against the same pairs TryFindItems searches,
            // in the same order, returning true on the first exact, case-sensitive match of a
            // display string. A missing property yields null and does not match a non-null id.
            foreach (var pair in AtidProps)
            {
                // Cancellation makes the method report no match, so a cancelled ComparePath also
                // fails.
                if (cancellationToken.IsCancellationRequested)
                    return false;
                var value = modelItem.PropertyCategories.FindPropertyByName(pair.Key, pair.Value)?.Value.ToDisplayString();
                if (value == authoringToolId)
                    return true;
            }
            foreach (var pair in AtidPropsByDisplayNames)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;
                var value = modelItem.PropertyCategories.FindPropertyByDisplayName(pair.Key, pair.Value)?.Value.ToDisplayString();
                if (value == authoringToolId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The method should compare the hierarchy of two elements
        /// </summary>
        /// <param name="modelItem">Element to be compared</param>
        /// <param name="path">Hierarchy of another element</param>
        /// <param name="cancellationToken">Cancel token</param>
        /// <returns>True if the hierarchy is equal</returns>
        internal static bool ComparePath(ModelItem modelItem, vim.EntityPath path, CancellationToken cancellationToken)
        {
            // The last path element is the entity itself, already matched by the search, so it is
            // dropped and the rest is walked from the nearest ancestor outwards. For example, path
            // ["Site", "Level 1", "Wall 7"] becomes ["Level 1", "Site"], so the item's parent must
            // match "Level 1" and its grandparent "Site".
            var arrayPath = path.path.AsEnumerable().Reverse().Skip(1);//trim-start
            foreach (var p in arrayPath)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;
                // Each step moves one level up, and running out of parents before the path ends
                // counts as a mismatch. Extra ancestors above the path's first element are
                // ignored, so a path with one element or none always matches.
                modelItem = modelItem?.Parent; //parents together
                if (modelItem == null || !Compare(modelItem, p, cancellationToken))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The method should apply visual operation for items in Navisworks
        /// </summary>
        /// <param name="entities">List of entities</param>
        /// <param name="operation">Visual operation type</param>
        /// <param name="cancellationToken">Cancel token</param>
        /// <returns>True is final operation was applied</returns>
        internal static bool ApplyVisualOperation(List<vim.Switchback.Entity> entities, vim.Switchback.VisualOperation operation, CancellationToken cancellationToken)
        {
            // The method returns false without doing anything when it is cancelled, has no
            // entities, or is asked for None.
            if (cancellationToken.IsCancellationRequested || entities == null || entities.Count == 0 || operation == vim.Switchback.VisualOperation.None)
                return false;

            var form = Autodesk.Navisworks.Api.Application.Gui;

            if (form.GetDockPanePluginVisibility("ClashDockPane.Navisworks"))
            {
                form.SetDockPanePluginVisibility("ClashDockPane.Navisworks", false);
            }

            var itemsToApply = new ModelItemCollection();
            using (new ralveto.Utils.LogStopwatch("On searching selected items :"))
            {
                foreach (var entity in entities)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return false;
                    // Each entity is looked up by its authoring tool id, or by the last entity
                    // path element when that id is empty. A single hit is taken as is, several
                    // hits are kept only where the parents match the path, and no hit adds
                    // nothing.
                    var returnedItems = TryFindItems(string.IsNullOrEmpty(entity.AuthoringToolId) ? entity.EntityPath.path.LastOrDefault() : entity.AuthoringToolId);
                    if (returnedItems != null && returnedItems.Count == 1)
                    {
                        itemsToApply.Add(returnedItems[0]);
                    }
                    else if (returnedItems != null && returnedItems.Count > 1)
                    {
                        foreach (var returnedItem in returnedItems)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                return false;
                            // Several hits may pass, and the same item may be added more than once
                            // if two entities resolve to it.
                            if (ComparePath(returnedItem, entity.EntityPath, cancellationToken))
                                itemsToApply.Add(returnedItem);
                        }
                    }
                }
            }
            // A cancellation during the last search still stops the method before any visual
            // change is made.
            if (cancellationToken.IsCancellationRequested)
                return false;

            switch (operation)
            {
                // The searches above left CurrentSelection holding the result of the last search
                // run, so Select clears it before copying in the whole collected set.
                case vim.Switchback.VisualOperation.Select:
                    Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.Clear();
                    Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.CopyFrom(itemsToApply);
                    break;
                // Hide and ZoomHide differ only in the transparency HideUnselectedItems applies,
                // and the search selection is left as it is.
                case vim.Switchback.VisualOperation.Hide:
                case vim.Switchback.VisualOperation.ZoomHide:
                    HideUnselectedItems(itemsToApply, operation, cancellationToken);
                    break;
                case vim.Switchback.VisualOperation.Highlight:
                    Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.Clear();
                    // In the Highlight case the found items themselves are coloured red, after
                    // the selection is cleared.
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(itemsToApply, Autodesk.Navisworks.Api.Color.Red);
                    break;
                // Any other operation value changes nothing but still returns true.
                default:
                    return true;
            }

            return true;
        }

        /// <summary>
        /// The method should open 3D view if active view is 2D
        /// </summary>
        /// <param name="cancellationToken">Cancel token</param>
        /// <returns>True if 3D view is active</returns>
        internal static bool Select3dSheet(CancellationToken cancellationToken)
        {
            // Nothing changes when the active sheet is already a model sheet.
            if (Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveSheet.SheetType == Autodesk.Navisworks.Api.SheetType.ModelBase) return true;

            var savedItems = Autodesk.Navisworks.Api.Application.ActiveDocument.DocumentInfo.Children;

            using (new ralveto.Utils.LogStopwatch("On searching sheet info :"))
            {
                // The first saved sheet of model type becomes active. False means the document has
                // no such sheet or the scan was cancelled.
                foreach (SavedItem i in savedItems)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return false;
                    if (i is SheetInfo sheetInfo && sheetInfo.SheetType == SheetType.ModelBase)
                    {
                        Autodesk.Navisworks.Api.Application.ActiveDocument.SetActiveSheet(sheetInfo.Id);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Method should reset current tool
        /// </summary>
        /// <param name="tool">Tool to be closed</param>
        internal static void ResetTool(DocumentTool tool)
        {
            // Only the two listed tools are replaced by SelectTool, and any other active tool is
            // left as it is.
            if ((int)tool.Value == AnimationTool ||
                (int)tool.Value == SectionTool)
                tool.Value = (Autodesk.Navisworks.Api.Tool)SelectTool;
        }

        /// <summary>
        /// The method should add tags to marker depending of properties
        /// </summary>
        /// <param name="m">Marker</param>
        /// <param name="test">Clash test</param>
        /// <param name="clash">Clash list</param>
        internal static void AddTags(vim.SMarker m, ClashTest test, ClashIT clash)
        {
            // Tags are appended to any existing list without checking for duplicates, so calling
            // this twice repeats them.
            m.tags = m.tags ?? new List<string>();
            if (!string.IsNullOrEmpty(test.m_testName))
                m.tags.Add(test.m_testName);
            // The two grid lines are joined with no separator, and concatenating nulls in C# gives
            // an empty string. The tag is therefore skipped only when both are null or empty, so
            // "A" and null give "A".
            if (!string.IsNullOrEmpty(clash.m_gridLine1 + clash.m_gridLine2))
                m.tags.Add(clash.m_gridLine1 + clash.m_gridLine2);
            if (!string.IsNullOrEmpty(clash.m_level))
                m.tags.Add(clash.m_level);
        }

        /// <summary>
        /// The method should hide all items, which is not in active selection
        /// </summary>
        /// <param name="sel">Selected items</param>
        /// <param name="visualOperationType">Visual operation type</param>
        /// <param name="cancellationToken">Cancel token</param>
        internal static void HideUnselectedItems(ModelItemCollection sel, vim.Switchback.VisualOperation visualOperationType,
            CancellationToken cancellationToken)
        {
            // An empty set returns at once and leaves the model's materials unchanged, rather than
            // hiding everything.
            if (sel.Count == 0) return;

            using (new ralveto.Utils.LogStopwatch("On HideUnselectedItems:"))
            {
                var toHide = new ModelItemCollection();
                var selection = new ModelItemCollection();

                // Root items whose class name contains LcOaPartition start as hide candidates, so
                // top-level models holding no target end up hidden too.
                foreach (var i in Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems)
                {
                    // Cancellation at any stage returns before any transparency is set, so the
                    // view is left unchanged.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    if (i.ClassName.Contains("LcOaPartition"))
                        toHide.Add(i);
                }

                // The selection collection gathers every ancestor, the item itself and all its
                // descendants, which is everything that must stay visible.
                foreach (var i in sel)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    if (i.AncestorsAndSelf != null)
                        selection.AddRange(i.AncestorsAndSelf);
                    if (i.Descendants != null)
                        selection.AddRange(i.Descendants);
                }

                // Siblings of every kept item become candidates, which hides the branches beside
                // each path down to a target without walking the whole tree.
                foreach (var i in selection)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    if (i.Parent != null)
                        toHide.AddRange(i.Parent.Children);
                }

                // Remove takes out only one occurrence per call, and siblings along shared paths
                // were added many times, so each kept item is removed in a loop until no copy is
                // left.
                foreach (var s in selection)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    while (toHide.Remove(s)) { }
                }

                // Hide makes the candidates fully transparent with 1, ZoomHide uses 0.95, and any
                // other operation value instead resets all temporary materials.
                if (visualOperationType == vim.Switchback.VisualOperation.Hide)
                {
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(toHide, 1);
                }
                else if (visualOperationType == vim.Switchback.VisualOperation.ZoomHide)
                {
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(toHide, 0.95);
                }
                else
                {
                    Autodesk.Navisworks.Api.Application.ActiveDocument.Models.ResetAllTemporaryMaterials();
                }
            }
        }
    }
}
