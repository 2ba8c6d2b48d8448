/*
 * Adapts a DatePickerDropdown to the field-editor interface for a nullable date. The constructor
 * subscribes once to the dropdown's finish event; each Refresh swaps in the caller's callbacks and
 * the initial value, so no resubscription is needed. The finish event is translated: Done reports
 * null or the wrapped date through OnDone, and Cancel calls OnCancel. Escape collapses through
 * CollapseWithCancel, while Enter only sets Expanded to false and leaves the reported result to
 * the dropdown.
 */
using System;
using System.Collections.Generic;

using UnityEngine;


using RefNullableDateTime = RefNullable<System.DateTime>;

namespace info
{
    public sealed class GUIMarkerEditDate6 : IFieldEditorConsumer<IssueInfoData.DateEdit>
    {
        private DatePickerDropdown editorUI;

        private Action<RefNullableDateTime> OnDone;
        private Action OnCancel;

        public RectTransform RectTransform { get { return editorUI.RectTransform; } }

        string IFieldEditor.Title { set { } }

        public GUIMarkerEditDate6(DatePickerDropdown editorUI)
        {
            this.editorUI = editorUI;
            // One subscription serves every edit session, because the callbacks it forwards to are
            // replaced through fields.
            editorUI.OnFinishedPickingValue += EditorUI_OnFinishedPickingValue;


            // init hotkeys
            InitHotkeys();
        }

        #region IRefreshableBy<DateEdit>

        void IRefreshableBy<IssueInfoData.DateEdit>.Refresh(IssueInfoData.DateEdit data)
        {
            OnDone = data.OnReturn;
            OnCancel = data.OnCancel;
            
            // The first two flags are always true; only the third depends on whether the data
            // allows no value.
            editorUI.SetAvailableButtons(true, true, data.canSelectNone);
            // A date that MarkersHelperShared.IsDeadlineNone treats as none is shown as an empty
            // value (null).
            editorUI.CurrentValue = MarkersHelperShared.IsDeadlineNone(data.date) ? (DateTime?)null : data.date;
        }

        #endregion

        #region Cleanable.Clear

        public void Clear()
        {
            // Clearing also empties the shown value, so a later open before a Refresh starts
            // blank.
            editorUI.CurrentValue = null;

            OnDone = null;
            OnCancel = null;
        }

        #endregion

        #region Toggle stuff

        public bool IsOpen { get { return editorUI.Expanded; } }
        public void ToggleVisible(bool visible)
        {
            editorUI.Expanded = visible;
        }

        #endregion

        void EditorUI_OnFinishedPickingValue(DatePickerDropdown.EditResult result, DateTime? value)
        {
            // Any EditResult other than Done or Cancel is ignored, and no callback fires for it.
            switch (result)
            {
                case DatePickerDropdown.EditResult.Done:

                    // Done with no value reports null through OnDone, which is distinct from a
                    // cancel.
                    if (value.HasValue == false)
                    {
                        OnDone?.Invoke(null);
                    }
                    else
                    {
                        OnDone?.Invoke(new RefNullableDateTime(value.Value));
                    }
                    break;
                case DatePickerDropdown.EditResult.Cancel:

                    OnCancel?.Invoke();
                    break;
            }
        }

        #region input2 consumers

        #region IToggleConsumer

        public bool IsActive { get { return editorUI.Expanded; } }

        #endregion

        List<input2.TriggerData> triggers;

        void InitHotkeys()
        {
            this.triggers = new List<input2.TriggerData>
            {
                new input2.TriggerData("Esc", HandleEscapeHotkey, new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
                new input2.TriggerData("Enter", HandleEnterHotkey, new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };
        }

        void HandleEscapeHotkey()
        {
            editorUI.CollapseWithCancel();
        }

        void HandleEnterHotkey()
        {
            // Unlike Escape, this does not go through CollapseWithCancel; which result the
            // dropdown then raises is decided inside it.
            editorUI.Expanded = false;
        }

        public void Consume(input2.IReusableData inputData)
        {
            input2.Strategy.Consume(inputData, triggers);
        }

        public void Fill(input2.Input2Log log)
        {
            UIHelperShared.Fill(log, triggers, true);
        }

        #endregion
    }
}
