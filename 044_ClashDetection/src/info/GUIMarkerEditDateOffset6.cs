/*
 * Wraps a SimpleDeadlinePickerDropdown as the editor for a deadline expressed as
 * DerivativeDateData. Refresh passes the data and the none-allowed flag to the dropdown and stores
 * the caller's callbacks. The dropdown's selection-done event maps Cancel to OnCancel and Apply to
 * OnReturn with the chosen data. All input handling is forwarded to the dropdown.
 */
using System;

using UnityEngine;

namespace info
{
    public sealed class GUIMarkerEditDateOffset6 : IFieldEditorConsumer<IssueInfoData.DateOffsetEdit>
    {
        SimpleDeadlinePickerDropdown editorUI;

        System.Action<Date.DerivativeDateData> OnReturn;
        System.Action OnCancel;

        public RectTransform RectTransform { get { return editorUI.RectTransform; } }

        string IFieldEditor.Title { set { } }

        public GUIMarkerEditDateOffset6(SimpleDeadlinePickerDropdown editorUI)
        {
            this.editorUI = editorUI;
            editorUI.OnUserSelectionDone += EditorUI_OnUserSelectionDone;
        }

        public void Refresh(IssueInfoData.DateOffsetEdit data)
        {
            OnReturn = data.OnReturn;
            OnCancel = data.OnCancel;
            // The second argument is always false here; only the last flag comes from the data.
            editorUI.Refresh(data.dateData, false, data.canSelectNone);
        }

        public void Clear()
        {
            // Only the callbacks are dropped; the dropdown keeps its state until the next Refresh
            // repopulates it.
            OnReturn = null;
            OnCancel = null;
        }

        #region Toggle stuff

        public bool IsOpen { get { return editorUI.Expanded; } }
        public void ToggleVisible(bool enable)
        {
            // Opening sets Expanded, but closing goes through ForceCancelAndCollapse instead of
            // setting Expanded to false.
            if (enable)
                editorUI.Expanded = enable;
            else
                editorUI.ForceCancelAndCollapse(); // custom method which really turns cupboard off
        }

        #endregion

        void EditorUI_OnUserSelectionDone(SimpleDeadlinePickerDropdown.eUserSelectionResult result, Date.DerivativeDateData dateData)
        {
            // Any result other than Cancel or Apply triggers no callback.
            switch (result)
            {
                case SimpleDeadlinePickerDropdown.eUserSelectionResult.Cancel:

                    OnCancel?.Invoke();
                    break;
                case SimpleDeadlinePickerDropdown.eUserSelectionResult.Apply:

                    OnReturn?.Invoke(dateData);
                    break;
            }
        }

        #region input2 consumers

        #region IToggleConsumer

        bool input2.IToggleConsumer.IsActive
        {
            get
            {
                return editorUI.Expanded;
            }
        }

        #endregion

        #region IConsumer

        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            // Hotkeys and clicks are handled entirely by the dropdown; this class adds no triggers
            // of its own.
            editorUI.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            editorUI.Fill(log);
        }

        #endregion
        #endregion
    }
}
