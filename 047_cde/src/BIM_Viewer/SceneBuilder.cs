/*
 * Turns a marker's visual operations into a bcf21 component description, keeps a record of which
 * heads are loaded, guards batch updates and walks visual-operation lists. GetEnvFromMarker starts
 * from a default description and lets each Isolate, Color or None operation overwrite its
 * visibility, coloring or selection. SavedHeadsLoadedStorage loads the loaded-head set lazily from
 * the project and writes it back as a packed byte array of PermanentInstanceCadPartId values.
 * BatchModeGuard counts nested batch scopes so that only the outermost Dispose recomputes
 * selection state. VOCursor must be initialised and then Reset with a filter set before Next is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using bcf21;
using Newtonsoft.Json;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.DBConnection;
using ViewSetupHints = bcf21.ViewSetupHints;
using vim.SearchProto;

    public sealed partial class SceneBuilder
    {
        private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
        {
            private partial class EnvBCFImpl : IEnvBCFImpl, vim.MarkerAPI.IEnvBCF
            {
                /// <summary>
                /// The result starts as Ok with everything visible, nothing selected and nothing
                /// colored. Each operation then replaces part of that, and the first failing step
                /// returns early with its own result while keeping the components built so far.
                /// </summary>
                public async Task<vim.MarkerAPI.EnvBCF21ExportResult> GetEnvFromMarker(vim.Marker marker)
                {
                    var ret = new vim.MarkerAPI.EnvBCF21ExportResult { Result = ResultInfo.Ok };

                    ret.Components = new bcf21.Components
                    {
                        ViewSetupHints = new ViewSetupHints
                        {
                            SpacesVisible = true,
                            SpacesVisibleSpecified = true,
                            SpaceBoundariesVisible = false,
                            SpaceBoundariesVisibleSpecified = true,
                            OpeningsVisible = false,
                            OpeningsVisibleSpecified = true
                        },
                        Selection = new bcf21.Component[] { },
                        Visibility = new bcf21.ComponentVisibility
                        {
                            DefaultVisibility = true,
                            DefaultVisibilitySpecified = true,
                            Exceptions = new bcf21.Component[] { }
                        },
                        Coloring = new bcf21.ComponentColoringColor[] { }
                    };

                    // If the visual operations cannot be fetched, the caller gets the failure
                    // together with the untouched default components.
                    var vops = await model.THIS.GetVisualOpsFromMarker(marker, ctx.CancellationToken);
                    if (!vops.resInfo.IsOk)
                    {
                        ret.Result = vops.resInfo;
                        return ret;
                    }

                    List<VisualOperation> visual_operations = vops.visual_operations;
                    // When the marker has an RClash, the list from makevisualOperationsFromRClash
                    // replaces the fetched list entirely.
                    if (marker.IsExistRClash())
                    {
                        visual_operations = makevisualOperationsFromRClash(marker, visual_operations);
                    }
                    // A null or empty list leaves the default visibility, coloring and empty
                    // selection unchanged.
                    if (visual_operations != null && visual_operations.Count > 0)
                    {
                        // Visibility and coloring are gathered in locals and assigned only after
                        // the loop, so the defaults survive when no operation yields components.
                        bcf21.ComponentVisibility visibility = null;
                        List<bcf21.ComponentColoringColor> coloring = null;
                        foreach (var op in visual_operations)
                        {
                            switch (op.Op)
                            {
                                // Isolate hides everything by default and lists the components as
                                // visible exceptions. A later Isolate with components replaces an
                                // earlier one, while an empty result leaves the previous
                                // visibility in place.
                                case VisualOperationEnum.Isolate:
                                    {
                                        var (resInfo, components) = await fillComponets21(op.Selection, marker, "isolate");
                                        if (resInfo.IsOk)
                                        {
                                            if (components != null && components.Length > 0)
                                                visibility = new bcf21.ComponentVisibility
                                                {
                                                    DefaultVisibility = false,
                                                    DefaultVisibilitySpecified = true,
                                                    Exceptions = components
                                                };
                                        }
                                        else
                                        {
                                            ret.Result = resInfo;
                                            return ret;
                                        }
                                        break;
                                    }
                                // Each Color operation with components adds one color entry, so
                                // two such operations give a Coloring array of length two. Enum
                                // values not handled here fall through the switch with no effect.
                                case VisualOperationEnum.Color:
                                    {
                                        var (resInfo, components) = await fillComponets21(op.Selection, marker, "coloring");
                                        if (resInfo.IsOk)
                                        {
                                            if (components != null && components.Length > 0)
                                            {
                                                // The list is created lazily, so Coloring stays the
                                                // empty default array when nothing gets colored.
                                                coloring ??= new List<bcf21.ComponentColoringColor>();
                                                coloring.Add(new bcf21.ComponentColoringColor
                                                {
                                                    Color = Color2BCFColor(op.Color),
                                                    Component = components
                                                });
                                            }
                                        }
                                        else
                                        {
                                            ret.Result = resInfo;
                                            return ret;
                                        }
                                        break;
                                    }
                                // An operation with no visual effect is exported as the selection,
                                // and the last non-empty one wins.
                                case VisualOperationEnum.None:
                                    {
                                        var (resInfo, components) = await fillComponets21(op.Selection, marker, "selection");
                                        if (resInfo.IsOk)
                                        {
                                            if (components != null && components.Length > 0)
                                                ret.Components.Selection = components;
                                        }
                                        else
                                        {
                                            ret.Result = resInfo;
                                            return ret;
                                        }
                                        break;
                                    }
                            }
                        }

                        if (visibility != null)
                            ret.Components.Visibility = visibility;
                        if (coloring != null)
                            ret.Components.Coloring = coloring.ToArray();
                    }
                    return ret;
                }
            }


            /// <summary>
            /// Holds the set of loaded heads. It is filled from the project on the first query
            /// through TryInit, and when the all flag is set every head counts as loaded whatever
            /// the set holds.
            /// </summary>
            private class SavedHeadsLoadedStorage
            {
                bool inited = false;
                public ulong storage_hash = 0;
                public vim.SavedHeadsLoaded SavedHeadsLoaded { get; private set; }
                /// <summary>
                /// Holds entity ids resolved from the stored permanent ids. It stays empty whenever
                /// all is true.
                /// </summary>
                readonly HashSet<EntityID> headsLoaded = new();

                /// <summary>
                /// Returns a copy, so callers cannot change the internal set.
                /// </summary>
                public List<EntityID> GetHeadsLoaded()
                {
                    var ret = new List<EntityID>(headsLoaded.Count);
                    foreach (var indx in headsLoaded)
                        ret.Add(indx);
                    return ret;
                }

                /// <summary>
                /// inited is set first, so TryInit never reloads over this call. Only format 0 is
                /// read; any other format is reset to all loaded and its storage is dropped, and a
                /// null argument also means all loaded.
                /// </summary>
                public unsafe void Init(vim.SavedHeadsLoaded shl)
                {
                    inited = true;
                    SavedHeadsLoaded = shl;
                    if (SavedHeadsLoaded != null)
                    {
                        if (SavedHeadsLoaded.format != 0)
                        {
                            SavedHeadsLoaded.format = 0;
                            SavedHeadsLoaded.all = true;
                            SavedHeadsLoaded.storage = null;
                        }
                    }
                    else
                    {
                        SavedHeadsLoaded = new vim.SavedHeadsLoaded
                        {
                            format = 0,
                            all = true
                        };
                    }

                    // If all is false but no storage exists, the set stays empty and every
                    // IsHeadLoaded call returns false.
                    if (SavedHeadsLoaded.all
                        || SavedHeadsLoaded.storage == null)
                        return;

                    // Integer division drops any trailing bytes that do not make a whole id. For
                    // example, storage holding three ids plus a partial fourth gives numHeads of
                    // three.
                    var numHeads = SavedHeadsLoaded.storage.Length / sizeof(PermanentInstanceCadPartId);
                    fixed (byte* bytes_memory = SavedHeadsLoaded.storage)
                    {
                        for (var i = 0; i < numHeads; i++)
                        {
                            var perm_id = ((PermanentInstanceCadPartId*)bytes_memory)[i];
                            // Permanent ids that the current tree model cannot resolve are
                            // silently dropped.
                            if (SceneBuilder.THIS.treeModelSceneImpl.Find(perm_id, out var en_id))
                                headsLoaded.Add(en_id);
                        }
                    }
                }

                void TryInit()
                {
                    if (!inited)
                        Init(SceneBuilder.THIS.project.GetSavedHeadsLoaded());
                }

                public bool IsAllHeadsLoaded()
                {
                    TryInit();
                    return (SavedHeadsLoaded.all);
                }

                /// <summary>
                /// Gives the same answer as IsHeadLoaded; children are not examined here.
                /// </summary>
                public bool IsAllChildrenHeadsLoaded(EntityID entityId)
                {
                    TryInit();
                    return (SavedHeadsLoaded.all || headsLoaded.Contains(entityId));
                }

                public bool IsHeadLoaded(EntityID entityId)
                {
                    TryInit();
                    return (SavedHeadsLoaded.all || headsLoaded.Contains(entityId));
                }

                /// <summary>
                /// Rebuilds the state from the tree's current head selection and replaces whatever
                /// was loaded before. Setting inited stops a later TryInit from overwriting the
                /// result with project data.
                /// </summary>
                public unsafe void UpdateHeadsLoadedFromHeadsIsSelected(bool save_to_project = true)
                {
                    inited = true;
                    headsLoaded.Clear();

                    SavedHeadsLoaded = new vim.SavedHeadsLoaded
                    {
                        format = 0
                    };
                    var model = SceneBuilder.THIS.treeModelSceneImpl;
                    // When every head is selected, all is set, storage stays null and the set
                    // stays cleared.
                    if (model.IsAllHeadsIsSelected())
                    {
                        SavedHeadsLoaded.all = true;
                    }
                    else
                    {
                        // Each item adds its selected heads into headsLoaded.
                        foreach (var factory_cad in model.items)
                            factory_cad.UpdateHeadsIsSelected(headsLoaded);
                        var arr = new List<PermanentInstanceCadPartId>(headsLoaded.Count);

                        foreach (var hl in headsLoaded)
                        {
                            // Entity ids that cannot be mapped back to a permanent id stay in
                            // headsLoaded but are left out of the stored bytes.
                            if (model.Find(hl, out var pi))
                                arr.Add(pi);
                        }

                        // Uses the same packed layout that Init reads back, one
                        // PermanentInstanceCadPartId per slot.
                        SavedHeadsLoaded.storage = new byte[sizeof(PermanentInstanceCadPartId) * arr.Count];
                        fixed (byte* bytes_memory = SavedHeadsLoaded.storage)
                        {
                            for (var i = 0; i < arr.Count; i++)
                            {
                                ((PermanentInstanceCadPartId*)bytes_memory)[i] = arr[i];
                            }
                        }
                    }

                    // Passing false keeps the change in memory only.
                    if (save_to_project)
                        SceneBuilder.THIS.project.SetSavedHeadsLoaded(SavedHeadsLoaded);
                }
            }


            /// <summary>
            /// Meant to be used in a using scope. Nested guards raise the model's shared counter
            /// under a lock, and only the Dispose that brings it back to zero recomputes selection.
            /// </summary>
            private class BatchModeGuard : IDisposable
            {
                private TreeModelScene model;
                private CollectChangedVisualState collect;
                private bool onlyBlockUpdateAndEvents;

                public BatchModeGuard(TreeModelScene model, bool onlyBlockUpdateAndEvents = false)
                {
                    this.model = model;
                    this.onlyBlockUpdateAndEvents = onlyBlockUpdateAndEvents;
                    lock (model)
                    {
                        model.batchModeCounter += 1;
                    }
                    // Each guard owns its own CollectChangedVisualState, which is disposed at
                    // every nesting depth.
                    collect = new CollectChangedVisualState(onlyBlockUpdateAndEvents);
                }

                public void Dispose()
                {
                    // The counter is copied inside the lock so the zero check uses the value this
                    // call produced.
                    var batchModeCounter = 0;
                    lock (model)
                    {
                        model.batchModeCounter -= 1;
                        batchModeCounter = model.batchModeCounter;
                    }

                    if (batchModeCounter == 0)
                    {
                        if (!onlyBlockUpdateAndEvents)
                        {
                            try
                            {
                                // Selection states are propagated through the hierarchy before the
                                // hide and require-select update runs. Exceptions are logged and
                                // swallowed, so collect is still disposed.
                                model.MakeSelectedStatesInInHierarchy();
                                model.updateObjectsAllHideRequireSelect();
                            }
                            catch (Exception e)
                            {
                                Log.Write("" + e);
                            }
                        }
                    }
                    // The guard drops its references here, so it must not be disposed twice.
                    collect.Dispose();
                    collect = null;
                    model = null;
                }
            }


            /// <summary>
            /// A struct cursor: copies share the vops and ignore_list references but keep their own
            /// indices.
            /// </summary>
            private struct VOCursor
            {
                TreeModelScene THIS;
                List<VisualOperation> vops;
                public List<bool> ignore_list;
                HashSet<VisualOperationEnum> VOs;

                int prev_indx;
                int cur_indx;

                /// <summary>
                /// Both return null outside the list, for example right after Reset when both
                /// indices are -1.
                /// </summary>
                public VisualOperation Prev => (prev_indx >= 0 && prev_indx < vops.Count) ? vops[prev_indx] : null;
                public VisualOperation Cur => (cur_indx >= 0 && cur_indx < vops.Count) ? vops[cur_indx] : null;
                /// <summary>
                /// Skips ignored entries and operations not in VOs. With ops Color, Isolate, Color
                /// and VOs holding only Color, successive calls after Reset move cur to 0, then to
                /// 2 with prev at 0, then to Count where Cur is null. Further calls do nothing.
                /// </summary>
                public void Next()
                {
                    if (cur_indx >= vops.Count)
                        return;
                    prev_indx = cur_indx;
                    do
                    {
                        ++cur_indx;
                    } while (cur_indx < vops.Count && (ignore_list[cur_indx] || !VOs.Contains(vops[cur_indx].Op)));
                }

                /// <summary>
                /// Scans the whole list with the given set, regardless of cursor position or VOs.
                /// </summary>
                public bool Exist(HashSet<VisualOperationEnum> vos)
                {
                    var max_i = vops.Count;
                    for (var i = 0; i < max_i; ++i)
                        if (!ignore_list[i] && vos.Contains(vops[i].Op))
                            return true;
                    return false;
                }


                /// <summary>
                /// Marks every non-ignored matching operation before Cur as ignored and stops at
                /// the first match at or after it, so later Exist calls no longer see those
                /// operations.
                /// </summary>
                public void SetIgnoreBeforeCur()
                {
                    var max_i = vops.Count;
                    for (var i = 0; i < max_i; ++i)
                        if (!ignore_list[i] && VOs.Contains(vops[i].Op))
                        {
                            if (i >= cur_indx)
                                break;
                            else
                                ignore_list[i] = true;
                        }
                }

                /// <summary>
                /// ignore_list comes from makeIgnoreVisualOperations and is indexed by vops
                /// position in Next, Exist and SetIgnoreBeforeCur, so it needs an entry for every
                /// operation.
                /// </summary>
                public void Init(TreeModelScene THIS, List<VisualOperation> vops)
                {
                    this.THIS = THIS;
                    this.vops = vops;
                    THIS.makeIgnoreVisualOperations(vops, out ignore_list);
                }

                /// <summary>
                /// The indices start at -1 so the first Next lands on the first matching operation.
                /// </summary>
                public void Reset(HashSet<VisualOperationEnum> VOs)
                {
                    this.VOs = VOs;
                    prev_indx = cur_indx = -1;
                }

                /// <summary>
                /// this() zeroes all fields before Init runs, which leaves VOs null until Reset is
                /// called.
                /// </summary>
                public VOCursor(TreeModelScene THIS, List<VisualOperation> vops) : this()
                {
                    Init(THIS, vops);
                }
            }
        }
    }
