/*
 * Mirrors a core's preset list as a sorted list of presenters, keeps it in step with the core's
 * add, change, remove, reorder, broken-state and full-reload events, and hides presets whose names
 * don't match the filter text. Header buttons put the list into a selection mode (delete, share,
 * export or reorder), and every presenter enters the matching state. Apply collects the toggled,
 * non-hardcoded presets and runs that mode's action; Cancel returns to normal. Drag-and-drop is on
 * only in reorder mode while nothing blocks it. Import reads one preset file, sorts incoming
 * presets into clean ones and name clashes with personal presets, and raises OnImportReady once
 * any clashes have been through the conflict box. Init has to run before Start, because Start
 * reads fields that Init creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using ViewerData.GUI_5.Common.DragNDrop;
using vim;
using static vim.Marker;

namespace issue.filter
{
    public class IssuePresetsListView6 : MonoBehaviour
    {
        /// <summary>
        /// NORMAL is the browsing state. The other values are selection modes, entered from header
        /// buttons and left through Apply or CancelAnyMode.
        /// </summary>
        public enum State { NORMAL, DELETE, SHARE, EXPORT, REORDER };

        [SerializeField] private CustomHeightListBuilder5 listBuilder;
        [SerializeField] private IssueFilterPresetView itemPrefab;

        [SerializeField] private DragPhantom dragPhantom;
        [SerializeField] private DropPhantom dropPhantom;

        [Space]
        [SerializeField] private GameObject standardHeaderContainer;
        [SerializeField] private Button exportBtn;
        [SerializeField] private Button importBtn;
        [SerializeField] private Button shareBtn;
        [SerializeField] private Button deleteBtn;
        [SerializeField] private SimpleFilterViewImpl6 filterView;

        [SerializeField] private Button resortAlphabetical;
        [SerializeField] private Button reorderBtn;

        [SerializeField] private DropdownWithCanvas moreOptionsDropdown;
        [SerializeField] private Button resortAlphabeticalDropdownBtn;
        [SerializeField] private Button reorderDropdownBtn;


        [Space]
        [SerializeField] private GameObject applyModeContainer;
        [SerializeField] private ZText modeLabel;

        [SerializeField] private Button applyBtn;
        [SerializeField] private Button cancelBtn;


        /// <summary>
        /// Anchor for shift-click range toggling. It is cleared on full reload and when that
        /// presenter is removed.
        /// </summary>
        public IssueFilterPresetPresenter lastClickedPreset { get; private set; }

        public IAdvancedGestureHandler GestureHandler { get { return dragNDropHandler; } }

        /// <summary>
        /// The same list instance is handed to the list builder in Init, so edits here appear after
        /// SetDirty. It is kept sorted so that HandleAdded can insert with BinarySearch.
        /// </summary>
        List<IssueFilterPresetPresenter> presets = new List<IssueFilterPresetPresenter>();

        public event Action<IssueFilterPresetPresenter> OnPresetClicked;
        public event Action<IssueFilterPresetPresenter, int> OnPresetDragged;
        public event Action<IssueFilterPresetPresenter, string> OnFinishedRename;

        public void ResetLastClickedPreset()
        {
            lastClickedPreset = null;
        }
        public State CurrentState { get; private set; }

        /// <summary>
        /// Used both for the save dialog's filter and default extension and for the open dialog's
        /// filter.
        /// </summary>
        const string presetExt = "vimprst";
        ToggleableGestureHandler dragNDropHandler = null;
        IssuePresetListCore core = null;

        /// <summary>
        /// Set through ToggleBlock.
        /// </summary>
        EventedProperty<bool> blockedArea = null;
        /// <summary>
        /// Mirrors the message visibility observer. Together with blockedArea it feeds
        /// flagsAnyBlocker, whose value reaches RefreshDragNDropAvailability as anyBlockers.
        /// </summary>
        EventedProperty<bool> blockedByMsg = null;
        AnyTrueProps flagsAnyBlocker = null;

        /// <summary>
        /// Hands over three things: incoming presets with no name clash, the clashes as
        /// PresetConflict items, and the order map read from the file.
        /// </summary>
        public delegate void ImportReady(List<MarkerFilterPreset> notConflicted, List<PresetConflict> conflicts, Dictionary<Guid, int> orderMap);
        public event ImportReady OnImportReady;

        /// <summary>
        /// Pairs an existing personal preset with an incoming preset of the same name. It starts
        /// unresolved, and Resolve records the state the user chose.
        /// </summary>
        public class PresetConflict : PresetsImportConflictsMessageBox.IConflict, IGotName
        {
            public bool resolved { get; private set; }
            public PresetsImportConflictsMessageBox.State resolution { get; private set; }

            public PresetCore current { get; private set; }
            public MarkerFilterPreset importData { get; private set; }

            public PresetConflict(PresetCore current, MarkerFilterPreset importData)
            {
                resolved = false;
                this.current = current;
                this.importData = importData;
            }

            /// <summary>
            /// Returns the existing preset's name. Import pairs presets by exact name, so this is
            /// also the incoming name.
            /// </summary>
            public string nameStr { get { return current.nameStr; } }

            public void Resolve(PresetsImportConflictsMessageBox.State state)
            {
                resolved = true;
                resolution = state;
            }
        }

        /// <summary>
        /// The core is stored and its events are wired before FullReload, because CreatePreset
        /// reads core.hasRights and FullReload reads the core's list.
        /// </summary>
        public void Init(IssuePresetListCore core)
        {
            lastClickedPreset = null;
            CurrentState = State.NORMAL;

            listBuilder.LinkList(new ElementsHolderCustom<IssueFilterPresetPresenter>(presets));
            listBuilder.IsActive = true;


            var dragDropContext = new DragNDropGestureHandler.Context()
            {
                dragPhantom = dragPhantom,
                dropPhantom = dropPhantom,
                mainScroll = listBuilder.scrollView
            };
            // Each presenter is wrapped for the gesture handler. A drop is turned into a target
            // index by DragNDropHandler_OnMoveItemByDragRequested.
            var gestures = new DragNDropGestureHandler<IssueFilterPresetPresenterWrapper>(presets.Select(p => new IssueFilterPresetPresenterWrapper(p)), dragDropContext);
            gestures.OnMoveItemByDragRequested += DragNDropHandler_OnMoveItemByDragRequested;
            // The toggleable wrapper lets RefreshDragNDropAvailability switch drag on and off
            // without rebuilding the gesture handler.
            dragNDropHandler = new ToggleableGestureHandler(gestures);

            exportBtn.onClick.AddListener(ExportBtn_clickCallback);
            importBtn.onClick.AddListener(ImportBtn_clickCallback);
            shareBtn.onClick.AddListener(ShareBtn_clickCallback);
            deleteBtn.onClick.AddListener(DeleteBtn_clickCallback);
            applyBtn.onClick.AddListener(ApplyBtn_clickCallback);
            cancelBtn.onClick.AddListener(CancelBtn_clickCallback);
            resortAlphabetical.onClick.AddListener(ResortAlphabetical_clickCallback);
            // The standalone buttons and their dropdown copies share the same callbacks.
            resortAlphabeticalDropdownBtn.onClick.AddListener(ResortAlphabetical_clickCallback);
            reorderBtn.onClick.AddListener(ReorderBtn_clickCallback);
            reorderDropdownBtn.onClick.AddListener(ReorderBtn_clickCallback);

            blockedArea = new EventedProperty<bool>();
            blockedByMsg = new EventedProperty<bool>();

            flagsAnyBlocker = new AnyTrueProps(new IGetEventedProperty<bool>[] { blockedArea, blockedByMsg });
            TypeHelperShared.SetHandlerAndCall(flagsAnyBlocker, RefreshDragNDropAvailability);
            var iguiMsgVisibility = LSingleton<IGUIMsg_VisibilityObserver>.Instance;
            iguiMsgVisibility.OnChanged += IGUIMsg_VisibilityObserver_OnChangedS;
            // Called once with the observer's current value, so blockedByMsg starts in step before
            // any change event arrives.
            IGUIMsg_VisibilityObserver_OnChangedS(iguiMsgVisibility.Value);
            this.core = core;
            core.OnAdded += HandleAdded;
            core.OnChanged += HandleChanged;
            core.OnRemoved += HandleRemoved;
            core.OnReordered += HandleReordered;
            core.OnRightsChanged += RefreshRights;
            core.OnFullReload += FullReload;
            core.OnBrokenChanged += HandleBrokenChanged;
            // Typing in the filter box only reevaluates isFiltered; it never rebuilds presenters.
            filterView.OnFilterValueChanged += ReFilter;
            FullReload();
        }

        /// <summary>
        /// Passing true keeps drag off until it is passed false again and no message is visible.
        /// </summary>
        public void ToggleBlock(bool blocked)
        {
            blockedArea.Value = blocked;
        }

        /// <summary>
        /// Linear search by GUID; returns null when no presenter matches.
        /// </summary>
        public IssueFilterPresetPresenter Find(Guid guid)
        {
            return presets.Find(m => m.GUID == guid);
        }

        /// <summary>
        /// Releases the builder's items and rebuilds every presenter from the core. CreatePreset
        /// returns null for a GUID that is already in presets, so a GUID repeated in the core list
        /// is added only once.
        /// </summary>
        void FullReload()
        {
            lastClickedPreset = null;

            listBuilder.Release();
            presets.Clear();
            foreach (var presetCore in core.GetPresetsListLink())
            {
                var newPresetModel = CreatePreset(presetCore);
                if (newPresetModel != null)
                {
                    presets.Add(newPresetModel);
                }
            }

            presets.Sort(); // apparently it is BinarySearch friendly only. 
            listBuilder.SetDirty();
        }

        void IGUIMsg_VisibilityObserver_OnChangedS(bool anyMsgVisible)
        {
            blockedByMsg.Value = anyMsgVisible;
        }

        /// <summary>
        /// The order is changed only when the user confirms. A cancel leaves everything unchanged.
        /// </summary>
        void ResortAlphabetical_clickCallback()
        {
            var func = new Action<bool>((yes) =>
            {
                if (yes)
                {
                    core.ApplyAlphabeticalOrder();
                }
            });

            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.PresetsReorderMessage,
                UserText.OK,
                UserText.Cancel,
                func
            );
        }

        /// <summary>
        /// Inserts each new presenter at its sorted position instead of resorting. A negative
        /// BinarySearch result is the bitwise complement of the insertion point (for example -3
        /// means insert at 2). A non-negative result means an equal item exists, and the new one
        /// goes in front of it. Inside the loop, core names the PresetCore item, not the field.
        /// </summary>
        void HandleAdded(List<PresetCore> newPresets)
        {
            var presetComparer = new IssueFiltersHelper.PresetComparer6();

            foreach (var core in newPresets)
            {
                var newPreset = CreatePreset(core);
                if (newPreset != null)
                {
                    var index = presets.BinarySearch(newPreset, presetComparer);

                    if (index < 0)
                    {
                        index = ~index;
                        presets.Insert(index, newPreset);
                    }
                    else
                    {
                        presets.Insert(index, newPreset);
                    }
                }
            }

            listBuilder.SetDirty();
        }

        /// <summary>
        /// Only presenters whose GUID appears in the list refresh. ReFilter follows because a
        /// changed name can change whether it matches the filter.
        /// </summary>
        void HandleChanged(List<PresetCore> list)
        {
            presets.FindAll(p => list.Exists(p2 => p2.GUID == p.GUID)).ForEach(p => { p.HandleCoreChanged(); });

            ReFilter();
        }

        /// <summary>
        /// A broken-state change refreshes every presenter, because the event carries no list.
        /// </summary>
        void HandleBrokenChanged()
        {
            presets.ForEach(p => p.HandleCoreChanged());
        }

        /// <summary>
        /// isFiltered is true when the name does not contain the filter text, ignoring case. For
        /// example, with filter "ab", "Abc" stays visible and "xyz" is filtered. The list is marked
        /// dirty only when at least one flag flipped.
        /// </summary>
        void ReFilter()
        {
            bool changedAtLeastOne = false;

            foreach (var pm in presets)
            {
                var oldFiltered = pm.isFiltered;
                pm.isFiltered = !TypeHelperShared.ContainsCaseInsensitive(pm.nameStr, filterView.Value);
                changedAtLeastOne |= oldFiltered == pm.isFiltered ? false : true;
            }

            if (changedAtLeastOne)
            {
                listBuilder.SetDirty();
            }
        }

        /// <summary>
        /// Matches by GUID, so cores with no presenter are ignored. Each removed presenter is
        /// released, and the shift-click anchor is cleared if it pointed at one.
        /// </summary>
        void HandleRemoved(List<PresetCore> toRemoveList)
        {
            bool removedAtLeastOne = false;

            foreach (var toRemove in toRemoveList)
            {
                var found = presets.Find(p => p.GUID == toRemove.GUID);
                if (found != null)
                {
                    removedAtLeastOne = true;
                    presets.Remove(found);
                    found.Release();
                    if (found == lastClickedPreset)
                    {
                        lastClickedPreset = null;
                    }
                }
            }

            if (removedAtLeastOne)
            {
                listBuilder.SetDirty();
            }
        }

        /// <summary>
        /// normalHeader is fixed at true, so export, import and the dropdown are shown and the
        /// standalone reorder and resort buttons stay hidden. Those two actions are reached through
        /// the dropdown copies.
        /// </summary>
        void RefreshStandartHeaderLayout()
        {
            bool normalHeader = true;

            exportBtn.gameObject.SetActive(normalHeader);
            importBtn.gameObject.SetActive(normalHeader);

            moreOptionsDropdown.gameObject.SetActive(normalHeader);

            reorderBtn.gameObject.SetActive(!normalHeader);
            resortAlphabetical.gameObject.SetActive(!normalHeader);
        }

        /// <summary>
        /// Sharing needs rights plus a loaded project that is not local.
        /// </summary>
        void RefreshRights()
        {
            shareBtn.interactable = core.hasRights && LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;
        }

        /// <summary>
        /// Resorts the whole list instead of moving single items, which keeps the sorted order that
        /// HandleAdded's BinarySearch relies on.
        /// </summary>
        void HandleReordered()
        {
            presets.Sort(); // apparently it is BinarySearch friendly only.
            listBuilder.SetDirty();
        }

        /// <summary>
        /// Returns null when a presenter with the same GUID exists, so callers must check for null.
        /// The new presenter gets its filter flag and click handlers that capture it. It also
        /// enters the current mode, so presets added mid-mode look like the rest. NORMAL needs no
        /// call.
        /// </summary>
        public IssueFilterPresetPresenter CreatePreset(PresetCore newPreset)
        {
            if (presets.Exists(m => m.GUID == newPreset.GUID))
            {
                return null;
            }

            var presetModel = new IssueFilterPresetPresenter(newPreset, itemPrefab);
            presetModel.isFiltered = !TypeHelperShared.ContainsCaseInsensitive(presetModel.nameStr, filterView.Value);
            presetModel.OnClick += () => PresetModel_OnClick(presetModel);
            presetModel.OnSelectForModeClick += () => PresetModel_OnSelectModeClick(presetModel);
            presetModel.OnSelectForModeShiftClick += () => PresetModel_OnSelectModeShiftClick(presetModel);

            presetModel.OnDoubleClick += () => PresetModel_OnDoubleClick(presetModel);
            presetModel.OnInputFinish += () => PresetModel_OnInputFinish(presetModel);
            presetModel.OnBrokenClick += () => PresetModel_OnBrokenClick(presetModel);

            switch (CurrentState)
            {
                case State.DELETE: presetModel.EnterDeleteState(core.hasRights); break;
                case State.EXPORT: presetModel.EnterExportState(false); break;
                case State.SHARE: presetModel.EnterShareState(); break;
                case State.REORDER: presetModel.EnterReorderState(); break;
            }

            return presetModel;
        }

        /// <summary>
        /// Brings header, drag state and share button in line with the state that Init set up.
        /// </summary>
        void Start()
        {
            RefreshTopBarVisibility();
            RefreshStandartHeaderLayout();
            RefreshDragNDropAvailability(flagsAnyBlocker.Value);
            RefreshRights();
        }

        /// <summary>
        /// The state is stored first because both refreshes read CurrentState.
        /// </summary>
        void ChangeCurrentState(State state)
        {
            CurrentState = state;
            RefreshDragNDropAvailability(flagsAnyBlocker.Value);
            RefreshTopBarVisibility();
        }

        void RefreshDragNDropAvailability(bool anyBlockers)
        {
            // Drag is allowed only in REORDER with no blocker active.
            dragNDropHandler.IsActive = (!anyBlockers && CurrentState == State.REORDER);
        }

        /// <summary>
        /// The standard header shows only in NORMAL, and the apply bar in every other mode. Cancel
        /// is hidden in REORDER, so Apply is the only way out there. The dropdown is collapsed when
        /// entering a mode.
        /// </summary>
        void RefreshTopBarVisibility()
        {
            standardHeaderContainer.SetActive(CurrentState == State.NORMAL);
            applyModeContainer.SetActive(CurrentState != State.NORMAL);
            cancelBtn.gameObject.SetActive(CurrentState != State.REORDER);
            if (CurrentState != State.NORMAL)
            {
                moreOptionsDropdown.Expanded = false;
            }
        }

        /// <summary>
        /// OnPresetClicked is raised only for a presenter that is not already selected, so clicking
        /// the selected preset again sends nothing out.
        /// </summary>
        void PresetModel_OnClick(IssueFilterPresetPresenter presetModel)
        {
            lastClickedPreset = presetModel;

            if (presetModel.IsSelected == false)
            {
                OnPresetClicked?.Invoke(presetModel);
            }
        }

        void PresetModel_OnSelectModeClick(IssueFilterPresetPresenter presetModel)
        {
            presetModel.Toggle(!presetModel.IsToggled);
            lastClickedPreset = presetModel;
        }

        /// <summary>
        /// Toggles the range between the previous anchor and this presenter, then moves the anchor
        /// here.
        /// </summary>
        void PresetModel_OnSelectModeShiftClick(IssueFilterPresetPresenter presetModel)
        {
            UIHelperShared.ShiftToggle(presets, lastClickedPreset, presetModel);
            lastClickedPreset = presetModel;
        }

        /// <summary>
        /// Renaming starts only from the presenter's normal state and only when CanRenamePreset
        /// allows it under the current rights.
        /// </summary>
        void PresetModel_OnDoubleClick(IssueFilterPresetPresenter presetModel)
        {
            if (presetModel.CurrentState == IssueFilterPresetPresenter.State.NORMAL && IssueFilterPresetPresenter.CanRenamePreset(presetModel, core.hasRights))
            {
                presetModel.EnterRenameState(presetModel.nameStr);
            }
        }

        /// <summary>
        /// The local core is the preset's own core, and this.core is the list core. Removing the
        /// missing items is offered with rights, or for a personal preset.
        /// </summary>
        void PresetModel_OnBrokenClick(IssueFilterPresetPresenter presetModel)
        {
            var core = presetModel.core;
            bool mayBeRemoved = this.core.hasRights || core.type == PresetCore.pType.PERSONAL;

            Singleton<BrokenPresetMessage>.Instance.Show(presetModel.core, () => HandleUserWantsToRemoveMissings(core), HandleCancel, mayBeRemoved);
        }

        void HandleUserWantsToRemoveMissings(PresetCore presetCore)
        {
            core.HandleUserWantsToRemoveMissings(presetCore);
        }

        /// <summary>
        /// Cancelling the broken-preset message needs no action here.
        /// </summary>
        void HandleCancel()
        {
        }

        /// <summary>
        /// The typed name is read before FinishRename leaves rename state, then sent to
        /// OnFinishedRename. Outside rename state, finishing input does nothing.
        /// </summary>
        void PresetModel_OnInputFinish(IssueFilterPresetPresenter presetModel)
        {
            if (presetModel.CurrentState == IssueFilterPresetPresenter.State.RENAME)
            {
                var name = presetModel.currentRenameString;
                presetModel.FinishRename();
                OnFinishedRename?.Invoke(presetModel, name);
            }
        }

        /// <summary>
        /// Pressing the button for the mode already active is ignored.
        /// </summary>
        void ShareBtn_clickCallback()
        {
            if (CurrentState != State.SHARE)
            {
                ChangeCurrentState(State.SHARE);
                modeLabel.text = UserText.Sharing;
                presets.ForEach(p => p.EnterShareState());
            }
        }

        void ExportBtn_clickCallback()
        {
            if (CurrentState != State.EXPORT)
            {
                ChangeCurrentState(State.EXPORT);
                modeLabel.text = UserText.Export;
                // Hardcoded presets enter export state with false, and every other preset with
                // true.
                presets.ForEach(p => p.EnterExportState(p.type != PresetCore.pType.HARDCODED));
            }
        }

        void DeleteBtn_clickCallback()
        {
            if (CurrentState != State.DELETE)
            {
                ChangeCurrentState(State.DELETE);
                modeLabel.text = UserText.Remove;
                presets.ForEach(p => p.EnterDeleteState(core.hasRights));
            }
        }

        void ReorderBtn_clickCallback()
        {
            if (CurrentState != State.REORDER)
            {
                ChangeCurrentState(State.REORDER);
                modeLabel.text = UserText.Reorder;
                foreach (var p in presets)
                {
                    p.EnterReorderState();
                }
            }
        }

        /// <summary>
        /// The selection is collected before presenters resume normal mode. Hardcoded presets are
        /// always left out. REORDER has no case because its moves are raised while dragging through
        /// OnPresetDragged; Apply only leaves the mode.
        /// </summary>
        void ApplyBtn_clickCallback()
        {
            if (CurrentState != State.NORMAL)
            {
                var selectedPresets = presets.FindAll(p => p.IsToggled && p.type != PresetCore.pType.HARDCODED);
                var oldState = CurrentState;
                ChangeCurrentState(State.NORMAL);
                presets.ForEach(p => p.ResumeNormalMode());

                switch (oldState)
                {
                    case State.DELETE:
                        // Delete further keeps only presets that CanRemovePreset allows under the
                        // current rights.
                        selectedPresets = selectedPresets.FindAll(pr => IssueFilterPresetPresenter.CanRemovePreset(pr, core.hasRights));
                        HandlePresetsSelectedForDelete(selectedPresets);
                        break;
                    case State.EXPORT:
                        HandlePresetsSelectedForExport(selectedPresets);
                        break;
                    case State.SHARE:
                        HandlePresetsSelectedForShare(selectedPresets);
                        break;
                }
            }
        }

        void CancelBtn_clickCallback()
        {
            CancelAnyMode();
        }

        /// <summary>
        /// Collapses the dropdown even when already in NORMAL.
        /// </summary>
        public void CancelAnyMode()
        {
            if (CurrentState != State.NORMAL)
            {
                ChangeCurrentState(State.NORMAL);
                presets.ForEach(p => p.ResumeNormalMode());
            }

            moreOptionsDropdown.Expanded = false; // it's a good moment to do this right here due to the single point of failure control of all modes and only this point is a must use everywhere
        }

        /// <summary>
        /// Walks every presenter, not only the selected ones. Selected presets become shared with
        /// everyone, and unselected shared presets become personal; only status changes are sent.
        /// For example, shared A unselected turns personal, personal B selected turns shared, and
        /// shared C selected is unchanged. Presets the API has not loaded are skipped.
        /// </summary>
        void HandlePresetsSelectedForShare(List<IssueFilterPresetPresenter> mpresets)
        {
            var change = new List<MarkerFilterPreset>();

            foreach (var p in presets)
            {
                var doShare = mpresets.Contains(p);
                if (doShare != (p.type == PresetCore.pType.SHARED))
                {
                    // changed it's status
                    var mpreset = vim.Marker.api.FilterPresets.GetLoaded(p.GUID);
                    if (mpreset != null)
                    {
                        mpreset.Share = doShare ? MarkerFilterPreset.ShareEnum.Everyone : MarkerFilterPreset.ShareEnum.Personal;
                        change.Add(mpreset);
                    }
                }
            }

            if (change.Any())
            {
                Debug.LogWarning($"vim.Marker.api.FilterPresets.Change() {change.Count}");
                vim.Marker.api.FilterPresets.Change(change);
            }
        }

        void HandlePresetsSelectedForDelete(List<IssueFilterPresetPresenter> mpresets)
        {
            var remove = IssueFiltersHelper.GetApiPresets(mpresets);
            Debug.LogWarning($"vim.Marker.api.FilterPresets.Delete() {remove.Count}");
            vim.Marker.api.FilterPresets.Delete(remove);
            // The current order is saved after the delete request.
            core.SaveCurrentOrder();
        }

        /// <summary>
        /// The target's index gets one added when the drop prefers below it, and the result is
        /// clamped to 0..Count. For example, a drop below the target at index 3 gives 4. A target
        /// not in the list gives -1, or 0 when below, and -1 is clamped to 0.
        /// </summary>
        private void DragNDropHandler_OnMoveItemByDragRequested(IssueFilterPresetPresenterWrapper item,
                                                                IssueFilterPresetPresenterWrapper target, bool isPreferBelowTarget)
        {
            int newIndex = presets.IndexOf(target.basePresenter);
            if (isPreferBelowTarget)
            {
                newIndex++;
            }
            if (newIndex < 0)
            {
                newIndex = 0;
            }
            else if (newIndex > presets.Count)
            {
                newIndex = presets.Count;
            }
            OnPresetDragged?.Invoke(item.basePresenter, newIndex);
        }

        void HandlePresetsSelectedForExport(List<IssueFilterPresetPresenter> mpresets)
        {
            // Only order entries for the chosen presets are copied into the map that is written
            // out.
            var apiPresets = IssueFiltersHelper.GetApiPresets(mpresets);
            var orderMap = vim.Marker.api.FilterPresets.GetOrderMap();

            var orderMapToSave = new Dictionary<Guid, int>();
            foreach (var preset in apiPresets)
            {
                if (orderMap.TryGetValue(preset.GUID, out var order))
                {
                    orderMapToSave[preset.GUID] = order;
                }
            }

            // With nothing selected, no dialog opens. Otherwise the default file name is the
            // project title plus "_presets" for several presets, or the single preset's name plus
            // "_preset".
            if (apiPresets.Count > 0)
            {
                var defaultName = string.Empty;
                if (apiPresets.Count > 1)
                {
                    defaultName = $"{LoadedProject.Instance.Title}_presets";
                }
                else
                {
                    defaultName = $"{apiPresets[0].Name}_preset";
                }

                // The file is written and the statistic recorded only when the dialog returns ok.
                var onResult = new Action<bool, string>((ok, path) => {
                    if (ok)
                    {
                        vim.Marker.api.FilterPresets.Export(path, apiPresets, orderMapToSave);
                        Statistics.AddStat(StatActionType.ExportedMarkerFilterPresets);
                    }
                });

                var extFilter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(presetExt, "Preset"));

                NativeDialogs.ShowSaveFileDialog(onResult, defaultName, extFilter, presetExt);
            }
        }

        void ImportBtn_clickCallback()
        {
            // Single-file selection only.
            bool multi = false;

            var onResult = new Action<bool, string[]>((chosen, paths) =>
            {
                if (chosen)
                {
                    var apiPresets = new List<MarkerFilterPreset>();
                    var orderMap = new Dictionary<Guid, int>();

                    if (paths.Length == 1)
                    {
                        var resultInfo = vim.Marker.api.FilterPresets.Import(paths[0], out var apiPresetsLocal, out var orderMapLocal);

                        // Null outputs become empty collections, so the loops below need no null
                        // checks.
                        orderMapLocal = orderMapLocal ?? new Dictionary<Guid, int>();
                        apiPresetsLocal = apiPresetsLocal ?? new List<MarkerFilterPreset>();

                        if (resultInfo.IsOk)
                        {
                            apiPresets.AddRange(apiPresetsLocal);
                            foreach (var orderItem in orderMapLocal)
                            {
                                orderMap[orderItem.Key] = orderItem.Value;
                            }
                        }
                    }
                    else if (paths.Length > 1)
                    {
                        // No presets are read in this case, but Import still runs with empty
                        // lists, so OnImportReady fires with nothing to add. The same happens when
                        // reading the file fails.
                        Debug.LogError($"multiple files import is not supported");
                    }

                    Import(apiPresets, orderMap);
                }
            });

            var extFilter = new Dictionary<string, string>() {
                { $"Preset (*.{presetExt})" , $"*.{presetExt}" }
            };

            NativeDialogs.OpenSelectFileDialog(onResult, extFilter, multi);
        }

        /// <summary>
        /// Incoming names are first made unique among the incoming presets. Each is then compared
        /// with personal presets by exact name. A same-named preset with identical rules is only
        /// counted and ends up in neither list. Differing rules make a conflict, and no name match
        /// makes a clean import.
        /// </summary>
        void Import(List<MarkerFilterPreset> apiPresets, Dictionary<Guid, int> orderMap)
        {
            foreach (var p in apiPresets)
            {
                IssueFiltersHelper.AssignUniqueName(p, apiPresets);
            }

            var loadedPresets = core.GetPresetsListLink().FindAll(p => p.type == PresetCore.pType.PERSONAL);
            int sameCnt = 0;

            var conflicts = new List<PresetsImportConflictsMessageBox.IConflict>();
            var notConflictedImportPresets = new List<MarkerFilterPreset>();
            for (int i = 0; i < apiPresets.Count; i++)
            {
                var apiPreset = apiPresets[i];
                var conflictPreset = loadedPresets.Find(p => p.nameStr == apiPreset.Name);
                if (conflictPreset != null)
                {
                    var apiConflictRules = IssueFiltersHelper.CreateApiRulesFromLocal(conflictPreset.filteringPreset);
                    if (IssueFiltersHelper.IsSame(apiPreset.notNullRules(), apiConflictRules))
                    {
                        Debug.LogWarning($"found same rule: {apiPreset.Name}");
                        ++sameCnt;
                    }
                    else
                    {
                        conflicts.Add(new PresetConflict(conflictPreset, apiPreset));
                    }
                }
                else
                {
                    notConflictedImportPresets.Add(apiPreset);
                }
            }

            var onSomeActionDone = new Action(() =>
            {
                // Every item in conflicts was created as a PresetConflict, so the conversion
                // yields no nulls.
                OnImportReady?.Invoke(notConflictedImportPresets, conflicts.ConvertAll(p => p as PresetConflict), orderMap);
            });

            Debug.LogWarning($"total: {apiPresets.Count} conflicts: {conflicts.Count} skippedAsTheSame: {sameCnt}");

            // With conflicts, the message box decides when to call back. Without them, the
            // callback runs at once.
            if (conflicts.Count > 0)
            {
                Singleton<PresetsImportConflictsMessageBox>.Instance.Open(conflicts, onSomeActionDone);
            }
            else
            {
                onSomeActionDone();
            }
        }
    }
}
