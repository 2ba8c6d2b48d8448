/*
 * Keeps the scene tree's record of applied visual operations (hide, isolate, colour, transparency,
 * require and their resets) and applies operations to every item. The async entry points mark a
 * request, hold a BatchModeGuard and update zones on a worker task. They then run
 * addVisualOperations, which installs each operation's selection, executes it through
 * doVisualOperation and records it via addVisualOperation, where
 * removeNotRelevantVisualOperationsAndCheckAdd prunes entries a new operation overrides.
 * SetVisualOperationsAsync first tries mergeVisualOperations to reset only the categories that
 * differ, otherwise it resets everything. Clash-group entities are restored in parallel per
 * database connection and cached against the load/unload counter.
 */
#define DOWNLOAD_MARKERS_DELAY
#define TRACE_VISUAL_OPERATIONS
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using amazon.lib;



using UnityEngine;

using ralveto;
using static ralveto.Project.Props5;

using vim;

using Rect = UnityEngine.Rect;

public sealed partial class SceneBuilder {

    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback {
        #region Trace - Debug

        // коды нужны для отладки выполнения параллельных задач
        // и времени их выполнения

        [System.Diagnostics.ConditionalAttribute("TRACE_VISUAL_OPERATIONS")]
        private void trace(string method) {
            // Calls compile only while TRACE_VISUAL_OPERATIONS is defined, as it is at the top of
            // this file; besides logging, it throws when THIS and Instance are different objects.
            Log.Write("Invoke {0}", method);
            if (THIS != Instance)
                throw new Exception("THIS != Instance");

        }

        #endregion

        /// <summary>
        /// Empties the record and stores the current marker search-set revision, combined
        /// environment revision and user property modify counters next to it, so the snapshot
        /// describes the same moment as the empty list.
        /// </summary>
        void visualOperationsClear() {
            visualOperations.Clear();
            cur_markerSearchSetStateRevision = vim.Marker.api.SearchSets.StateRevision;
            cur_revision_combined = THIS.env.revision_combined;
            cur_UserPropsModifyCounter = THIS.project.UserProps.ModifyCounter;
            cur_UserPropValuesModifyCounter = UserPropValuesModifyCounter;
        }

        // True - нужно вызвать addVisualOperation на сохраненные ранее, а не на входные OPs
        bool mergeVisualOperations(List<VisualOperation> vops, out List<bool> ignore_list) {
            // Compares the recorded list (prev) with the incoming one (cur) per category; a
            // category counts as changed when SelectedStatesComparer returns false. It returns
            // false only when all five categories changed, which makes the caller do a full reset.
            // Otherwise it resets just the changed categories and returns cur's ignore list.
            ignore_list = null;

            mergeVO.prev.Init(this, getVisualOperations());
            mergeVO.cur.Init(this, vops);

            bool hide = !SelectedStatesComparer(VOsHide, false);
            bool transparent = !SelectedStatesComparer(VOsTransparent, true);
            // When only one of hide and transparency changed, both are treated as changed if
            // either list contains an operation from VOsHideAndTransparent.
            if (hide || transparent)
                if (!(hide && transparent))
                    if (mergeVO.prev.Exist(VOsHideAndTransparent) || mergeVO.cur.Exist(VOsHideAndTransparent))
                        hide = transparent = true;

            var reset_color = false;
            var color = !SelectedStatesComparer(VOsColor, true);
            // If colour changed only because prev has no Cur while cur has one, cur's operations
            // before its Cur are marked ignored, and reset_color replaces the colour reset.
            if (color && mergeVO.prev.Cur == null && mergeVO.cur.Cur != null) {
                mergeVO.cur.SetIgnoreBeforeCur();
                color = false;
                reset_color = true;
            }

            var require = !SelectedStatesComparer(VOsRequire, false);
            var select = !SelectedStatesComparer(VOsSelect, false);

            // Every category differs, so nothing can be kept.
            if (hide && transparent && color && require && select) {
                return false;
            }

            // Any other change forces the selection category to count as changed too.
            if (hide || transparent || color || reset_color || require)
                select = true;

            // Each changed category gets its reset-all operation applied to the scene, not
            // recorded; unchanged ones get SelectedStatesComparer called with true instead.
            visualOperationsClear();
            if (hide)
                doVisualOperation(VisualOperationEnum.UnhideAll, default(Color32));
            else
                SelectedStatesComparer(VOsHide, true);
            if (transparent)
                doVisualOperation(VisualOperationEnum.ResetAllTransparency, default(Color32));
            else
                SelectedStatesComparer(VOsTransparent, true);
            // With reset_color set no ResetAllColor runs; the ignore marks set on cur decide which
            // colour operations are replayed.
            if (!reset_color) {
                if (color)
                    doVisualOperation(VisualOperationEnum.ResetAllColor, default(Color32));
                else
                    SelectedStatesComparer(VOsColor, true);
            }
            if (require)
                doVisualOperation(VisualOperationEnum.UnrequireAll, default(Color32));
            else
                SelectedStatesComparer(VOsRequire, true);
            if (!select)
                SelectedStatesComparer(VOsSelect, true);

            ignore_list = mergeVO.cur.ignore_list;
            return true;
        }
        /// <summary>
        /// Drops an operation that repeats the last kept one (same Op, equal Color and Selection)
        /// and collapses Hide/Unhide/Hide or Unhide/Hide/Unhide on one selection to its first
        /// operation. Example: [Hide A, Unhide A, Hide A, Color B] gives [Hide A, Color B]. When
        /// nothing is removed the input list itself is returned.
        /// </summary>
        List<VisualOperation> removeDublicates(List<VisualOperation> vops) {
            // вновь формируемый список vops без дубликатов
            List<VisualOperation> res = null;

            // пора начать формировать новый vops
            void tryClone(int count) {
                // Until the first removal every earlier entry was kept, so copying the first count
                // entries builds the new list lazily.
                if (res == null) {
                    res = new List<VisualOperation>();
                    for (var i = 0; i < count; i++) {
                        res.Add(vops[i]);
                    }
                }
            };

            // сравнение двух SmartSelection, аналог vop0.Color.Equals(vop1.Color)        
            bool eqSelection(SmartSelection s0, SmartSelection s1) {
                // Same reference is equal at once; otherwise the shared context is reset with
                // s0.IsLink before the deep comparison.
                if (s0==s1)
                    return true;

                mergeVO.equalsContext.Reset(s0.IsLink);
                return s0.Equals(s1, mergeVO.equalsContext);
            }

            var count = vops.Count;

            // These hold the last two kept operations, not the previous input entries, so a
            // removal does not break the chain.
            VisualOperation? vop_n_minus_2 = null; // vop-(N-2)
            VisualOperation? vop_n_minus_1 = null; // vop-(N-1)

            for (var i = 0; i < count; i++) {
                var vop = vops[i];

                var delete = false;

                // логика удаления вида - вопрос (это не рисунок, это мысли)
                //     X Op1 Sel1
                //	   X Op1 Sel2
                //	   X Op2 Sel3
                //	   V Op4 Sel4
                //	   V Op5 Sel5
                //	   X Op5 Sel6
                // удаление вряд ли имеет смысл, кроме случая дублирования
                {

                    if (vop_n_minus_1 != null && vop_n_minus_1.Op == vop.Op) {
                        if (vop_n_minus_1.Color.Equals(vop.Color) && eqSelection(vop_n_minus_1.Selection, vop.Selection)) {
                            tryClone(i);
                            delete = true;
                        }
                    }

                    if (!delete && vop_n_minus_1 != null && vop_n_minus_2 != null) {
                        if (
                            (vop_n_minus_2.Op == VisualOperationEnum.Hide &&
                             vop_n_minus_1.Op == VisualOperationEnum.Unhide &&
                             vop.Op == VisualOperationEnum.Hide)
                            ||
                            (vop_n_minus_2.Op == VisualOperationEnum.Unhide &&
                             vop_n_minus_1.Op == VisualOperationEnum.Hide &&
                             vop.Op == VisualOperationEnum.Unhide)
                        ) {
                            if (eqSelection(vop_n_minus_2.Selection, vop_n_minus_1.Selection) &&
                                eqSelection(vop_n_minus_1.Selection, vop.Selection)) {

                                tryClone(i);
                                delete = true;

                                // The middle operation of the triple is removed as well; with n-2
                                // cleared, the triple check needs two more kept operations before
                                // it can fire again.
                                res.RemoveAt(res.Count - 1);
                                vop_n_minus_1 = vop_n_minus_2;
                                vop_n_minus_2 = null;
                            }
                        }
                    }
                }

                if (!delete) { // vop_n_minus_1, vop_n_minus_2 -> res
                    vop_n_minus_2 = vop_n_minus_1;
                    vop_n_minus_1 = vop;
                    // res is still null before the first removal, so nothing is copied for inputs
                    // without duplicates.
                    res?.Add(vop);
                }
            }

            // версия vops без дубликатов (может и с дубликатами)
            return res ?? vops;
        }
        private void HideRoomsAndOther() {
            // Hides every room, space, area and zone entity through its factory, skipping entities
            // without one. If any of those groups existed, it then calls EntitiesHiden(false) on
            // each item and reports a hidden-state change. UnhideAll and ShowAll call this right
            // after revealing everything, so these entities stay hidden.
            var isHidden = false;
            if (THIS.IsExistRooms) {
                foreach (var box in THIS.Rooms) {
                    EntityID em = box.EntityId;
                    TryGetFactory(em)?.EntitySetIsHidden(em, true);
                }
                isHidden = true;
            }
            if (THIS.IsExistSpaces) {
                foreach (var box in THIS.Spaces) {
                    EntityID em = box.EntityId;
                    TryGetFactory(em)?.EntitySetIsHidden(em, true);
                }
                isHidden = true;
            }
            if (THIS.IsExistAreas) {
                foreach (var box in THIS.Areas) {
                    EntityID em = box.EntityId;
                    TryGetFactory(em)?.EntitySetIsHidden(em, true);
                }
                isHidden = true;
            }
            if (THIS.IsExistZonesCache) {
                foreach (var box in THIS.zones) {
                    EntityID em = box.EntityId;
                    TryGetFactory(em)?.EntitySetIsHidden(em, true);
                }
                isHidden = true;
            }
            if (isHidden) {
                foreach (var item in items) {
                    // спрятать все rooms
                    item.EntitiesHiden(false);
                }
                THIS.sendChangedVisualState(new ChangedVisualState() {
                    Hidden = true,
                });
            }
        }
        void resetVisualOperations() {
            // Full reset: empties the record, then unhides, unrequires, resets colour and resets
            // transparency on the scene without recording any of it.
            visualOperationsClear();
            doVisualOperation(VisualOperationEnum.UnhideAll, default(Color32));
            doVisualOperation(VisualOperationEnum.UnrequireAll, default(Color32));
            doVisualOperation(VisualOperationEnum.ResetAllColor, default(Color32));
            doVisualOperation(VisualOperationEnum.ResetAllTransparency, default(Color32));
        }
        /// <summary>
        /// на случай если не установлена локальная гармония геометрии актуальности визуальных операций,
        /// то рекомендуется формировать сразу много визуальных операций, что бы не пользоваться
        /// этим методом часто
        /// </summary>
        public async Task<TreeModelResult> AddVisualOperationsAsync(List<VisualOperation> vops) {
            // Appends to the current record instead of replacing it. request_end sits in the
            // worker's finally, so it runs on failure too, and any exception is logged and
            // returned as UnexpectedError.
            request_start();
            var _batch = new BatchModeGuard(this, false);

            var res = await Task.Run(async () => {
                try {
                    await tryUpdateZonesAsync();
                    var res = await addVisualOperations(vops);
                    return res;
                }
                catch (System.Exception e) {
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });
            // A selection change is reported on every call, whatever the result.
            THIS.sendChangedVisualState(new ChangedVisualState() {
                Selection = true
            });

            _batch.Dispose();
            return res;
        }
        async Task<TreeModelResult> addVisualOperations(List<VisualOperation> vops, bool tryRemoveDublicates = true) {
            // Duplicate removal can be skipped by callers that already did it; operations
            // overridden by a later isolate are then marked ignored.
            if (tryRemoveDublicates)
                vops = removeDublicates(vops);

            makeIgnoreVisualOperations(vops, out var ignore_list);
            return await addVisualOperations(vops, ignore_list);
        }
        async Task<TreeModelResult> addVisualOperations(List<VisualOperation> vops, List<bool> ignore_list) {
            // Ignored operations are only recorded with their own selection and never executed,
            // and ignored None entries are dropped. For every other operation its selection
            // becomes current, is resolved into the scene when the link status is Ok, and the
            // operation is recorded and executed. A failed ChangeSelection clears the selection
            // and returns its result at once, leaving earlier operations applied.
            var count = vops.Count;
            var last_isolate = VisualOperationEnum.None;

            for (var i = 0; i < count; i++) {
                var vop = vops[i];

                if (ignore_list[i]) {
                    if (vop.Op != VisualOperationEnum.None)
                        addVisualOperation(vop.Selection, vop.Op, vop.Color);
                    continue;
                }

                if (!smartSelection.Empty)
                    unSelectedAll();

                // With any link status other than Ok, ChangeSelection is skipped but the selection
                // is still installed and the operation still runs.
                vop.Selection.ExecLinkFoundStatus = vop.Selection.CurrentLinkFoundStatus;
                if (vop.Selection.ExecLinkFoundStatus == Search.LinkFoundStatusEnum.Ok) {
                    var res = await ChangeSelection(vop.Selection);
                    if (res != TreeModelResult.OK) {
                        unSelectedAll();
                        return res;
                    }
                }

                smartSelection.internalSet(vop.Selection, true);

                smartSelectionChanged = true;

                InvalidSelectedStatesInInHierarchy();

                // If the last executed operation was not None the selection is cleared at the end;
                // a trailing None, such as the current search entry getVisualOperations appends,
                // leaves its selection active.
                last_isolate = vop.Op;
                if (vop.Op != VisualOperationEnum.None) {
                    addVisualOperation(vop.Op, vop.Color);
                    doVisualOperation(vop.Op, vop.Color);
                }
            }

            if (last_isolate != VisualOperationEnum.None)
                unSelectedAll();

            return TreeModelResult.OK;
        }

        public List<SceneBuilder.VisualOperation> RemoveIgnoredVisualOperations(List<VisualOperation> vops, bool forAppearSet) {
            // Keeps the operations not overridden by a later isolate, in order. With forAppearSet,
            // None entries are dropped; otherwise entries whose link status is not Ok are dropped.
            // Example: [Hide A, Isolate B, None C] with forAppearSet gives [Isolate B].
            var count = vops.Count;
            makeIgnoreVisualOperations(vops, out var ignore_list);
            var res = new List<VisualOperation>(count);
            for (var i = 0; i < count; i++) {
                if (!ignore_list[i]) {
                    var vop = vops[i];
                    if (forAppearSet) {
                        // для установки Appear set в Survey.cs, VisualOperationEnum.None - не вписываем
                        if (vop.Op == VisualOperationEnum.None)
                            continue;
                    } else {
                        if (vop.Selection.CurrentLinkFoundStatus != Search.LinkFoundStatusEnum.Ok)
                            continue;
                    }

                    res.Add(vop);
                }
            }
            return res;
        }
        public async Task<TreeModelResult> SetVisualOperationsAsync(List<VisualOperation> vops, TreeModelCancelToken? token = null, double timeout_sec = 0.0) {
            // Replaces the record with vops. The merge path resets only the categories that
            // differ. It needs zones not just updated, the stored links counter equal to the
            // current load/unload counter, and mergeVisualOperations returning true. Otherwise
            // everything is reset and replayed, and the links counter is stored only on OK.
            request_start(token, timeout_sec);

            var _batch = new BatchModeGuard(this, false);

            // A selection change is reported only if this counter moved during the call.
            var changedBackup = _smartSelectionChangedCounter;

            var res = await Task.Run(async () => {
                try {
                    var hasUpdatedZones = await tryUpdateZonesAsync();

                    vops = removeDublicates(vops);

                    // smart
                    if (!hasUpdatedZones && visualOperations_linksLoadUnloadCounter == SceneBuilder.loadUnloadCounter && mergeVisualOperations(vops, out var ignore_list)) {
                        return await addVisualOperations(vops, ignore_list);
                    }

                    // not smart
                    resetVisualOperations();
                    if (!smartSelection.Empty)
                        unSelectedAll();
                    // False because duplicates were already removed above.
                    var res = await addVisualOperations(vops, false);
                    if (res == TreeModelResult.OK)
                        visualOperations_linksLoadUnloadCounter = SceneBuilder.loadUnloadCounter;
                    return res;
                }
                catch (System.Exception e) {
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });

            if (changedBackup != _smartSelectionChangedCounter)
                THIS.sendChangedVisualState(new ChangedVisualState() {
                    Selection = true
                });

            _batch.Dispose();
            return res;
        }
        /// <summary>
        /// вернуть кеш с последними визуальными операциями
        /// без кеширования тяжелых данных
        /// </summary>
        public List<SceneBuilder.VisualOperation> GetVisualOperations() {
            // Blocks until the main thread is not busy before copying the record.
            WaitUnBusyMainThread();
            return getVisualOperations();
        }
        private List<SceneBuilder.VisualOperation> getVisualOperations() {
            // One extra slot for the trailing None entry holding a clone of the current selection.
            var res = new List<SceneBuilder.VisualOperation>(visualOperations.Count + 1);
            foreach (var item in visualOperations)
                res.Add(item);
            res.Add(VisualOperation.CreateNone(smartSelection.Clone())); // последний item представляет текущий поиск (Search) 
            return res;
        }
        /// <summary>
        /// возвращает клон smartSelection
        /// </summary>
        public SmartSelection GetCurrentSelection() {
            WaitUnBusyMainThread();
            return getCurrentSelection();
        }
        private SmartSelection getCurrentSelection() {
            return smartSelection.Clone();
        }

        /// <summary>
        /// выполнить визуальную операцию с типом op и со вспомогательными данными color
        /// </summary>
        public async Task<TreeModelResult> DoVisualOperation(VisualOperationEnum op, Color32 color, TreeModelCancelToken? token = null, double timeout_sec = 0.0) {
            // Runs one operation on the scene without recording it; None returns OK at once.
            // UnhideAll and ShowAll run on a worker under a batch guard when zones need updating,
            // so zones are updated first; every other case waits for the main thread and runs
            // inline. Both paths run inside a CollectChangedVisualState scope and end with a
            // render refresh.
            void invokeVisualOperation() {
                doVisualOperation(op, color);
            }

            if (op == VisualOperationEnum.None)
                return TreeModelResult.OK;

            if ((op == VisualOperationEnum.UnhideAll || op == VisualOperationEnum.ShowAll) && THIS.IsRequiresUpdateZones) {
                request_start(token, timeout_sec);
                var _batch = new BatchModeGuard(this, false);
                var task = Task.Run(async () => {
                    try {
                        await tryUpdateZonesAsync();
                        using (new CollectChangedVisualState(false)) {
                            invokeVisualOperation();
                        }
                        return TreeModelResult.OK;
                    }
                    catch (System.Exception e) {
                        Log.Write(e.ToString());
                        return TreeModelResult.UnexpectedError;
                    }
                    finally {
                        request_end();
                    }
                });
                await task;
                _batch.Dispose();
            }
            else {
                WaitUnBusyMainThread();
                using (new CollectChangedVisualState(false)) {
                    invokeVisualOperation();
                }
            }

            // Colour and transparency operations, and their resets, give false.
            var need_render = op == VisualOperationEnum.Hide
                || op == VisualOperationEnum.Unhide
                || op == VisualOperationEnum.Isolate
                || op == VisualOperationEnum.IsolateInTransparency
                || op == VisualOperationEnum.UnhideAll
                || op == VisualOperationEnum.Require
                || op == VisualOperationEnum.Unrequire
                || op == VisualOperationEnum.UnrequireAll
                || op == VisualOperationEnum.ShowAll;

            RefreshRender(need_render);
            return TreeModelResult.OK;
        }
        void makeIgnoreVisualOperations(List<VisualOperation> vops, out List<bool> ignore_list) {
            // Marks as ignored each earlier Hide, Unhide, UnhideAll, Transparent, Isolate or
            // IsolateInTransparency once an isolate follows it; colour and require operations stay
            // active, and the last isolate is never marked. Example: [Hide A, Color B, Isolate C,
            // Transparent D] gives [true, false, false, false].
            var count = vops.Count;
            ignore_list = new List<bool>(count);
            for (var i = 0; i < count; i++)
                ignore_list.Add(false);

            for (var i = 0; i < count; i++) {
                var op = vops[i].Op;
                if (op == VisualOperationEnum.Isolate || op == VisualOperationEnum.IsolateInTransparency) { // найден op1
                    for (var j = 0; j < i; j++) {
                        var m = vops[j].Op;
                        if (m == VisualOperationEnum.Hide || m == VisualOperationEnum.Unhide || m == VisualOperationEnum.UnhideAll ||
                            m == VisualOperationEnum.Transparent || m == VisualOperationEnum.Isolate || m == VisualOperationEnum.IsolateInTransparency) // op0
                            ignore_list[j] = true;
                    }
                }
            }
        }

        // удаляет из кеша операции, которые перекрывает add_op; true - add_op нужно добавить в кеш
        bool removeNotRelevantVisualOperationsAndCheckAdd(VisualOperationEnum add_op) {
            // Reset-all operations return false and are never recorded, except
            // ResetAllTransparency, which is kept while an IsolateInTransparency remains. A new
            // isolate replaces earlier isolates, and other operations are appended. Example: with
            // [Hide A, Color B, Isolate C], UnhideAll leaves [Color B].
            switch (add_op) {
                case VisualOperationEnum.UnhideAll:
                    visualOperations.RemoveAll(item => item.Op == VisualOperationEnum.Hide
                        || item.Op == VisualOperationEnum.Unhide
                        || item.Op == VisualOperationEnum.UnhideAll
                        || item.Op == VisualOperationEnum.Isolate);
                    return false;
                case VisualOperationEnum.Isolate:
                case VisualOperationEnum.IsolateInTransparency:
                    visualOperations.RemoveAll(item => item.Op == VisualOperationEnum.Isolate
                        || item.Op == VisualOperationEnum.IsolateInTransparency);
                    return true;
                case VisualOperationEnum.UnrequireAll:
                    visualOperations.RemoveAll(item => item.Op == VisualOperationEnum.Require
                        || item.Op == VisualOperationEnum.Unrequire
                        || item.Op == VisualOperationEnum.UnrequireAll);
                    return false;
                case VisualOperationEnum.ResetAllColor:
                    visualOperations.RemoveAll(item => item.Op == VisualOperationEnum.Color
                        || item.Op == VisualOperationEnum.ResetColor
                        || item.Op == VisualOperationEnum.ResetAllColor);
                    return false;
                case VisualOperationEnum.ResetAllTransparency:
                    visualOperations.RemoveAll(item => item.Op == VisualOperationEnum.Transparent
                        || item.Op == VisualOperationEnum.ResetTransparency
                        || item.Op == VisualOperationEnum.ResetAllTransparency);
                    return visualOperations.Exists(item => item.Op == VisualOperationEnum.IsolateInTransparency);
                case VisualOperationEnum.ShowAll:
                    visualOperations.RemoveAll(item => item.Op == VisualOperationEnum.Hide
                        || item.Op == VisualOperationEnum.Unhide
                        || item.Op == VisualOperationEnum.UnhideAll
                        || item.Op == VisualOperationEnum.Transparent
                        || item.Op == VisualOperationEnum.Isolate
                        || item.Op == VisualOperationEnum.IsolateInTransparency);
                    return false;
                default:
                    return true;
            }
        }
        void addVisualOperation(VisualOperationEnum op, Color32 color) {
            // Reset-all and ShowAll operations store a selection with no conditions; the others
            // store a clone of the current selection, so later selection changes do not alter the
            // record.
            if (!removeNotRelevantVisualOperationsAndCheckAdd(op))
                return;

            SmartSelection selection;
            if (op == VisualOperationEnum.ResetAllColor
                || op == VisualOperationEnum.ResetAllTransparency
                || op == VisualOperationEnum.ShowAll
                || op == VisualOperationEnum.UnhideAll
                || op == VisualOperationEnum.UnrequireAll)
                selection = new SmartSelection(default(Search.SmartSelectionCondition.ModeEnum), new List<Search.Condition>());
            else
                selection = smartSelection.Clone();

            visualOperations.Add(VisualOperation.UnsafeCreate(op, selection, color));
        }
        void addVisualOperation(SmartSelection smartSelection, VisualOperationEnum op, Color32 color) {
            // Used for ignored operations: records the given selection as is and leaves the
            // current selection untouched.
            if (removeNotRelevantVisualOperationsAndCheckAdd(op))
                visualOperations.Add(VisualOperation.UnsafeCreate(op, smartSelection, color));
        }

        void updateObjectsAllHideRequireSelect() {
            foreach (var item in items) {
                item.updateObjectsAllHideRequireSelect();
            }
        }
        void doVisualOperation(VisualOperationEnum op, Color32 color) {
            // Applies op to every item and reports which aspects changed. Isolate, transparency,
            // colour and their per-selection resets first rebuild selected states via
            // MakeSelectedStatesInInHierarchy; Hide, Unhide, Require and Unrequire do not. None
            // and any unlisted value do nothing.
            switch (op) {
                case VisualOperationEnum.Hide:
                    // скрыть все entity объекты, все sync объекты
                    foreach (var item in items)
                        item.EntitiesSelectedHide(false);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Hidden = true,
                    });
                    break;
                case VisualOperationEnum.Unhide:
                    // раскрыть все entity объекты, все sync объекты
                    foreach (var item in items)
                        item.EntitiesSelectedUnhide(false);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Hidden = true,
                    });
                    break;
                case VisualOperationEnum.Isolate:
                    MakeSelectedStatesInInHierarchy();
                    foreach (var item in items)
                        item.EntitiesSelectedIsolate(false);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Hidden = true,
                        Transparency = true,
                    });
                    break;
                case VisualOperationEnum.IsolateInTransparency:
                    MakeSelectedStatesInInHierarchy();
                    foreach (var item in items)
                        item.EntitiesSelectedIsolateInTransparency(color);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Hidden = true,
                        Transparency = true,
                    });
                    break;
                case VisualOperationEnum.Transparent:
                    MakeSelectedStatesInInHierarchy();
                    foreach (var item in items)
                        item.EntitiesSelectedTransparent(color);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Transparency = true,
                    });
                    break;
                case VisualOperationEnum.ResetTransparency:
                    MakeSelectedStatesInInHierarchy();
                    foreach (var item in items)
                        item.EntitiesSelectedResetTransparency();
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Transparency = true,
                    });
                    break;
                case VisualOperationEnum.ResetAllTransparency:
                    foreach (var item in items)
                        item.EntitiesResetTransparency();
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Transparency = true,
                    });
                    break;
                case VisualOperationEnum.UnhideAll:
                    foreach (var item in items)
                        item.EntitiesUnhideAll();
                    // Rooms, spaces, areas and zones are hidden again right after the general
                    // unhide.
                    HideRoomsAndOther();
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Hidden = true,
                    });
                    break;
                case VisualOperationEnum.ShowAll:
                    foreach (var item in items)
                        item.EntitiesShowAll();
                    HideRoomsAndOther();
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Hidden = true,
                        Transparency = true,
                    });
                    break;

                case VisualOperationEnum.Color:
                    // перекрасить все entity объекты, все sync объекты
                    MakeSelectedStatesInInHierarchy();
                    foreach (var item in items)
                        item.EntitiesSelectedColor(color);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Color = true,
                    });
                    break;
                case VisualOperationEnum.ResetColor:
                    // вернуть все entity объекты, все sync объекты в исходное состояние
                    MakeSelectedStatesInInHierarchy();
                    foreach (var item in items)
                        item.EntitiesSelectedResetColor();
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Color = true,
                    });
                    break;
                case VisualOperationEnum.ResetAllColor:
                    foreach (var item in items)
                        item.EntitiesResetColor();
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Color = true,
                    });
                    break;

                case VisualOperationEnum.Require:
                    foreach (var item in items)
                        item.EntitiesSelectedRequire(false);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Require = true,
                    });
                    break;
                case VisualOperationEnum.Unrequire:
                    foreach (var item in items)
                        item.EntitiesSelectedUnrequire(false);
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Require = true,
                    });
                    break;
                case VisualOperationEnum.UnrequireAll:
                    foreach (var item in items)
                        item.EntitiesUnrequireAll();
                    THIS.sendChangedVisualState(new ChangedVisualState() {
                        Require = true,
                    });
                    break;
            }
        }

        void incClashesRevision() {
            // Moves the revision one step further negative; 0 or 5 become -1 and -3 becomes -4, so
            // the value is negative after every call.
            var newId = clashesRevision - 1;
            if (newId >= 0)
                newId = -1;
            clashesRevision = newId;
        }
        Task<TreeModelResult> ITreeModelSwitchback.RestoreClashGroupEntities(Marker clashData) {
            // The RClash form is preferred when present; its restore does nothing and returns OK.
            if (clashData.rclash != null)
                return restoreClashGroupEntitiesAsync(clashData.rclash);
            return restoreClashGroupEntitiesAsync(clashData.clash);
        }
        Task<TreeModelResult> restoreClashGroupEntitiesAsync(Marker.RClash clashGroup) {
            return Task.FromResult(TreeModelResult.OK);
        }
        async Task<TreeModelResult> restoreClashGroupEntitiesAsync(Marker.Clash clashGroup) {
            // Skips the worker when this group was already restored since the last load or unload.
            if (clashGroup.cacheRevision == SceneBuilder.loadUnloadCounter)
                return TreeModelResult.OK;

            request_start();
            return await Task.Run(() => {
                try {
                    return restoreClashGroupEntities(clashGroup);
                }
                catch (System.Exception e) {
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });
        }
        TreeModelResult restoreClashGroupEntities(Marker.Clash clash_group) {
            if (clash_group.cacheRevision == SceneBuilder.loadUnloadCounter)
                return TreeModelResult.OK;

            var tasks = new List<Task>();
            // One task per DBConnection factory, all sharing clash_group; a user cancel stops new
            // launches, but started tasks are still awaited.
            foreach (var item in entitiesFactories) { // параллельно запросит ID сущностей
                if (userCancelState.request)
                    break;
                if (item != null) {
                    if (item is DBConnection dbc) {
                        tasks.Add(Task.Factory.StartNew((_dbc) => {
                            (_dbc as DBConnection)!.RestoreClashGroupEntities(clash_group);
                        }, item));
                    }
                }
            }

            Task.WaitAll(tasks.ToArray());
            // On cancel the revision is not stamped, so the next call restores again.
            if (userCancelState.request)
                return TreeModelResult.UserCancel;

            clash_group.cacheRevision = SceneBuilder.loadUnloadCounter;
            return TreeModelResult.OK;
        }
    }
}
