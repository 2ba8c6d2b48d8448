/*
 * Coordinates the seven field controllers that make up the create-issue action editor and holds
 * the action data they all read. Refresh pushes one data object into every field. Each field's
 * change request is turned into a new data value through the matching setter, the affected field
 * is refreshed from it, and OnValueChanged tells the owner. The view can be attached before or
 * after data arrives: SetView wires each field to its sub-view and keeps the whole view hidden
 * until Refresh has supplied data, and Clear hides it again. Changes that can alter the height of
 * the list fields also raise OnHeightUpdateRequired.
 */
using System;
using System.Collections.Generic;
using Evvirel.Clashes;
using info;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public class CreateIssueComponentController
    {
        private readonly StampFieldController stampField = new StampFieldController();
        private readonly PriorityFieldController priorityField = new PriorityFieldController();
        private readonly CustomTypeFieldController customTypeField = new CustomTypeFieldController();
        private readonly DeadlineFieldController deadlineField = new DeadlineFieldController();
        private readonly AssigneeFieldController assigneeField = new AssigneeFieldController();
        private readonly WatchersFieldController watchersField = new WatchersFieldController();
        private readonly TagsFieldController tagsField = new TagsFieldController();
        
        private CreateIssueActionView view;
        private bool isViewOnly;
        /// <summary>
        /// Set by Refresh and reset by Clear; SetView uses it to decide visibility when a view is
        /// attached after data.
        /// </summary>
        private bool hasAnyData;
        /// <summary>
        /// Starts as an empty action so Value has an object before the first Refresh.
        /// </summary>
        private SAdvancedAutomationActionCreateIssue currentData = new SAdvancedAutomationActionCreateIssue();
        public SAdvancedAutomationActionCreateIssue Value => currentData;
        public event Action OnValueChanged;
        public event Action OnHeightUpdateRequired;
        
        /// <summary>
        /// Subscriptions are made once here and never removed, so the fields live as long as this
        /// controller.
        /// </summary>
        public CreateIssueComponentController()
        {
            stampField.OnChangeValueRequested += StampField_OnChangeValueRequested;
            priorityField.OnChangeValueRequested += PriorityField_OnChangeValueRequested;
            customTypeField.OnChangeValueRequested += CustomTypeField_OnChangeValueRequested;
            deadlineField.OnChangeValueRequested += DeadlineField_OnChangeValueRequested;
            assigneeField.OnChangeValueRequested += AssigneeField_OnChangeValueRequested;
            watchersField.OnChangeValueRequested += WatchersField_OnChangeValueRequested;
            tagsField.OnChangeValueRequested += TagsField_OnChangeValueRequested;
            watchersField.OnExpandedChanged += WatchersField_OnExpandedChanged;
            tagsField.OnExpandedChanged += TagsField_OnExpandedChanged;
        }
        
        /// <summary>
        /// Stores the data and the mode and forwards both to every field, so each one re-reads its
        /// own part of the action.
        /// </summary>
        public void Refresh(SAdvancedAutomationActionCreateIssue data, bool isViewOnly)
        {
            if (view != null)
            {
                view.Visible = true;
            }

            this.isViewOnly = isViewOnly;
            currentData = data;
            hasAnyData = true;
            
            stampField.RefreshData(data, isViewOnly);
            priorityField.RefreshData(data, isViewOnly);
            customTypeField.RefreshData(data, isViewOnly);
            deadlineField.RefreshData(data, isViewOnly);
            assigneeField.RefreshData(data, isViewOnly);
            watchersField.RefreshData(data, isViewOnly);
            tagsField.RefreshData(data, isViewOnly);
        }

        /// <summary>
        /// Replaces the data with a fresh empty action rather than null, so Value stays usable, and
        /// hides the view until the next Refresh.
        /// </summary>
        public void Clear()
        {
            currentData = new SAdvancedAutomationActionCreateIssue();
            
            hasAnyData = false;
            stampField.Clear();
            priorityField.Clear();
            customTypeField.Clear();
            deadlineField.Clear();
            assigneeField.Clear();
            watchersField.Clear();
            tagsField.Clear();

            if (view != null)
            {
                view.Visible = false;
            }
        }
        
        /// <summary>
        /// Each field is wired to its matching sub-view and the shared edit context; visibility
        /// then follows whether any data has been supplied yet.
        /// </summary>
        public void SetView(CreateIssueActionView view, IssueAutomationEditContext editContext)
        {
            this.view = view;

            stampField.SetView(view.stampInfo, editContext);
            priorityField.SetView(view.priorityInfo, editContext);
            customTypeField.SetView(view.customTypeInfo, editContext);
            deadlineField.SetView(view.deadlineInfo, editContext);
            assigneeField.SetView(view.assigneeInfo, editContext);
            watchersField.SetView(view.watchersInfo, editContext);
            tagsField.SetView(view.tagsInfo, editContext);
            
            if (hasAnyData)
            {
                view.Visible = true;
            }
            else
            {
                view.Visible = false;
            }
        }
        
        /// <summary>
        /// Detaches every field from its sub-view before dropping the view reference; the data is
        /// kept, so a later SetView shows the same values.
        /// </summary>
        public void ReleaseView()
        {
            stampField.ReleaseView();
            priorityField.ReleaseView();
            customTypeField.ReleaseView();
            deadlineField.ReleaseView();
            assigneeField.ReleaseView();
            watchersField.ReleaseView();
            tagsField.ReleaseView();
            view = null;
        }

        /// <summary>
        /// Redraws each field from the data it already holds, without re-reading the action.
        /// </summary>
        public void RefreshLocale()
        {
            stampField.RefreshView();
            priorityField.RefreshView();
            customTypeField.RefreshView();
            deadlineField.RefreshView();
            assigneeField.RefreshView();
            watchersField.RefreshView();
            tagsField.RefreshView();
        }
        
        /// <summary>
        /// Unlike the other handlers, a stamp change runs the full Refresh, so all seven fields
        /// re-read the new action and the view is made visible.
        /// </summary>
        private void StampField_OnChangeValueRequested(IssueAutomationHelperShared.StampRef value)
        {
            currentData = currentData.SetCreateIssueActionStamp(value);
            Refresh(currentData, isViewOnly);
            OnValueChanged?.Invoke();
        }

        private void PriorityField_OnChangeValueRequested(RefNullable<vim.Marker.PriorityEnum> value)
        {
            // The setter's return value replaces currentData; only this field is redrawn, then the
            // owner is notified.
            currentData = currentData.SetCreateIssueActionPriority(value);
            priorityField.RefreshData(currentData, isViewOnly);
            OnValueChanged?.Invoke();
        }
        
        private void CustomTypeField_OnChangeValueRequested(string value)
        {
            currentData = currentData.SetCreateIssueActionCustomType(value);
            customTypeField.RefreshData(currentData, isViewOnly);
            OnValueChanged?.Invoke();
        }
        
        private void DeadlineField_OnChangeValueRequested(Date.DerivativeDateData value)
        {
            currentData = currentData.SetCreateIssueActionDeadline(value);
            deadlineField.RefreshData(currentData, isViewOnly);
            OnValueChanged?.Invoke();
        }
        
        private void AssigneeField_OnChangeValueRequested(string value)
        {
            currentData = currentData.SetCreateIssueActionAssignee(value);
            assigneeField.RefreshData(currentData, isViewOnly);
            OnValueChanged?.Invoke();
        }
        
        /// <summary>
        /// Watcher and tag lists can change their row count, so besides the value change the owner
        /// is asked to recompute the height.
        /// </summary>
        private void WatchersField_OnChangeValueRequested(List<string> value)
        {
            currentData = currentData.SetCreateIssueActionWatchers(value);
            watchersField.RefreshData(currentData, isViewOnly);
            OnValueChanged?.Invoke();
            OnHeightUpdateRequired?.Invoke();
        }
        
        private void TagsField_OnChangeValueRequested(List<string> value)
        {
            currentData = currentData.SetCreateIssueActionTags(value);
            tagsField.RefreshData(currentData, isViewOnly);
            OnValueChanged?.Invoke();
            OnHeightUpdateRequired?.Invoke();
        }

        /// <summary>
        /// Expanding or collapsing a list field changes the height without changing data, so only
        /// the height request is raised.
        /// </summary>
        private void TagsField_OnExpandedChanged()
        {
            OnHeightUpdateRequired?.Invoke();
        }
        
        private void WatchersField_OnExpandedChanged()
        {
            OnHeightUpdateRequired?.Invoke();
        }

        /// <summary>
        /// Height is estimated on the given prefab from the current watchers and tags view data,
        /// the two fields that report height changes.
        /// </summary>
        public float GetEstimateHeight(float totalAvailableWidth, CreateIssueActionView prefab)
        {
            return prefab.GetEstimateHeight(totalAvailableWidth, watchersField.GetViewData(), tagsField.GetViewData());
        }
    }
}
