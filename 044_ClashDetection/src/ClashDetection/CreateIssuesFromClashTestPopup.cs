/*
 * Popup that gathers issue fields and a comment before issues are created from a clash test. Awake
 * builds the edit context and a create-issue controller bound to the view. Open stores the test
 * and callback, sets up the view and shows a blank create-issue action. OK builds an
 * IssueTemplateData from the test's issue automation customization and the controller's value,
 * then passes it with the comment to the callback. Closing by either path clears the controller,
 * view, callback and test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.IssueAutomation;
using ClashDetection.IssueAutomation.Advanced.CreateIssueComponent;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using input2;

namespace ClashDetection
{
    /// <summary>
    /// The popup is to handle additional information for creation of issues on the client side.
    /// </summary>
    public class CreateIssuesFromClashTestPopup : PopupBase
    {
        [SerializeField] private CreateIssuesFromClashTestPopupView view;
        [SerializeField] private IssueAutomation.IssueAutomationPopup.EditorViews editorViews;

        private CreateIssueComponentController createIssueActionController;
        private IssueAutomation.IssueAutomationEditContext editContext;
        private IClashesTest clashesTest;
        private Action<IssueTemplateData, string> createIssuesCallback;
        private bool isInitializedCreateIssueActionHeight;

        protected override PopupBaseView baseView => view;

        protected override void Awake()
        {
            base.Awake();

            editContext = new IssueAutomation.IssueAutomationEditContext(editorViews);
            
            // Init create issue action
            view.createIssueActionView.SetTotalAvailableWidth(view.GetTotalAvailableWidthForCreateIssueAction());
            createIssueActionController = new CreateIssueComponentController();
            createIssueActionController.SetView(view.createIssueActionView, editContext);
            createIssueActionController.OnHeightUpdateRequired += RefreshCreateIssueActionHeight;
            view.AddFillWithDefaultClickHandler(FillWithDefault);
        }

        /// <summary>
        /// Sets both the layout's min and preferred height to the controller's estimate for the
        /// current available width. It runs whenever the controller asks, and on the first Open if
        /// it has not run yet.
        /// </summary>
        private void RefreshCreateIssueActionHeight()
        {
            isInitializedCreateIssueActionHeight = true;
            var width = view.GetTotalAvailableWidthForCreateIssueAction();
            var height = createIssueActionController.GetEstimateHeight(width, view.createIssueActionView);
            view.createIssueActionLayout.minHeight = view.createIssueActionLayout.preferredHeight = height;
        }
        
        public void Open(IClashesTest clashesTest, int issuesCount, Action<IssueTemplateData, string> createIssuesCallback)
        {
            // A null test or callback makes Open a silent no-op, and the popup stays hidden.
            if (clashesTest == null || createIssuesCallback == null)
                return;
            
            this.clashesTest = clashesTest;
            this.createIssuesCallback = createIssuesCallback;
            // The fill-with-default button is shown only when the test's customization has default
            // issue fields.
            view.HasDefaultValues = clashesTest.Revision.Customization.IssueAutomation.HasDefaultIssueFields();
            view.IssueCount = issuesCount;
            
            // Each Open starts from a new empty action, since closing clears the controller.
            createIssueActionController.Refresh(new SAdvancedAutomationActionCreateIssue(), false);
            if (!isInitializedCreateIssueActionHeight)
                RefreshCreateIssueActionHeight();
            SetIsActive(true);
        }

        protected override void OnCloseWithOkHandler()
        {
            var issueData = new IssueTemplateData("Clash");
            issueData.FillClashIssueFromAdvancedAutomationRule(clashesTest.Revision.Customization.IssueAutomation, createIssueActionController.Value);
            // The callback must run before SetIsActive(false), because hiding nulls clashesTest
            // and createIssuesCallback.
            createIssuesCallback.Invoke(issueData, view.CommentText);
            
            SetIsActive(false);
        }

        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
        }

        protected override void SetIsActive(bool value)
        {
            base.SetIsActive(value);

            // Cleanup happens only on hide, which readies the popup for the next Open.
            if (!value)
            {
                createIssueActionController.Clear();
                view.Clear();
                createIssuesCallback = null;
                clashesTest = null;
            }
        }

        private void FillWithDefault()
        {
            // Replaces the current values with the action derived from the customization's simple
            // automation. This reads clashesTest, which is null once the popup has closed.
            var action = clashesTest.Revision.Customization.IssueAutomation.GetCreateIssueActionBySimpleAutomation();
            createIssueActionController.Refresh(action, false);
        }
        
        protected override IEnumerable<TriggerData> GetTriggers()
        {
            // Return confirms and Escape cancels.
            return new List<TriggerData>
            {
                baseView.ButtonOk.Generate(new HotKeyConfig(KeyCode.Return)),
                baseView.ButtonCancel.Generate(new HotKeyConfig(KeyCode.Escape))
            };
        }

        public override void Consume(IReusableData inputData)
        {
            // The edit context sees input before the base popup handles it.
            editContext.Consume(inputData);
            base.Consume(inputData);
        }
        
        protected override void FillCustomConsumers(Input2Log log)
        {
            editContext.Fill(log);
        }
    }
}
