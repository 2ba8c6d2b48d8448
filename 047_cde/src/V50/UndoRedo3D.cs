/*
 * Keeps an undo/redo history of the 3D view as a list of Change entries, with a cursor
 * (currentIndex) on the entry that matches what is on screen. Scene events and a per-frame camera
 * check are turned into IChangeData requests. While any Accumulator is open these requests are
 * buffered, and LateTick reopens one every frame; when the last one closes they become a single
 * Change. Most parts of a Change are snapshots of the current camera, section cut, selection and
 * visual operations, while link reloads and unit transforms carry both their before and after
 * data. Undo rebuilds the earlier state from the nearest earlier snapshots and Redo replays the
 * next entry, both inside an ignore scope so their effects are not recorded again. Camera-only
 * entries are inserted beside the cursor without dropping redo entries, any other entry discards
 * redo first, and the oldest entries are trimmed once a memory estimate passes a
 * platform-dependent budget.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using static SceneBuilder;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using static ralveto.Utils;
using amazon.lib;
using ralveto;
using aux;
using Vector3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;

namespace V50
{
    public class UndoRedo3D
    {
        /// <summary>
        /// Kinds of part a Change can hold. CreateChange and TakeChangePartFromAnother keep at most
        /// one part of each kind in an entry.
        /// </summary>
        private enum ChangeType
        {
            CAMERA = 1,
            SECTION_CUT = 2,
            SELECTION = 3,
            VISUAL_OPS = 4,
            LINKS_RELOAD = 5,
            SCENE_TRANSFORM = 6,
        }

        /// <summary>
        /// Filled once in the constructor, then walked by CreateChange to build parts and by
        /// ClearUndoList to carry snapshots forward.
        /// </summary>
        private IEnumerable<ChangeType> allChangeTypes;
        /// <summary>
        /// Number of open ignore scopes from GetIgnoreChangesDisposable. While it is above zero,
        /// the Notify and Handle methods record nothing, so scopes can nest.
        /// </summary>
        private int ignoreCounter;
        /// <summary>
        /// Set while a camera part is being applied, so the fly animation it starts is not recorded
        /// by Tick or NotifyCameraChanged. Tick clears it once the fly coroutine has stopped.
        /// </summary>
        private bool ignoreSingleCameraChanges;
        /// <summary>
        /// Number of open Accumulators. While it is above zero, new change data is buffered in
        /// accumulatedChanges instead of becoming its own entry.
        /// </summary>
        private int accumulateCounter;
        
        /// <summary>
        /// Seconds that must pass since the last recorded camera entry before TickCameraChanges
        /// records another one.
        /// </summary>
        private const float CAMERA_RECORD_TIME = 5f;
        /// <summary>
        /// Squared distance, so the camera must also move more than 20 units (20 × 20 = 400) for a
        /// timed record.
        /// </summary>
        private const float CAMERA_RECORD_DISTANCE_SQR = 400f;
        /// <summary>
        /// Minimum number of entries that memory trimming must leave, on tablet and on standalone.
        /// </summary>
        private const int MIN_HISTORY_LENGTH_TABLET = 2;
        private const int MIN_HISTORY_LENGTH_STANDALONE = 4;
        /// <summary>
        /// Fixed cost added to every Change in TotalMemoryTaken, whatever its parts report.
        /// </summary>
        private const int ANY_HISTORY_MEMORY_TAKEN = 1000;
        /// <summary>
        /// Memory budgets for the whole history. Trimming starts when the summed TotalMemoryTaken
        /// of all entries exceeds the budget.
        /// </summary>
        private const int ALLOWED_MEMORY_TAKEN_TABLET = 200000;
        private const int ALLOWED_MEMORY_TAKEN_STANDALONE = 7000000;
        
        /// <summary>
        /// Chosen in the constructor from the standalone flag and fixed for the life of the
        /// instance.
        /// </summary>
        private readonly int ALLOWED_MEMORY_TAKEN;
        private readonly int MIN_HISTORY_LENGTH;

        /// <summary>
        /// Ordered from oldest to newest. Undo never goes below index 0, so that entry serves as
        /// the baseline state.
        /// </summary>
        private List<Change> changes = new List<Change>();
        /// <summary>
        /// Index of the entry matching the current state; -1 means the history is empty.
        /// </summary>
        private int currentIndex = -1;
        /// <summary>
        /// Change data buffered while accumulateCounter is above zero. It is turned into one entry
        /// when the last Accumulator is disposed.
        /// </summary>
        private List<IChangeData> accumulatedChanges = new List<IChangeData>();
        /// <summary>
        /// Starts as a default struct with no owner, so the first Dispose in LateTick does nothing.
        /// </summary>
        private Accumulator tickAccumulator;
        
        private EventedProperty<bool> _canUndo = new EventedProperty<bool>();
        private EventedProperty<bool> _canRedo = new EventedProperty<bool>();
        
        public static UndoRedo3D Instance => LSingleton<UndoRedo3D>.Instance;
        /// <summary>
        /// Null while there is no SceneBuilder; the part factories and SelectionChange.Apply allow
        /// for that.
        /// </summary>
        private static ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;


        public UndoRedo3D()
        {
            // Standalone builds get a larger memory budget and a longer minimum history than
            // tablets.
            ALLOWED_MEMORY_TAKEN = RuntimePropertiesShared.IsStandalone.Value ? ALLOWED_MEMORY_TAKEN_STANDALONE : ALLOWED_MEMORY_TAKEN_TABLET;
            MIN_HISTORY_LENGTH = RuntimePropertiesShared.IsStandalone.Value ? MIN_HISTORY_LENGTH_STANDALONE : MIN_HISTORY_LENGTH_TABLET;
            // The order of these values sets the order in which CreateChange adds parts to an
            // entry, and so the order in which they are applied.
            this.allChangeTypes = aux.EnumUtil.GetValues<ChangeType>();
            // Loading a scene or unloading a project wipes the history, because its entries refer
            // to scene state that no longer applies.
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            // Visual and selection changes, and clipping changes that are not map clipping, feed
            // the history through these handlers.
            SceneBuilder.OnChangedVisualState += HandleChangedVisualState;
            SceneLoader.Instance.SceneLoaded += Instance_SceneLoaded;
            SceneBuilder.ClippingModeChanged += SceneBuilder2_ClippingModeChanged;
            // Publishes false for both flags at start, since the list is empty and the cursor is
            // -1.
            RefreshCanUndoRedo();
        }

        public static Accumulator AccumulateChangesS()
        {
            return Instance.AccumulateChanges();
        }

        /// <summary>
        /// Gives the state to restore when Undo finds no earlier entry of a snapshot type. Camera
        /// keeps the current view, while section cut, selection and visual ops get empty parts.
        /// Undo only calls this for types whose HasBothChangeStates is false, so the null results
        /// for LINKS_RELOAD and SCENE_TRANSFORM are not reached from there.
        /// </summary>
        private IChangePart GetFakeResetChange(ChangeType changeType)
        {
            switch (changeType) {
                case ChangeType.CAMERA:
                    return CameraChange.CreateCurrent();
                case ChangeType.SECTION_CUT:
                    return new SectionCutChange(null);
                case ChangeType.SELECTION:
                    return new SelectionChange(null, 0);
                case ChangeType.VISUAL_OPS:
                    return new VisualChange(null, 0);
                case ChangeType.LINKS_RELOAD:
                    return null;
                case ChangeType.SCENE_TRANSFORM:
                    return null;
                default:
                    Debug.LogError($"Exception: unexpected type: {changeType}");
                    return null;
            }
        }

        /// <summary>
        /// True for kinds whose part holds both the before and the after data and can undo itself.
        /// False for snapshot kinds, which undo by applying an older snapshot instead.
        /// </summary>
        private bool HasBothChangeStates(ChangeType changeType)
        {
            switch (changeType) {
                case ChangeType.CAMERA:
                    return false;
                case ChangeType.SECTION_CUT:
                    return false;
                case ChangeType.SELECTION:
                    return false;
                case ChangeType.VISUAL_OPS:
                    return false;
                case ChangeType.LINKS_RELOAD:
                    return true;
                case ChangeType.SCENE_TRANSFORM:
                    return true;
                default:
                    Debug.LogError($"Exception: unexpected type: {changeType}");
                    return false;
            }
        }

        private bool IgnoreChanges => ignoreCounter > 0;
        
        public IGetEventedProperty<bool> CanUndo => _canUndo;
        
        public IGetEventedProperty<bool> CanRedo => _canRedo;
        
        /// <summary>
        /// Undo needs a cursor of at least 1, because entry 0 has nothing before it. Redo needs a
        /// later entry. Example: with 3 entries and the cursor at 2, CanUndo is true and CanRedo is
        /// false.
        /// </summary>
        private void RefreshCanUndoRedo()
        {
            _canUndo.Value = currentIndex >= 1 && currentIndex < changes.Count;
            _canRedo.Value = currentIndex >= 0 && currentIndex < changes.Count - 1;
        }

        #region undo - redo
        /// <summary>
        /// Rebuilds the state before the current entry and applies it, moving the cursor back by
        /// one.
        /// </summary>
        public async Task Undo_WithBlockUI()
        {
            // Runs before the range check, so a far-off camera position can be saved as a redo
            // entry even when no undo follows.
            SaveCurrentCameraPosInRedoIfNoNearUndoRedoCameraPositions();
            if (currentIndex >= 1 && currentIndex < changes.Count) {
                var currentChange = this.changes[currentIndex];
                var undoChangeParts = new List<IChangePart>();
                // Only the kinds present in the current entry are restored; other kinds already
                // match the earlier state.
                foreach (ChangeType changeType in currentChange.GetChangeTypes()) {
                    if (HasBothChangeStates(changeType)) {
                        undoChangeParts.Add(currentChange.GetChangePartByType(changeType));
                    } else {
                        // Searches backward from currentIndex - 1 down to 0 for the newest earlier
                        // snapshot of this kind.
                        int index = changes.FindLastIndex(currentIndex - 1, (change) => change.HasFlag(changeType));
                        if (index >= 0) {
                            undoChangeParts.Add(changes[index].GetChangePartByType(changeType));
                        } else {
                            IChangePart resetChange = GetFakeResetChange(changeType);
                            if (resetChange != null) {
                                undoChangeParts.Add(resetChange);
                            }
                        }
                    }
                }
                // The cursor moves before the await, and the flags are refreshed at once, so a
                // second call during the await acts on the new position.
                currentIndex -= 1;
                RefreshCanUndoRedo();
                // Changes caused by applying the parts fire the usual notifications; the ignore
                // scope keeps them out of the history.
                using (GetIgnoreChangesDisposable()) {
                    await Apply_WithBlockUI(undoChangeParts, true);
                }
                RefreshCanUndoRedo();
            }
        }
        
        /// <summary>
        /// Inserts a camera-only entry right after the cursor without moving it, so the next Redo
        /// can return to this view. This only happens when the camera is at least 20 units away
        /// from both the last camera entry at or before the cursor and the next camera entry after
        /// it.
        /// </summary>
        void SaveCurrentCameraPosInRedoIfNoNearUndoRedoCameraPositions() {
            bool nearToLastUndoCamPos = false;
            bool nearToNextUndoCamPos = false;
            CameraChange lastCam = GetLastCameraChange(out float lastCamTime);
            if (lastCam != null) {
                Vector3 difflastCam = lastCam.pos - CameraChange.CurrentPosition();
                nearToLastUndoCamPos = difflastCam.magnitude < 20;
            }
            CameraChange nextCam = GetNextCameraChange();
            if (nextCam != null) {
                Vector3 differenceNextCam = nextCam.pos - CameraChange.CurrentPosition();
                nearToNextUndoCamPos = differenceNextCam.magnitude < 20;
            }
            if (!nearToLastUndoCamPos && !nearToNextUndoCamPos) {
                // CreateChange takes the camera snapshot now, before Undo moves the camera.
                var change = CreateChange(new List<IChangeData>() { new ChangeDataCamera() });
                int insertIndex = currentIndex + 1;
                if (insertIndex >= 0 && insertIndex <= changes.Count) {
                    changes.Insert(insertIndex, change);
                }
            }
        }

        /// <summary>
        /// Applies every part of the entry after the cursor with undo set to false, then advances
        /// the cursor.
        /// </summary>
        public async Task Redo_WithBlockUI()
        {
            if (currentIndex >= 0 && currentIndex < changes.Count - 1) {
                var index = currentIndex + 1;
                // Uses a copy because ApplyVisualAndSelectionTogether removes parts from the list
                // it receives, and the stored entry must stay whole.
                var changeParts = changes[index].GetChangePartsCopy();
                currentIndex += 1;
                RefreshCanUndoRedo();
                using (GetIgnoreChangesDisposable()) {
                    await Apply_WithBlockUI(changeParts, false);
                }
                RefreshCanUndoRedo();
            }
        }
        #endregion

        /// <summary>
        /// With ignoreIfCloseToLastPosition set, the camera is recorded only if it is more than 10
        /// units from the last recorded camera, or if there is none. Otherwise it is always
        /// recorded, unless changes are ignored or a camera part is being applied.
        /// </summary>
        public void NotifyCameraChanged(bool ignoreIfCloseToLastPosition = false)
        {
            if (!IgnoreChanges && !ignoreSingleCameraChanges) {
                bool changed = false;
                if (!ignoreIfCloseToLastPosition) {
                    changed = true;
                } else {
                    changed = false;
                    var camera = GetLastCameraChange(out float lastSaveTime);
                    if (camera != null) {
                        Vector3 diff = UndoRedo3D.CameraChange.CurrentPosition() - camera.pos;
                        if (diff.magnitude > 10) {
                            changed = true;
                        }
                    } else {
                        changed = true;
                    }
                }
            
                if (changed) {
                    AccumulateOrAddNewChange(new ChangeDataCamera());
                }
            }
        }

        /// <summary>
        /// Both sets are passed to the part; LinksChange.Apply reloads the first on undo and the
        /// second on redo.
        /// </summary>
        public void NotifyLinksReload(HashSet<EntityID> current, HashSet<EntityID> willBe)
        {
            if (!IgnoreChanges) {
                AccumulateOrAddNewChange(new ChangeDataLinksReload(current, willBe));
            }
        }

        /// <summary>
        /// Each tuple carries two transforms for one entity, and SceneTransformChange.Apply picks
        /// one of them depending on undo.
        /// </summary>
        public void NotifyGonnaChangeTrasform(IEnumerable<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)> cadChanges)
        {
            if (!IgnoreChanges) {
                AccumulateOrAddNewChange(new ChangeDataSceneTransform(cadChanges));
            }
        }

        public void NotifySectionCutChanged()
        {
            HandleSectionCutChanged();
        }

        /// <summary>
        /// Closes the frame's Accumulator and opens a new one, so everything recorded between two
        /// LateTick calls becomes a single entry when no outer Accumulator is open.
        /// </summary>
        public void LateTick()
        {
            tickAccumulator.Dispose();
            tickAccumulator = AccumulateChanges();
        }

        public void Tick()
        {
            TickCameraChanges();
            // The flag is cleared only after the fly coroutine has finished, so positions passed
            // through during the flight are never recorded.
            if (ignoreSingleCameraChanges && !LSingleton<FlyCameraShared>.Instance.IsFlyCoroutineRunning) {
                ignoreSingleCameraChanges = false;
            }
        }
        
        private void Instance_SceneLoaded()
        {
            Clear();
        }

        private void HandleProjectUnloading(ralveto.Project arg1, bool arg2)
        {
            Clear();
        }
        
        /// <summary>
        /// Records the camera when no camera entry exists at or before the cursor. Otherwise it
        /// records only when both limits are passed. Example: 6 s after the last camera entry, with
        /// a move of 25 units (sqr 625 &gt; 400), it records; with a move of 15 units (225) it does
        /// not.
        /// </summary>
        private void TickCameraChanges()
        {
            if (!IgnoreChanges && !ignoreSingleCameraChanges && SceneBuilder.Instance != null) {
                var camera = GetLastCameraChange(out float lastSaveTime);
                bool changed = false;
                if (camera != null) {
                    Vector3 currentPos = aux.UnityHelpersShared.CameraTransform.position;
                    float delta = Time.time - lastSaveTime;
                    float diffeSqr = (camera.pos - currentPos).sqrMagnitude;
                    changed = delta > CAMERA_RECORD_TIME && diffeSqr > CAMERA_RECORD_DISTANCE_SQR;
                } else {
                    changed = true;
                }
            
                if (changed) {
                    AccumulateOrAddNewChange(new ChangeDataCamera());
                }
            }
        }
        
        /// <summary>
        /// Searches forward from the entry after the cursor. It returns null when the cursor is on
        /// the last entry or no later entry holds a camera part.
        /// </summary>
        private CameraChange GetNextCameraChange()
        {
            CameraChange cameraChange = null;
            int indexToFind = currentIndex + 1;
            if (changes.IsIndexInRange(indexToFind)) {
                int foundIndex = changes.FindIndex(indexToFind, (change) => change.HasFlag(ChangeType.CAMERA));
                if (foundIndex >= 0) {
                    cameraChange = changes[foundIndex].GetChangePartByType(ChangeType.CAMERA) as CameraChange;
                }
            }
            return cameraChange;
        }

        /// <summary>
        /// Searches backward from the cursor itself. It returns null and a time of 0 when the list
        /// is empty or no entry holds a camera part; the time is that entry's Time.time.
        /// </summary>
        private CameraChange GetLastCameraChange(out float time)
        {
            CameraChange cameraChange = null;
            time = 0;
            if (changes.IsIndexInRange(currentIndex)) {
                int foundChangeIndex = changes.FindLastIndex(currentIndex, (change) => change.HasFlag(ChangeType.CAMERA));
                if (foundChangeIndex >= 0) {
                    cameraChange = changes[foundChangeIndex].GetChangePartByType(ChangeType.CAMERA) as CameraChange;
                    time = changes[foundChangeIndex].time;
                }
            }
            return cameraChange;
        }
        
        private void SceneBuilder2_ClippingModeChanged(bool byMapClipping)
        {
            // Clipping changes caused by map clipping are not recorded.
            if (!byMapClipping) {
                HandleSectionCutChanged();
            }
        }

        private void HandleSectionCutChanged()
        {
            if (!IgnoreChanges) {
                // A section cut entry also stores the camera, so undoing it restores the view it
                // was made from.
                List<IChangeData> changesData = new List<IChangeData>() { new ChangeDataCamera(), new ChangeDataSectionCut() };
                AccumulateOrAddNewChange(changesData);
            }
        }
        
        private void HandleChangedVisualState(SceneBuilder.ChangedVisualState visualChange)
        {
            if (!IgnoreChanges) {
                var changesData = ExtractChanges(visualChange);
                AccumulateOrAddNewChange(changesData);
            }
        }
        
        /// <summary>
        /// Every returned scope must be disposed exactly once; each Dispose lowers the counter by
        /// one.
        /// </summary>
        public IDisposable GetIgnoreChangesDisposable()
        {
            var disposeble = new ActionDisposer(IgnoreDisposed);
            ignoreCounter += 1;
            return disposeble;
        }
        
        private void IgnoreDisposed()
        {
            ignoreCounter -= 1;
        }
        
        /// <summary>
        /// Callers must dispose the result. Data gathered while any Accumulator is open becomes one
        /// entry when the count returns to zero.
        /// </summary>
        public Accumulator AccumulateChanges()
        {
            var acc = new Accumulator(this);
            accumulateCounter += 1;
            return acc;
        }
        
        private void AccumulatorDisposed()
        {
            accumulateCounter -= 1;
            // An extra Dispose from a copied Accumulator could drive the count below zero; it is
            // reset to 0 and then flushes.
            if (accumulateCounter < 0) {
                Debug.LogError("UndoRedo unexpected accumulateCounter");
                accumulateCounter = 0;
            }
            if (accumulateCounter == 0) {
                AddAccumulatedChanges();
            }
        }
        
        private void AccumulateChanges(List<IChangeData> changesData)
        {
            accumulatedChanges.AddRange(changesData);
        }
        
        private void AddAccumulatedChanges()
        {
            // Without a tree model, the buffered data is thrown away instead of being turned into
            // entries.
            if (SceneBuilder.Instance?.TreeModel == null) {
                accumulatedChanges.Clear();
                return;
            }
            if (accumulatedChanges.Count > 0) {
                // Copies and clears the buffer before building the entry, so the entry is built
                // from a separate list and the buffer is empty for new data.
                var all = new List<IChangeData>(accumulatedChanges);
                accumulatedChanges.Clear();
                AddNewChange(all);
            }
        }
        
        /// <summary>
        /// Color, hidden, require and transparency all map to one visual snapshot. Any recorded
        /// visual or selection change also snapshots the camera and section cut, so undo restores
        /// the view as well.
        /// </summary>
        private List<IChangeData> ExtractChanges(SceneBuilder.ChangedVisualState visualChange)
        {
            List<IChangeData> changesData = new List<IChangeData>();
            bool hasVisualChange = visualChange.Color || visualChange.Hidden || visualChange.Require || visualChange.Transparency;
            if (hasVisualChange) {
                changesData.Add(new ChangeDataVisual());
            }
            if (visualChange.Selection) {
                changesData.Add(new ChangeDataSelection());
            }
            if (changesData.Count > 0) {
                changesData.Add(new ChangeDataCamera());
                changesData.Add(new ChangeDataSectionCut());
            }
            return changesData;
        }

        private void AccumulateOrAddNewChange(IChangeData changesData)
        {
            AccumulateOrAddNewChange(new List<IChangeData>() { changesData });
        }

        /// <summary>
        /// Buffers the data while an Accumulator is open; otherwise it becomes a new entry at once.
        /// </summary>
        private void AccumulateOrAddNewChange(List<IChangeData> changesData)
        {
            if (accumulateCounter > 0) {
                AccumulateChanges(changesData);
            } else {
                AddNewChange(changesData);
            }
        }

        private void AddNewChange(List<IChangeData> changesData)
        {
            if (changesData?.Count > 0) {
                var change = CreateChange(changesData);
                AddNewChange(change);
            }
        }
        
        /// <summary>
        /// A camera-only entry goes in after the cursor and keeps the redo entries. Any other entry
        /// first drops the redo entries, then is appended and becomes current.
        /// </summary>
        private void AddNewChange(Change change)
        {
            if (change != null) {
                if (change.IsSingleCameraChange()) {
                    InsertChangeInUndo(change);
                    ClearHistoryByMemoryLimit();
                } else {
                    ClearRedo();
                    StoreChangeInUndo(change);
                }
                ClearHistoryByMemoryLimit();
            }
        }
        
        /// <summary>
        /// Builds at most one part per kind, from the last data of that kind; earlier duplicates
        /// are skipped. Parts take their snapshots here, not when the data was queued. Returns null
        /// if nothing matched.
        /// </summary>
        private Change CreateChange(List<IChangeData> changesData)
        {
            Change change = null;
            foreach (var changeType in allChangeTypes) {
                var states = changesData.FindLast((ch) => ch.changeType == changeType);
                if (states != null) {
                    if (change == null) {
                        change = new Change(Time.time);
                    }
                    FillChange(change, states);
                }
            }
            return change;
        }

        /// <summary>
        /// The entries after the new one stay as redo steps, shifted one place to the right.
        /// </summary>
        private void InsertChangeInUndo(Change change)
        {
            var index = currentIndex + 1;
            if (index >= 0 && index <= changes.Count) {
                changes.Insert(index, change);
                currentIndex = index;
                RefreshCanUndoRedo();
            } else {
                Debug.LogError($"Exception: unable to insert change. Index: {currentIndex}, Count: {changes.Count}");
            }
        }
        
        /// <summary>
        /// The caller has already removed the redo entries, so appending makes the new entry the
        /// last one and the cursor points at it.
        /// </summary>
        private void StoreChangeInUndo(Change change)
        {
            changes.Add(change);
            currentIndex = changes.Count - 1;
            RefreshCanUndoRedo();
        }

        /// <summary>
        /// Trims only when there are more entries than the minimum; the total includes every
        /// entry's fixed 1000 cost.
        /// </summary>
        private void ClearHistoryByMemoryLimit()
        {
            if (changes.Count > MIN_HISTORY_LENGTH) {
                long memoryTaken = changes.Sum((change) => change.TotalMemoryTaken);
                memoryTaken = ClearUndoList(memoryTaken);
                RefreshCanUndoRedo();
            }
        }

        /// <summary>
        /// Drops entries from the front while the total is over budget, never reaching the cursor
        /// and never going below the minimum count. Example: 5 entries, cursor 4, tablet budget
        /// 200000, total 210000, entry 0 costing 15000: one entry is removed, leaving 195000, and
        /// the cursor becomes 3.
        /// </summary>
        private long ClearUndoList(long memoryTaken)
        {
            int index = 0;
            int indexesToClear = 0;
            while (memoryTaken > ALLOWED_MEMORY_TAKEN && index < currentIndex && changes.IsIndexInRange(index) && (changes.Count - indexesToClear) > MIN_HISTORY_LENGTH) {
                var change = changes[index];
                memoryTaken -= change.TotalMemoryTaken;
                indexesToClear += 1;
                index += 1;
            }

            if (indexesToClear > 0) {
                int indexToClear = indexesToClear;
                // Before removing, each snapshot kind that the first surviving entry lacks is
                // filled in from the newest removed entry that has it. This way Undo from later
                // entries still finds that state instead of falling back to GetFakeResetChange.
                if (indexToClear < changes.Count) {
                    // we can get somethingToClear for the next actual change to save reseting hissory
                    var nextChange = changes[indexToClear];
                    foreach (var changeType in allChangeTypes) {
                        if (!HasBothChangeStates(changeType)) {
                            if (!nextChange.HasFlag(changeType)) {
                                int somethingToClear = changes.FindLastIndex(indexToClear - 1, (change) => change.HasFlag(changeType));
                                if (somethingToClear >= 0) {
                                    nextChange.TakeChangePartFromAnother(changeType, changes[somethingToClear]);
                                }
                            }
                        }
                    }
                }
                changes.RemoveRange(0, indexesToClear);
                // The cursor moves by the same amount so that it keeps pointing at the same entry.
                currentIndex -= indexesToClear;
            }
            return memoryTaken;
        }
        
        /// <summary>
        /// Removes every entry after the cursor. When there are none, it only refreshes the flags.
        /// </summary>
        private void ClearRedo()
        {
            var index = currentIndex + 1;
            if (index >= 0 && index < changes.Count) {
                var indexesCountToRemove = changes.Count - index;
                changes.RemoveRange(index, indexesCountToRemove);
                currentIndex = changes.Count - 1;
            }
            RefreshCanUndoRedo();
        }

        private void Clear()
        {
            changes.Clear();
            currentIndex = -1;
            RefreshCanUndoRedo();
        }
        
        /// <summary>
        /// Visual and selection parts are applied together first when both are present, and the
        /// rest are then applied one by one in list order.
        /// </summary>
        private async Task Apply_WithBlockUI(List<IChangePart> changeParts, bool undo)
        {
            await ApplyVisualAndSelectionTogether(changeParts);
            foreach (var changePart in changeParts) {
                await ApplyChange_WithBlockUI(changePart, undo);
            }
        }

        /// <summary>
        /// Selection is applied as an extra None operation added to the visual operations, so a
        /// single call sets both. If only one of the two parts exists, it is left in the list and
        /// applied on its own.
        /// </summary>
        private async Task ApplyVisualAndSelectionTogether(List<IChangePart> changeParts)
        {
            var visualOpParts = changeParts.Find((ch) => ch.changeType == ChangeType.VISUAL_OPS) as VisualChange;
            if (visualOpParts != null) {
                var selectionParts = changeParts.Find((ch) => ch.changeType == ChangeType.SELECTION) as SelectionChange;
                if (selectionParts != null) {
                    changeParts.Remove(visualOpParts);
                    changeParts.Remove(selectionParts);
                    var operations = visualOpParts.visualOperations == null ? new List<VisualOperation>() : new List<VisualOperation>(visualOpParts.visualOperations);
                    if (selectionParts.selection != null) {
                        var opNone = VisualOperation.CreateNone(selectionParts.selection);
                        operations.Add(opNone);
                    }
                    await HelperV5.SetVisualOperationsAsync_WithBlockerUI(false, operations, false);
                }
            }
        }

        private void FillChange(Change change, IChangeData changeData)
        {
            var changePart = changeData.CreateChangePart();
            if (changePart != null) {
                change.AddChangePart(changePart);
            }
        }
        
        /// <summary>
        /// Marks a camera part before applying it so the camera flight it starts is not recorded,
        /// and times each part in the log.
        /// </summary>
        private async Task ApplyChange_WithBlockUI(IChangePart changePart, bool undo)
        {
            if (changePart.changeType == ChangeType.CAMERA) {
                ignoreSingleCameraChanges = true;
            }
            var name = undo ? "Undo" : "Redo";
            using (LogStopwatch.New($"{name} '{changePart.changeType}'")) {
                await changePart?.Apply(undo);
            }
        }

        /// <summary>
        /// Camera snapshot of position and forward direction; it reports no memory cost.
        /// </summary>
        public class CameraChange : IChangePart
        {
            public readonly UnityEngine.Vector3 pos;
            public readonly UnityEngine.Vector3 forward;
            
            ChangeType IChangePart.changeType => ChangeType.CAMERA;
            long IChangePart.memotyTaken => 0;
            
            public CameraChange(UnityEngine.Vector3 pos, UnityEngine.Vector3 forward)
            {
                this.pos = pos;
                this.forward = forward;
            }

            /// <summary>
            /// Ignores undo and flies the camera to the stored view, with an up vector worked out
            /// from the stored forward direction.
            /// </summary>
            public Task Apply(bool undo)
            {
                var up = Scene3DHelperShared.CalculateUp(this.forward);
                LSingleton<FlyCameraShared>.Instance.FlyCamera(pos, forward, up, false, null);
                return Task.CompletedTask;
            }

            public static CameraChange CreateCurrent()
            {
                var camera = aux.UnityHelpersShared.Camera3d;
                var transform = camera.transform;
                return new CameraChange(transform.position, transform.forward);
            }
            
            public static Vector3 CurrentPosition()
            {
                return aux.UnityHelpersShared.Camera3d.transform.position;
            }
        }
        
        /// <summary>
        /// Captures the camera only when CreateChange calls CreateChangePart, not when it is
        /// queued.
        /// </summary>
        private struct ChangeDataCamera : IChangeData
        {
            ChangeType IChangeData.changeType => ChangeType.CAMERA;
            
            IChangePart IChangeData.CreateChangePart()
            {
                return CameraChange.CreateCurrent();
            }
        }

        /// <summary>
        /// One history entry with the Time.time it was created and its parts, at most one per kind.
        /// </summary>
        private class Change
        {
            public float time;
            private List<IChangePart> changeParts = new List<IChangePart>();

            /// <summary>
            /// Example: a selection part reporting 500 plus a camera part gives 1000 + 500 + 0 =
            /// 1500.
            /// </summary>
            public long TotalMemoryTaken => ANY_HISTORY_MEMORY_TAKEN + changeParts.Sum((change) => change.memotyTaken);

            public List<IChangePart> GetChangePartsCopy()
            {
                return new List<IChangePart>(changeParts);
            }
            
            public Change(float time)
            {
                this.time = time;
            }
            
            public bool HasFlag(ChangeType changeType)
            {
                return GetChangePartByType(changeType) != null;
            }
            
            public IEnumerable<ChangeType> GetChangeTypes()
            {
                foreach (var change in changeParts) {
                    yield return change.changeType;
                }
            }
            
            public IChangePart GetChangePartByType(ChangeType changeType)
            {
                foreach (var change in changeParts) {
                    if (change.changeType == changeType) {
                        return change;
                    }
                }
                return null;
            }

            /// <summary>
            /// True only for an entry holding exactly one part, which is a camera part;
            /// AddNewChange inserts these without dropping redo.
            /// </summary>
            public bool IsSingleCameraChange()
            {
                return changeParts.Count == 1 && changeParts[0].changeType == ChangeType.CAMERA;
            }

            /// <summary>
            /// Replaces any part of this kind with the other entry's part of the same kind; if the
            /// other has none, this entry is left without that kind.
            /// </summary>
            public void TakeChangePartFromAnother(ChangeType changeType, Change otherChange)
            {
                changeParts.RemoveAll((ch) => ch.changeType == changeType);
                var foundChangePart = otherChange.GetChangePartByType(changeType);
                if (foundChangePart != null) {
                    changeParts.Add(foundChangePart);
                }
            }

            public void AddChangePart(IChangePart changePart)
            {
                if (changePart != null) {
                    changeParts.Add(changePart);
                }
            }
        }

        /// <summary>
        /// Scope handle for batching changes. IsDisposed is true after Dispose or for a default
        /// instance, and a second Dispose on the same copy does nothing.
        /// </summary>
        public struct Accumulator : IDisposable
        {
            private UndoRedo3D undoRedo3D;

            public bool IsDisposed => undoRedo3D == null;
            
            public Accumulator(UndoRedo3D undoRedo3D)
            {
                this.undoRedo3D = undoRedo3D;
            }

            public void Dispose()
            {
                undoRedo3D?.AccumulatorDisposed();
                undoRedo3D = null;
            }
        }

        /// <summary>
        /// Holds both sets of loaded heads and reloads one of them, so it can undo itself without
        /// an older entry.
        /// </summary>
        private class LinksChange : IChangePart
        {
            public HashSet<EntityID> loadedHeadsFrom { get; private set; }
            public HashSet<EntityID> loadedHeadsTo { get; private set; }
            ChangeType IChangePart.changeType => ChangeType.LINKS_RELOAD;
            long IChangePart.memotyTaken => 0;
            
            public LinksChange(HashSet<EntityID> loadedHeadsFrom, HashSet<EntityID> loadedHeadsTo)
            {
                this.loadedHeadsFrom = loadedHeadsFrom;
                this.loadedHeadsTo = loadedHeadsTo;
            }
            
            /// <summary>
            /// Awaits by yielding until the reload callback clears inProgress.
            /// </summary>
            async Task IChangePart.Apply(bool undo)
            {
                var loadedHeads = undo ? loadedHeadsFrom : loadedHeadsTo;
                
                bool inProgress = true;
                Action callback = () => inProgress = false;
                HelperV5.ReloadLinksByLowestLinksState(loadedHeads, false, callback);
                while (inProgress) {
                    await Task.Yield();
                }
            }
        }

        private struct ChangeDataLinksReload : IChangeData
        {
            private HashSet<EntityID> dataFrom;
            private HashSet<EntityID> dataTo;
            
            ChangeType IChangeData.changeType => ChangeType.LINKS_RELOAD;

            public ChangeDataLinksReload(HashSet<EntityID> dataFrom, HashSet<EntityID> dataTo)
            {
                this.dataFrom = dataFrom;
                this.dataTo = dataTo;
            }
            
            IChangePart IChangeData.CreateChangePart()
            {
                return new LinksChange(dataFrom, dataTo);
            }
        }

        /// <summary>
        /// Keeps its own copy of the per-entity transform pairs.
        /// </summary>
        private class SceneTransformChange : IChangePart
        {
            ChangeType IChangePart.changeType => ChangeType.SCENE_TRANSFORM;

            long IChangePart.memotyTaken => 0;
            
            private readonly List<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)> cadChanges = new List<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)>();
            public SceneTransformChange(List<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)> cadChanges)
            {
                this.cadChanges = new List<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)>(cadChanges);
            }

            /// <summary>
            /// Applies each entity's transform chosen by undo, logging failures. The last call gets
            /// isLast = true only if the list has one item or an earlier item succeeded; for
            /// example, with 3 items where the first succeeds, the third call passes true.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                bool first = cadChanges.Count == 1;
                for (int i = 0; i < cadChanges.Count; i++) {
                    var (cadGO, willBe, current) = cadChanges[i];
                    var unitTransform = undo ? willBe : current;
                    bool isLast = first && i == cadChanges.Count - 1;
                    var result = SceneProps.Instance.SetUnitTransform(cadGO, ref unitTransform, null, true, isLast);
                    if (!result.IsOk) {
                        Debug.LogError(result);
                    } else {
                        first = true;
                    }
                }
                return Task.CompletedTask;
            }
        }
        
        private struct ChangeDataSceneTransform : IChangeData
        {
            ChangeType IChangeData.changeType => ChangeType.SCENE_TRANSFORM;
            private readonly List<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)> cadChanges;

            public ChangeDataSceneTransform(IEnumerable<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)> cadChanges)
            {
                this.cadChanges = new List<(EntityID cadGO, vim.UnitTransform willBe, vim.UnitTransform current)>(cadChanges);
            }

            IChangePart IChangeData.CreateChangePart()
            {
                return new SceneTransformChange(this.cadChanges);
            }
        }

        /// <summary>
        /// Section cut snapshot. The reset version from GetFakeResetChange holds null.
        /// </summary>
        public class SectionCutChange : IChangePart
        {
            private SectionCutSave sectionCut;
            
            ChangeType IChangePart.changeType => ChangeType.SECTION_CUT;
            long IChangePart.memotyTaken => 0;
            
            public SectionCutChange(SectionCutSave sectionCut)
            {
                this.sectionCut = sectionCut;
            }
            
            /// <summary>
            /// Ignores undo and restores the stored snapshot.
            /// </summary>
            public Task Apply(bool undo)
            {
                SectionCutSave.Restore(sectionCut);
                return Task.CompletedTask;
            }

            public static SectionCutChange Create()
            {
                return new SectionCutChange(SectionCutSave.GetCurrent());
            }
        }

        private struct ChangeDataSectionCut : IChangeData
        {
            ChangeType IChangeData.changeType => ChangeType.SECTION_CUT;
            
            IChangePart IChangeData.CreateChangePart()
            {
                return SectionCutChange.Create();
            }
        }

        /// <summary>
        /// Selection snapshot whose memory cost comes from the selection's TotalAmountParrots.
        /// </summary>
        public class SelectionChange : IChangePart
        {
            public readonly SmartSelection selection;
            public readonly long memoryTakenBySelection;
            
            ChangeType IChangePart.changeType => ChangeType.SELECTION;
            long IChangePart.memotyTaken => memoryTakenBySelection;
            
            public SelectionChange(SmartSelection selection, long memoryTakenBySelection)
            {
                this.selection = selection;
                this.memoryTakenBySelection = memoryTakenBySelection;
            }

            /// <summary>
            /// Applies the stored selection when CreateNN gives a value; otherwise it unselects
            /// everything through the tree model.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                var netSelection = GeneralHelper.CreateNN(selection);
                if (netSelection.HasValue) {
                    return HelperV5.SetSelection_WithBlockUI("Apply seletion from undo-redo", netSelection.Value);
                } else {
                    treeModel?.UnSelectedAll();
                    return Task.CompletedTask;
                }
            }

            /// <summary>
            /// Without a tree model or a current selection, the result holds null and a cost of 0.
            /// </summary>
            public static SelectionChange Create()
            {
                var selection = treeModel?.GetCurrentSelection();
                if (selection != null) {
                    return new SelectionChange(selection, selection.TotalAmountParrots);
                } else {
                    return new SelectionChange(null, 0);
                }
            }
        }

        private struct ChangeDataSelection : IChangeData
        {
            ChangeType IChangeData.changeType => ChangeType.SELECTION;
            
            IChangePart IChangeData.CreateChangePart()
            {
                return SelectionChange.Create();
            }
        }

        /// <summary>
        /// Snapshot of all visual operations; its cost is the sum of TotalAmountParrots over the
        /// operations' selections.
        /// </summary>
        private class VisualChange : IChangePart
        {
            public readonly List<VisualOperation> visualOperations;
            public readonly long memoryTakenByVisualOperations;
            
            ChangeType IChangePart.changeType => ChangeType.VISUAL_OPS;
            long IChangePart.memotyTaken => memoryTakenByVisualOperations;
            
            public VisualChange(List<VisualOperation> visualOperations, long memoryTakenByVisualOperations)
            {
                this.visualOperations = visualOperations;
                this.memoryTakenByVisualOperations = memoryTakenByVisualOperations;
            }
            
            /// <summary>
            /// Passes a copy of the stored operations, or an empty list for a null snapshot, so the
            /// stored list is not handed to the call.
            /// </summary>
            Task IChangePart.Apply(bool undo)
            {
                var operations = visualOperations == null ?  new List<VisualOperation>() : new List<VisualOperation>(visualOperations);
                return HelperV5.SetVisualOperationsAsync_WithBlockerUI(false, operations, true);
            }
            
            /// <summary>
            /// Operations with no selection add 0 to the cost.
            /// </summary>
            public static VisualChange Create()
            {
                var visualOps = treeModel?.GetVisualOperations();
                long memoryTakenByVisualOperations = 0;
                if (visualOps != null) {
                    foreach (var operation in visualOps) {
                        memoryTakenByVisualOperations += operation.Selection?.TotalAmountParrots ?? 0;
                    }
                }
                return new VisualChange(visualOps, memoryTakenByVisualOperations);
            }
        }
        
        private struct ChangeDataVisual : IChangeData
        {
            ChangeType IChangeData.changeType => ChangeType.VISUAL_OPS;
            
            IChangePart IChangeData.CreateChangePart()
            {
                return VisualChange.Create();
            }
        }

        /// <summary>
        /// Request queued by the Notify and Handle methods. It creates its part only when the entry
        /// is built.
        /// </summary>
        private interface IChangeData
        {
            ChangeType changeType { get; }
            IChangePart CreateChangePart();
        }

        /// <summary>
        /// Recorded state for one kind. Apply receives whether it runs for undo or redo, and
        /// memotyTaken feeds the memory budget.
        /// </summary>
        private interface IChangePart
        {
            ChangeType changeType { get; }
            long memotyTaken { get; }
            Task Apply(bool undo);
        }
    }
}
