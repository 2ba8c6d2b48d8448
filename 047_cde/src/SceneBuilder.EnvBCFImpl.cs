/*
 * Translates a marker's view state to and from BCF component data, in both the 3.0 and 2.1 forms.
 * On export, the visual operations stored on the marker are fetched, and clash groups can replace
 * their coloring and selection. Each operation's selection is then applied to the tree model, and
 * the selected items are read back as BCF components. On import, each BCF component list is
 * resolved to a selection and packed into visual-operation storage. The constructor starts a
 * tree-model request and links the context's cancellation token to it. `Finish` restores the saved
 * selection states and ends that request, so it belongs after all export, import and target calls
 * on an instance.
 */
using amazon.lib;
using aux;
using bcf21;
using bcf30;
using BCF21 = bcf21;
using BCF30 = bcf30;
using System;
using System.Collections.Concurrent;
using ralveto;

using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        private partial class EnvBCFImpl : IEnvBCFImpl, vim.MarkerAPI.IEnvBCF
        {
            /// <summary>
            /// Keeps every existing operation except `None` and `Color`, then appends one `Color`
            /// operation per non-empty clash group and one `None` operation over all clash
            /// entities. For example, groups of 3 and 2 entities give two `Color` operations
            /// followed by one `None` selecting 5 entities. Entities shared by groups are listed
            /// twice in that union, because `AddRange` does not merge them.
            /// </summary>
            List<VisualOperation> makevisualOperationsFromRClash(vim.Marker marker, List<VisualOperation> exist)
            {
                // Wraps an entity list in a smart selection of mode `Selected`, holding a single
                // `Add` condition over exactly those entities.
                SmartSelection createSmartSelection(List<ralveto.Project.Props5.EntityID> entities)
                {
                    var modeSelection = ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum.Selected;
                    var selectionCondition = new SelectionCondition(ralveto.Project.Props5.Search.SelectionCondition.OperationEnum.Add, entities);
                    var resultCondition = new List<ralveto.Project.Props5.Search.Condition>() { selectionCondition };
                    return new SmartSelection(modeSelection, resultCondition);
                }
                var visualOperations = new List<VisualOperation>();
                // A null `exist` list is allowed; the result then holds only the clash-derived
                // operations, if any.
                if (exist != null)
                {
                    foreach (var op in exist)
                    {
                        // Existing `None` and `Color` entries are dropped here, and the clash loop
                        // below supplies the `Color` and `None` entries in their place.
                        if (op.Op != VisualOperationEnum.None && op.Op != VisualOperationEnum.Color)
                        {
                            visualOperations.Add(op);
                        }
                    }
                }
                // If `rclash` or its `Items` is null, the lifted comparison is false, so only the
                // filtered existing operations are returned.
                if (marker.rclash?.Items?.Count > 0)
                {
                    var includedClashes = new List<EntityID>();
                    // Each returned group carries its own item list and color, and becomes one
                    // `Color` operation in the order returned.
                    foreach (var rclash in ClashHelperShared.GetColorsClashesNew(marker, null))
                    {
                        // Groups with no items are skipped, so they add neither a `Color`
                        // operation nor entities to the union.
                        if (rclash.Items?.Count > 0)
                        {
                            List<EntityID> guidedClashes = new List<EntityID>(rclash.Items.Count);
                            foreach (var item in rclash.Items)
                            {
                                guidedClashes.Add(item.Entity);
                            }
                            includedClashes.AddRange(guidedClashes);
                            visualOperations.Add(VisualOperation.UnsafeCreate(VisualOperationEnum.Color, createSmartSelection(guidedClashes), rclash.color));
                        }
                    }

                    // The closing `None` entry is added only when at least one group had items.
                    // The exporters below turn `None` into the BCF selection.
                    if (includedClashes.Count > 0)
                    {
                        visualOperations.Add(VisualOperation.UnsafeCreate(VisualOperationEnum.None, createSmartSelection(includedClashes), UnityEngine.Color.black));
                    }
                }
                return visualOperations;
            }
            /// <summary>
            /// Starts from an `Ok` result with default components and fails early if the marker's
            /// operations cannot be read. It walks the operations in list order, and each step
            /// changes the model's selection via `fillComponets`. The last non-empty `Isolate` sets
            /// visibility, each non-empty `Color` appends a coloring entry, and the last non-empty
            /// `None` sets the selection. Operation kinds outside these three are ignored. Any
            /// failed step returns at once with that step's `ResultInfo`.
            /// </summary>
            public async Task<vim.MarkerAPI.EnvBCFExportResult> ExportVisualAsync(vim.Marker marker)
            {
                var result = new vim.MarkerAPI.EnvBCFExportResult() { Result = ResultInfo.Ok, Components = BCF30.Components.Default };
                var (resInfo, visual_operations) = await model.THIS.GetVisualOpsFromMarker(marker, ctx.CancellationToken);
                if (!resInfo.IsOk)
                {
                    result.Result = resInfo;
                    return result;
                }
                // Clash data, when present, overrides the marker's own coloring and selection
                // operations before conversion.
                if (marker.IsExistRClash()) {
                    visual_operations = makevisualOperationsFromRClash(marker, visual_operations);
                }
                // A null or empty list returns `Ok` with the default components unchanged.
                if (visual_operations?.Count > 0)
                {
                    BCF30.ComponentVisibility visibility = null;
                    List<BCF30.ComponentColoringColor> coloring = null;
                    foreach (var op in visual_operations)
                    {
                        switch (op.Op)
                        {
                            case VisualOperationEnum.Isolate:
                                {
                                    (resInfo, var components) = await fillComponets(op.Selection, marker, "isolate");
                                    if (resInfo.IsOk)
                                    {
                                        // Null components mean either nothing was selected or the
                                        // selection was over the export limit; both cases skip
                                        // this operation without failing.
                                        if (components != null && components.Length > 0)
                                        {
                                            // Under BCF, hidden-by-default visibility with
                                            // exceptions shows only the listed components, which
                                            // is how isolation is expressed.
                                            visibility = new BCF30.ComponentVisibility()
                                            {
                                                DefaultVisibility = false,
                                                Exceptions = components
                                            };
                                        }
                                    }
                                    else
                                    {
                                        result.Result = resInfo;
                                        return result;
                                    }
                                }
                                break;
                            case VisualOperationEnum.Color:
                                {
                                    (resInfo, var components) = await fillComponets(op.Selection, marker, "coloring");
                                    if (resInfo.IsOk)
                                    {
                                        if (components != null && components.Length > 0)
                                        {
                                            // Created on first use, so `Coloring` stays unset when
                                            // no color operation produced any components.
                                            if (coloring == null) { coloring = new List<BCF30.ComponentColoringColor>(); }
                                            var color = Color2BCFColor(op.Color);
                                            var bcf30color = new BCF30.ComponentColoringColor() { Color = color, Components = components };
                                            coloring.Add(bcf30color);
                                        }
                                    }
                                    else
                                    {
                                        result.Result = resInfo;
                                        return result;
                                    }
                                }
                                break;
                            case VisualOperationEnum.None:
                                {
                                    (resInfo, var components) = await fillComponets(op.Selection, marker, "selection");
                                    if (resInfo.IsOk)
                                    {
                                        if (components != null && components.Length > 0)
                                        {
                                            // Written straight onto `result.Components`, unlike
                                            // visibility and coloring, so a failure in a later
                                            // step still returns this selection.
                                            result.Components.Selection = components;
                                        }
                                    }
                                    else
                                    {
                                        result.Result = resInfo;
                                        return result;
                                    }
                                }
                                break;
                        }
                    }
                    // Visibility and coloring are attached only after every operation succeeded,
                    // so they never appear in a failed result.
                    if (visibility != null) result.Components.Visibility = visibility;
                    if (coloring != null) result.Components.Coloring = coloring.ToArray();
                    visibility = null;
                    coloring = null;
                }
                return result;
            }
            /// <summary>
            /// Follows the same flow as `ExportVisualAsync` but with BCF 2.1 types. It uses
            /// `fillComponets21`, and each coloring entry stores its components in `Component`
            /// rather than `Components`.
            /// </summary>
            public async Task<vim.MarkerAPI.EnvBCF21ExportResult> Export21VisualAsync(vim.Marker marker)
            {
                var result = new vim.MarkerAPI.EnvBCF21ExportResult() { Result = ResultInfo.Ok, Components = BCF21.Components.Default };
                var (resInfo, visual_operations) = await model.THIS.GetVisualOpsFromMarker(marker, ctx.CancellationToken);
                if (!resInfo.IsOk)
                {
                    result.Result = resInfo;
                    return result;
                }
                if (marker.IsExistRClash())
                {
                    visual_operations = makevisualOperationsFromRClash(marker, visual_operations);
                }
                if (visual_operations?.Count > 0)
                {
                    // Same roles as in the 3.0 export: the last non-empty isolate wins, and
                    // coloring is only attached after the loop completes.
                    BCF21.ComponentVisibility visibility = null;
                    List<BCF21.ComponentColoringColor> coloring = null;
                    foreach (var op in visual_operations)
                    {
                        switch (op.Op)
                        {
                            case VisualOperationEnum.Isolate:
                                {
                                    (resInfo, var components) = await fillComponets21(op.Selection, marker, "isolate");
                                    if (resInfo.IsOk)
                                    {
                                        if (components != null && components.Length > 0)
                                        {
                                            visibility = new BCF21.ComponentVisibility()
                                            {
                                                DefaultVisibility = false,
                                                Exceptions = components
                                            };
                                        }
                                    }
                                    else
                                    {
                                        result.Result = resInfo;
                                        return result;
                                    }
                                }
                                break;
                            case VisualOperationEnum.Color:
                                {
                                    (resInfo, var components) = await fillComponets21(op.Selection, marker, "coloring");
                                    if (resInfo.IsOk)
                                    {
                                        if (components != null && components.Length > 0)
                                        {
                                            if (coloring == null) { coloring = new List<BCF21.ComponentColoringColor>(); }
                                            var color = Color2BCFColor(op.Color);
                                            var bcf30color = new BCF21.ComponentColoringColor() { Color = color, Component = components };
                                            coloring.Add(bcf30color);
                                        }
                                    }
                                    else
                                    {
                                        result.Result = resInfo;
                                        return result;
                                    }
                                }
                                break;
                            case VisualOperationEnum.None:
                                {
                                    (resInfo, var components) = await fillComponets21(op.Selection, marker, "selection");
                                    if (resInfo.IsOk)
                                    {
                                        if (components != null && components.Length > 0)
                                        {
                                            // As in the 3.0 export, this is set immediately, so it
                                            // survives an early return from a later failed step.
                                            result.Components.Selection = components;
                                        }
                                    }
                                    else
                                    {
                                        result.Result = resInfo;
                                        return result;
                                    }
                                }
                                break;
                        }
                    }
                    if (visibility != null) result.Components.Visibility = visibility;
                    if (coloring != null) result.Components.Coloring = coloring.ToArray();
                    visibility = null;
                    coloring = null;
                }
                return result;
            }
            /// <summary>
            /// Saves the current selection states, applies `selection` to the model and awaits the
            /// outcome. `UserCancel` maps to `UserCancel`, and any other non-OK result maps to
            /// `Unexpected`. When more than `MAX_IMPORT_EXPORT_ELEMENTS` items are selected, it
            /// logs the count and returns `Ok` with null, so callers skip that operation. Otherwise
            /// the model fills a dictionary with BCF 3.0 components, and its values are copied into
            /// an array.
            /// </summary>
            private async Task<(amazon.lib.ResultInfo, BCF30.Component[])> fillComponets(SmartSelection selection, vim.Marker marker, string info)
            {
                model.SaveIsSelectedStates();
                var result = await model.ChangeSelection(selection);
                // The `default` label shares a branch with `UnexpectedError`, so any status other
                // than `OK` or `UserCancel` becomes `Unexpected`.
                switch (result)
                {
                    case TreeModelResult.UserCancel:
                        return (new ResultInfo(Result.UserCancel), null);
                    case TreeModelResult.UnexpectedError:
                    default:
                        return (new ResultInfo(Result.Unexpected), null);
                    case TreeModelResult.OK:
                        // The limit applies to the count of selected items before conversion. A
                        // count equal to the limit still exports.
                        if (model.countSelected > MAX_IMPORT_EXPORT_ELEMENTS)
                        {
                            amazon.lib.Log.Write(string.Format("ExportVisual marker to BCF:'{0}' {1} big: {2}, skiped", marker.Title, info, model.countSelected));
                            return (ResultInfo.Ok, null);
                        }
                        // Keyed by string, so entries with the same key occupy one slot and the
                        // array can be shorter than the selected count.
                        var ids = new ConcurrentDictionary<string, BCF30.Component>();
                        var fillResult = model.FillBCFComponetsBySelection(ids);
                        switch (fillResult)
                        {
                            case TreeModelResult.UserCancel:
                                return (new ResultInfo(Result.UserCancel), null);
                            case TreeModelResult.UnexpectedError:
                            default:
                                return (new ResultInfo(Result.Unexpected), null);
                            case TreeModelResult.OK:
                                BCF30.Component[] components = null;
                                // An empty dictionary yields a null array rather than a
                                // zero-length one, which callers treat the same as too big.
                                int count = ids.Count;
                                if (count > 0)
                                {
                                    components = new BCF30.Component[count];
                                    int index = 0;
                                    // The order of a `ConcurrentDictionary`'s enumeration is not
                                    // specified, so component order in the array is not tied to
                                    // selection order.
                                    foreach (var c in ids.Values)
                                    {
                                        components[index++] = c;
                                    }
                                }
                                return (ResultInfo.Ok, components);
                        }
                }
            }
            /// <summary>
            /// Same steps as `fillComponets`, with the same limit and status mapping, but filling
            /// BCF 2.1 components through `FillBCF21ComponetsBySelection`.
            /// </summary>
            private async Task<(amazon.lib.ResultInfo, BCF21.Component[])> fillComponets21(SmartSelection selection, vim.Marker marker, string info)
            {
                model.SaveIsSelectedStates();
                var result = await model.ChangeSelection(selection);
                switch (result)
                {
                    case TreeModelResult.UserCancel:
                        return (new ResultInfo(Result.UserCancel), null);
                    case TreeModelResult.UnexpectedError:
                    default:
                        return (new ResultInfo(Result.Unexpected), null);
                    case TreeModelResult.OK:
                        if (model.countSelected > MAX_IMPORT_EXPORT_ELEMENTS)
                        {
                            amazon.lib.Log.Write(string.Format("ExportVisual marker to BCF:'{0}' {1} big: {2}, skiped", marker.Title, info, model.countSelected));
                            return (ResultInfo.Ok, null);
                        }
                        var ids = new ConcurrentDictionary<string, BCF21.Component>();
                        var fillResult = model.FillBCF21ComponetsBySelection(ids);
                        switch (fillResult)
                        {
                            case TreeModelResult.UserCancel:
                                return (new ResultInfo(Result.UserCancel), null);
                            case TreeModelResult.UnexpectedError:
                            default:
                                return (new ResultInfo(Result.Unexpected), null);
                            case TreeModelResult.OK:
                                BCF21.Component[] components = null;
                                int count = ids.Count;
                                if (count > 0)
                                {
                                    components = new BCF21.Component[count];
                                    int index = 0;
                                    foreach (var c in ids.Values)
                                    {
                                        components[index++] = c;
                                    }
                                }
                                return (ResultInfo.Ok, components);
                        }
                }
            }
            /// <summary>
            /// Rebuilds view operations from imported BCF 3.0 components in a fixed order:
            /// isolation, then one entry per color, then selection. A cancel at any step returns
            /// UserCancel and discards any operations already built.
            /// </summary>
            public vim.MarkerAPI.EnvBCFImportResult ImportVisual(string title, BCF30.Components components)
            {
                // `components` is dereferenced directly and must not be null. `VisualOperations`
                // stays unset unless at least one step resolved a selection.
                var result = new vim.MarkerAPI.EnvBCFImportResult() { Result = ResultInfo.Ok };
                List<VisualOperation> visual_opearations = null;
                // Only hidden-by-default visibility with exceptions is imported.
                // Visible-by-default data, or an empty exception list, adds no isolate operation.
                if (components.Visibility != null && !components.Visibility.DefaultVisibility && components.Visibility.Exceptions?.Length > 0)
                {
                    // The limit and title are handed to the model. A null return means nothing
                    // usable resolved, and that step adds no operation.
                    var selection = model.SelectionByBCFComponets(components.Visibility.Exceptions, MAX_IMPORT_EXPORT_ELEMENTS, title, "isolate");
                    // Cancellation is read from the model's cancel state rather than from the
                    // return value, so it is checked after every resolve.
                    if (model.userCancelState.request)
                    {
                        result.Result = new ResultInfo(Result.UserCancel);
                        return result;
                    }
                    if (selection != null)
                    {
                        visual_opearations = new List<VisualOperation>();
                        visual_opearations.Add(VisualOperation.UnsafeCreate(VisualOperationEnum.Isolate, selection, default(Color32)));
                    }
                }
                if (components.Coloring?.Length > 0)
                {
                    foreach (var bcfColor in components.Coloring)
                    {
                        // Entries whose color fails to parse, or that have no components, are
                        // skipped while the remaining colors are still processed.
                        if (bcfColor.Components?.Length > 0 && TryBCFColor2Color(bcfColor.Color, out var color))
                        {
                            var selection = model.SelectionByBCFComponets(bcfColor.Components, MAX_IMPORT_EXPORT_ELEMENTS, title, "coloring");
                            if (model.userCancelState.request)
                            {
                                result.Result = new ResultInfo(Result.UserCancel);
                                return result;
                            }
                            if (selection != null)
                            {
                                if (visual_opearations == null) { visual_opearations = new List<VisualOperation>(); }
                                visual_opearations.Add(VisualOperation.UnsafeCreate(VisualOperationEnum.Color, selection, color));
                            }
                        }
                    }
                }
                if (components.Selection?.Length > 0)
                {
                    // Saves selection states before resolving the selection list; the isolate and
                    // coloring steps above do not save them.
                    model.SaveIsSelectedStates();
                    var selection = model.SelectionByBCFComponets(components.Selection, MAX_IMPORT_EXPORT_ELEMENTS, title, "selection");
                    if (model.userCancelState.request)
                    {
                        result.Result = new ResultInfo(Result.UserCancel);
                        return result;
                    }
                    if (selection != null)
                    {
                        if (visual_opearations == null) { visual_opearations = new List<VisualOperation>(); }
                        visual_opearations.Add(VisualOperation.CreateNone(selection));
                    }
                }
                // With no resolved operations, the result stays `Ok` and carries no visual
                // operations.
                if (visual_opearations != null)
                {
                    // Operations are prepared before being stored. A cancel or error here returns
                    // without storage, and any status other than `OK` or `UserCancel` becomes
                    // `Unexpected`.
                    var _res = model._prepareForSave(visual_opearations, false);
                    switch (_res)
                    {
                        case TreeModelResult.UserCancel:
                            result.Result = new ResultInfo(Result.UserCancel);
                            return result;
                        case TreeModelResult.UnexpectedError:
                        default:
                            result.Result = new ResultInfo(Result.Unexpected);
                            return result;
                        case TreeModelResult.OK:
                            break;
                    }
                    result.VisualOperations = model.THIS.makeVisualOperationsStorage(visual_opearations, false);
                }
                return result;
            }
            /// <summary>
            /// Casts a ray from the marker camera against the objects currently selected in the
            /// model. If nothing is hit, it falls back to the centre of the section-cut cube. A
            /// found point is converted from viewer to world coordinates before it is returned; if
            /// neither source gives one, `Finded` stays false.
            /// </summary>
            public vim.MarkerAPI.EnvBCFFindTargetResult FindTarget(vim.Marker.CameraTransform marker_camera, List<vim.Marker.Plane> marker_sectioncuts)
            {
                var result = new vim.MarkerAPI.EnvBCFFindTargetResult() { Result = ResultInfo.Ok, Finded = false };
                // Uses whatever selection the model holds at call time, so results depend on
                // earlier selection changes made through this instance.
                var objects = model.ObjectsBySelected();
                // On cancel this returns Ok with Finded false, not UserCancel, so callers see it
                // as "no target".
                if (model.userCancelState.request)
                {
                    return result;
                }
                var point = MarkersHelperShared.RayCastColliders(marker_camera, objects);
                if (point != null)
                {
                    result.target_world_coords = TypeHelperShared.ToMrkrV3(point.Value);
                    result.Finded = true;
                }
                else
                {
                    var cube_center = MarkersHelperShared.GetCubeCenter(marker_sectioncuts);
                    if (cube_center != null)
                    {
                        result.target_world_coords = TypeHelperShared.ToMrkrV3(cube_center.Value);
                        result.Finded = true;
                    }
                }
                if (result.Finded)
                {
                    // The conversion runs once, whichever source produced the point.
                    var bind = model.THIS.project.bind3D;
                    result.target_world_coords = bind.ConvertViewerToWorld(result.target_world_coords);
                }
                return result;
            }
            /// <summary>
            /// Undoes the constructor's setup and the selection changes made since then. Saved
            /// selection states are restored, and disposing the registration stops the context
            /// token from cancelling the model afterwards. The model request is then ended.
            /// </summary>
            public void Finish()
            {
                model.RestoreIsSelectedStates();
                cancellationTokenRegistration.Dispose();
                model.request_end();
            }
            /// <summary>
            /// Keeps the model and context, reads the clash-export flag from the project
            /// parameters, and creates a fresh cancel token for this instance. Cancelling the
            /// context token forwards a cancel request for that token to the model. The model
            /// request started here stays open until `Finish`.
            /// </summary>
            public EnvBCFImpl(TreeModelScene model, vim.AppOp.Context ctx)
            {
                this.model = model;
                this.ctx = ctx;
                AllowRClashExport = model.THIS.project.Params.allowClashBCFExport;
                treeModelCancelToken = new TreeModelCancelToken();
                // If the context token is already cancelled, `Register` runs the callback at once,
                // on this thread, before the request below starts.
                cancellationTokenRegistration = ctx.CancellationToken.Register(() => model.RequestCancel(treeModelCancelToken));
                model.request_start(treeModelCancelToken, 0d);
            }
        }
    }
}
