/*
 * A Unity component that lays out the simple issue automation tab: it holds the serialized info
 * views and creates one field controller per view. Init must run before RefreshFields, because
 * Init builds allFields. RefreshFields then passes the clash test and the view-only mode to every
 * controller, while RefreshLocale only redraws them. Edits are written when each field's editor
 * completes, so the commit and switch checks have nothing pending and report success at once. A
 * stamp edit triggers a redraw of the other fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Simple
{
    public class SimpleAutomationPopupTab : MonoBehaviour, IIssueAutomationPopupTab
    {
        [SerializeField] private Canvas mainCanvas;
        [SerializeField] private float preferredWidth;
        [SerializeField] private StampEditableInfo stampInfo;
        [SerializeField] private info.IssueTypeEditableInfoView customTypeInfo;
        [SerializeField] private info.PriorityEditableInfoView priorityInfo;
        [SerializeField] private info.CommonExpandableEditableInfoView deadlineInfo;
        [SerializeField] private info.CommonExpandableEditableInfoView assigneeInfo;
        [SerializeField] private info.ListEditableInfoView watchersInfo;
        [SerializeField] private info.ListEditableInfoView tagsInfo;

        private List<IFieldController> allFields = new List<IFieldController>();

        private StampFieldController stampFieldController;

        public bool Visible
        {
            // Showing or hiding the tab only enables or disables its canvas; the controllers and
            // their data are left untouched.
            get { return mainCanvas.enabled; }
            set { mainCanvas.enabled = value; }
        }

        public float PreferredWidth
        {
            get { return preferredWidth; }
        }

        public void Init(IssueAutomationEditContext editContext)
        {
            // Widths are set before the controllers are created, because each controller
            // constructor draws its view right away.
            deadlineInfo.SetTotalAvailableWidth(preferredWidth);
            assigneeInfo.SetTotalAvailableWidth(preferredWidth);
            watchersInfo.SetTotalAvailableWidth(preferredWidth);
            tagsInfo.SetTotalAvailableWidth(preferredWidth);

            stampFieldController =
                new StampFieldController(stampInfo, editContext);
            stampFieldController.OnChangesApplied += StampFieldController_OnChangesApplied;
            allFields.Add(stampFieldController);
            allFields.Add(new CustomTypeFieldController(customTypeInfo, editContext));
            allFields.Add(new PriorityFieldController(priorityInfo, editContext));
            allFields.Add(new AssigneeFieldController(assigneeInfo, editContext));
            allFields.Add(new DeadlineFieldController(deadlineInfo, editContext));
            allFields.Add(new WatchersFieldController(watchersInfo, editContext));
            allFields.Add(new TagsFieldController(tagsInfo, editContext));
        }

        public void RefreshFields(ClashDetection.TestPanel.ClashTestDataWrapper clashTest, bool isViewOnly)
        {
            foreach (var field in allFields)
            {
                field.RefreshData(clashTest, isViewOnly);
            }
        }

        /// <summary>
        /// Redraws each field from the clash test it already holds, without calling RefreshData.
        /// </summary>
        public void RefreshLocale()
        {
            foreach (var field in allFields)
            {
                field.RefreshView();
            }
        }

        public void TryCommitEditedState(Action<bool> callback)
        {
            callback?.Invoke(true);
        }

        public void TryPrepareSwitchToOtherType(Action<bool> callback)
        {
            callback?.Invoke(true);
        }

        private void StampFieldController_OnChangesApplied()
        {
            foreach (var field in allFields)
            {
                // The stamp field is skipped because its own HandleEditViewClosed redraws it right
                // after this event.
                if (field == stampFieldController) continue;

                field.RefreshView();
            }
        }
    }
}
