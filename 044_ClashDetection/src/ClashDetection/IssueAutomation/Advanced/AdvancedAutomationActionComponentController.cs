/*
 * Drives one action row of the advanced automation editor. It holds the action data in Value,
 * draws it into an AdvancedAutomationActionView, and nests a CreateIssueComponentController for
 * the issue fields. SetView must bind a view before the button can be clicked, and ReleaseView
 * undoes that binding. Edits in the nested controller rebuild Value and raise OnValueChanged.
 * Choosing a new type is only requested upward through OnSwitchTypeRequested, so the owner builds
 * the new data and calls Refresh. A null CreateIssue means the action creates no issue.
 */
using System;
using aux;
using ClashDetection.IssueAutomation.Advanced.CreateIssueComponent;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationActionComponentController
    {
        public enum Role
        {
            ConditionalAction,
            DefaultAction,
        }

        public SAdvancedAutomationAction Value { get; private set; } = AdvancedAutomationDefaults.GetEmptyActionData();

        public event Action OnValueChanged;
        public event Action<AdvancedAutomationActionType> OnSwitchTypeRequested;
        public event Action OnHeightUpdateRequired;

        private AdvancedAutomationActionView view;

        private readonly CreateIssueComponentController createIssueActionController = new CreateIssueComponentController();
        private IssueAutomationEditContext editContext;

        private Role role;
        private bool isViewOnly;
        private bool isEditingActionType;


        /// <summary>
        /// Subscribed once, because the nested controller is created together with this object and
        /// is never replaced; binding a view is handled separately in SetView.
        /// </summary>
        public AdvancedAutomationActionComponentController()
        {
            createIssueActionController.OnValueChanged += CreateIssueActionController_OnValueChanged;
            createIssueActionController.OnHeightUpdateRequired += CreateIssueActionController_OnHeightUpdateRequired;
        }

        public void Refresh(SAdvancedAutomationAction data, bool isViewOnly, Role role)
        {
            // role and isViewOnly are stored before the nested controller is refreshed, because
            // RefreshCreateIssueActionController reads isViewOnly.
            this.role = role;
            this.isViewOnly = isViewOnly;

            Value = data;
            RefreshCreateIssueActionController(data);

            RefreshView();
        }

        public void Clear()
        {
            Value = AdvancedAutomationDefaults.GetEmptyActionData();
            createIssueActionController.Clear();

            RefreshView();
        }


        public void SetView(AdvancedAutomationActionView view, IssueAutomationEditContext editContext)
        {
            this.view = view;
            this.editContext = editContext;

            createIssueActionController.SetView(view.createIssueActionView, editContext);
            view.actionTypeBtn.OnClick.AddListener(ActionTypeBtn_OnClick);
        }

        public void ReleaseView()
        {
            createIssueActionController.ReleaseView();
            view.actionTypeBtn.OnClick.RemoveListener(ActionTypeBtn_OnClick);
            view = null;
            editContext = null;
        }

        public void RefreshView()
        {
            // Without a bound view nothing is drawn, but Value stays current for a later refresh.
            if (view != null)
            {
                var noConditions = Value.CreateIssue != null;

                view.actionTypeBtnText.text = noConditions
                    ? UserText.IssueAutomation_CreateIssue
                    : UserText.IssueAutomation_DontCreateIssue;

                view.actionTypeBtn.SetInteractable(!isViewOnly);
                // The button stays toggled while the type picker is open, as tracked by
                // isEditingActionType.
                view.actionTypeBtn.SetState(isEditingActionType);

                view.conditionThenOtherwiseLabel.text = role == Role.ConditionalAction
                    ? UserText.IssueAutomation_Advanced_ConditionTHEN
                    : UserText.IssueAutomation_Advanced_ConditionOTHERWISE;

                createIssueActionController.RefreshLocale();
            }
        }

        public float GetEstimateHeight(float totalAvailableWidth, AdvancedAutomationActionView prefab)
        {
            // Row height is estimated from the prefab, so no live view is needed. A no-issue
            // action takes staticHeight alone. A create-issue action adds the nested area,
            // measured at the width left after both paddings, plus createIssueAreaBaseHeight. For
            // example, 40 + 120 + 16 = 176.
            var result = prefab.staticHeight;

            if (Value.CreateIssue != null)
            {
                var freeWidth = prefab.GetFreeWidthForCreateIssueAction(totalAvailableWidth);
                var createIssueAreaHeight = createIssueActionController.GetEstimateHeight(freeWidth, prefab.createIssueActionView);
                result += createIssueAreaHeight;
                result += prefab.createIssueAreaBaseHeight;
            }

            return result;
        }


        private void RefreshCreateIssueActionController(SAdvancedAutomationAction data)
        {
            if (data.CreateIssue != null)
            {
                createIssueActionController.Refresh(data.CreateIssue, isViewOnly);
            }
            else
            {
                createIssueActionController.Clear();
            }
        }


        private void ActionTypePicker_OnDone(bool isConfirmChanges, AdvancedAutomationActionType actionType)
        {
            // A confirmed pick is only forwarded and Value is left unchanged, so the owner must
            // call Refresh with new data. A cancel only redraws, to clear the toggled button.
            isEditingActionType = false;
            if (isConfirmChanges)
            {
                OnSwitchTypeRequested?.Invoke(actionType);
                OnHeightUpdateRequired?.Invoke();
            }
            else
            {
                RefreshView();
            }
        }


        private void ActionTypeBtn_OnClick()
        {
            editContext.OpenActionTypeEdit(view.actionTypeBtnTransform, ActionTypePicker_OnDone);
            // Set after the picker opens and redrawn at once so the button shows as toggled;
            // ActionTypePicker_OnDone clears it again.
            isEditingActionType = true;
            RefreshView();
        }

        private void CreateIssueActionController_OnHeightUpdateRequired()
        {
            OnHeightUpdateRequired?.Invoke();
        }

        private void CreateIssueActionController_OnValueChanged()
        {
            // Value is rebuilt from the nested controller's data, so any edit there turns Value
            // into a create-issue action.
            Value = new SAdvancedAutomationAction
            {
                CreateIssue = createIssueActionController.Value,
            };
            OnValueChanged?.Invoke();
        }
    }
}
