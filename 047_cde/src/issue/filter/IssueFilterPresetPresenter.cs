/*
 * Presents one filter preset as a selectable, toggleable list item whose view reflects a
 * PresetCore and a per-item State. Identity, name, type and broken flag are read straight from the
 * core, and sorting defers to the core's own comparison. Owners move the item between normal,
 * rename, delete, share, export and reorder states through the Enter methods, ResumeNormalMode and
 * FinishRename, each either refreshing the view or setting the toggle. View events such as double
 * clicks, mode-toggle clicks and finished input are passed on as this presenter's own events,
 * while typed text is kept only in rename state.
 */
using Localization;
using System;
using ui;
using ui.groups_list;
using UnityEngine;
using ui6;
namespace issue.filter
{

    public class IssueFilterPresetPresenter : SelectableToggleablePresenter<IIssueFilterPresetView, PresetCore>, IGotName, IComparable<IssueFilterPresetPresenter>, IFilterable, IFilterableByString
    {
        #region ActionsDelegates

        public event Action OnSelectForModeClick;
        public event Action OnSelectForModeShiftClick;
        public event Action OnDoubleClick;
        public event Action OnInputFinish;

        public event Action OnBrokenClick;

        #endregion

        public string currentRenameString { get; private set; }
        public State CurrentState { get; private set; }

        /// <summary>
        /// Set by EnterDeleteState and left unchanged by later state changes.
        /// </summary>
        public bool hasRightsToDeleteShared;

        public PresetCore core { get; private set; }
        public System.Guid GUID { get { return core.GUID; } }
        public PresetCore.pType type { get { return core.type; } }
        public string nameStr { get { return core.nameStr; } }
        public bool isBroken { get { return core.IsBroken; } }

        /// <summary>
        /// Text search over presets matches against the preset name.
        /// </summary>
        string IFilterableByString.filterString => nameStr;

        /// <summary>
        /// Null while no view is attached.
        /// </summary>
        public RectTransform DragArea { get { return View?.DragArea; } }
        public RectTransform DropArea { get { return View?.DropArea; } }

        public IssueFilterPresetPresenter(PresetCore core, IIssueFilterPresetView prefab)
            : base(core, prefab, prefab.Height)
        {
            this.core = core;
            // A new item starts in normal state with an empty rename string.
            CurrentState = State.NORMAL;
            currentRenameString = string.Empty;
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();

            View.OnDoubleClick += HandleAreaDoubleClicked;
            View.OnBrokenClick += View_OnBrokenClick;
            View.OnInputFinish += HandleInputFinished;
            View.OnInputChanged += HandleInputChanged;
            View.OnSomeModeToggleClicked += HandleSomeModeToggleClicked;
            View.OnSomeModeToggleShiftClicked += HandleSomeModeTogglShiftClicked;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();

            View.OnDoubleClick -= HandleAreaDoubleClicked;
            View.OnBrokenClick -= View_OnBrokenClick;
            View.OnInputFinish -= HandleInputFinished;
            View.OnInputChanged -= HandleInputChanged;
            View.OnSomeModeToggleClicked -= HandleSomeModeToggleClicked;
            View.OnSomeModeToggleShiftClicked -= HandleSomeModeTogglShiftClicked;
        }

        #region callback

        public void HandleCoreChanged()
        {
            RefreshView();
        }
        #endregion

        public void EnterShareState()
        {
            CurrentState = State.SHARE;
            // In share state the toggle starts on exactly when the preset is already shared.
            Toggle(core.type == PresetCore.pType.SHARED);
        }

        public void EnterDeleteState(bool hasRightsToDeleteShared)
        {
            this.hasRightsToDeleteShared = hasRightsToDeleteShared;
            CurrentState = State.DELETE;
            // Delete state always starts with the toggle off, whatever the rights.
            Toggle(false);
        }

        public void EnterExportState(bool selected)
        {
            CurrentState = State.EXPORT;
            Toggle(selected);
        }

        public void EnterReorderState()
        {
            CurrentState = State.REORDER;
            RefreshView();
        }

        public void ResumeNormalMode()
        {
            CurrentState = State.NORMAL;
            RefreshView();
        }

        public void EnterRenameState(string renameString)
        {
            CurrentState = State.RENAME;
            currentRenameString = renameString;
            RefreshView();

            // Focus is requested only if a view is attached, after it has been refreshed into
            // rename state.
            View?.FocusRenameField();
        }

        public void FinishRename()
        {
            CurrentState = State.NORMAL;
            // currentRenameString is not cleared here, so it still holds the last typed text.
            RefreshView();
        }

        protected override void RefreshView()
        {
            // Without an attached view the call does nothing.
            if (IsViewExist)
            {
                View.Refresh(this);
            }
        }

        void HandleSomeModeToggleClicked()
        {
            OnSelectForModeClick?.Invoke();
        }

        void HandleSomeModeTogglShiftClicked()
        {
            OnSelectForModeShiftClick?.Invoke();
        }

        void HandleInputChanged(string text)
        {
            // Outside rename state typed text is ignored; in rename state it is stored and written
            // back to the field through SetRenameStringSilent.
            if(CurrentState== State.RENAME)
            {
                currentRenameString = text;
                View.SetRenameStringSilent(currentRenameString);
            }
        }

        void HandleAreaDoubleClicked()
        {
            OnDoubleClick?.Invoke();
        }

        void HandleInputFinished()
        {
            OnInputFinish?.Invoke();
        }

        void View_OnBrokenClick()
        {
            OnBrokenClick?.Invoke();
        }

        public enum State
        {
            NORMAL,
            RENAME,
            DELETE,
            SHARE,
            EXPORT,
            REORDER
        }

        public static bool CanRenamePreset(IssueFilterPresetPresenter model, Boolean hasRights)
        {
            // Both checks hand the wrapped core to IssueFiltersHelper.
            return IssueFiltersHelper.CanRenamePreset(model.core, hasRights);
        }

        public static bool CanRemovePreset(IssueFilterPresetPresenter model, bool hasRights)
        {
            return IssueFiltersHelper.CanRemovePreset(model.core, hasRights);
        }

        public int CompareTo(IssueFilterPresetPresenter other)
        {
            // other must not be null, because its core is read directly.
            return core.CompareTo(other.core);
        }
    }
}
