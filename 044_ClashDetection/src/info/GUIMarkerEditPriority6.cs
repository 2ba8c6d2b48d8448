/*
 * Adapts a PriorityPickerDropdown to the field-editor interface for a nullable priority. The
 * constructor subscribes to the dropdown's pick, reset and expanded-changed events once. A picked
 * priority is returned wrapped, and reset returns null. Every change that leaves the dropdown
 * collapsed calls OnCancel. Refresh and Clear swap the callbacks and set the shown selection.
 */
using System;

using vim;

using input2;
using UnityEngine;

namespace info
{
	public class GUIMarkerEditPriority6 : IFieldEditorConsumer<IssueInfoData.PriorityEdit>
	{
		PriorityPickerDropdown editorUI;

		Action<RefNullable<Marker.PriorityEnum>> OnReturn;
		Action OnCancel;

        public RectTransform RectTransform { get { return editorUI.RectTransform; } }

        string IFieldEditor.Title { set { } }

		public GUIMarkerEditPriority6(PriorityPickerDropdown editorUI)
		{
			this.editorUI = editorUI;
            this.editorUI.OnUserSelectedPriority += EditorUI_OnUserSelectedPriority;
            this.editorUI.OnUserSelectedReset += EditorUI_OnUserSelectedReset;
            this.editorUI.OnExpandedChanged += EditorUI_OnExpandedChanged;
		}

        private void EditorUI_OnUserSelectedPriority(Marker.PriorityEnum priorityEnum)
        {
            // Wraps the enum so that "no priority" can be sent as null by the reset handler.
            OnReturn?.Invoke(new RefNullable<Marker.PriorityEnum>(priorityEnum));
        }

        private void EditorUI_OnUserSelectedReset()
        {
            OnReturn?.Invoke(null);
        }

        private void EditorUI_OnExpandedChanged()
        {
            // Checks only the collapsed state, not whether a priority was picked, so OnCancel runs
            // on any collapse while callbacks are set.
            if (!editorUI.Expanded && OnCancel != null)
                OnCancel();
        }

		#region IRefreshableBy<PriorityEdit>

		public void Refresh(IssueInfoData.PriorityEdit data)
		{
			// explicit process empty version to make clean state
			editorUI.RefreshResetAvailable(data.canSelectNone);
            // Reset availability and selection are pushed to the view before the new callbacks are
            // stored, so any event raised by these calls reaches the previously stored callbacks.
            editorUI.RefreshSelection(data.toSelect);

			OnReturn = data.OnReturn;
            OnCancel = data.OnCancel;
		}

		#endregion
        #region Cleanable.Clear

        public void Clear()
        {
            OnReturn = null;
            OnCancel = null;

            // Clear also empties the selection, unlike the callback-only Clear in the date-offset
            // editor.
            editorUI.RefreshSelection(null);
        }

        #endregion

        #region Toggle stuff

        public bool IsOpen { get { return editorUI.Expanded; } }
        public void ToggleVisible(bool enable)
        {
            editorUI.Expanded = enable;
        }

        #endregion

        #region input2 consumers

        #region IToggleConsumer

        bool IToggleConsumer.IsActive
        {
            get
            {
                return editorUI.Expanded;
            }
        }

        #endregion

        void IConsumer.Consume(IReusableData inputData)
        {
            // Input is handled entirely by the dropdown.
            editorUI.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            editorUI.Fill(log);
        }

        #endregion
    }
}
