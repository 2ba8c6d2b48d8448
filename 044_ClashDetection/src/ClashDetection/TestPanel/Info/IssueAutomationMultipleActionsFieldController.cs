/*
 * Groups the quick-action controllers that change issue automation on several selected clash tests
 * at once. The constructor creates five sub-controllers in a fixed order (stamp, custom type,
 * priority, assignee, deadline) and registers those that accept toggle input in a hotkey queue.
 * SetView, ReleaseView, RefreshLocale and RefreshView pass each call on to every sub-controller.
 * The panel is visible only when access is granted and every selected test uses simple automation.
 * When the stamp controller applies changes, the other sub-controllers are refreshed. Input from
 * the IToggleConsumer interface is handed to the queue.
 */
using static Evvirel.Clashes.ClashesAPI;
using input2.tools;
using input2;
using Evvirel.Clashes;
using ClashDetection.IssueAutomation;
using System;
using System.Collections.Generic;
using System.Linq;
using ClashDetection.IssueAutomation.Simple;

namespace ClashDetection.TestPanel.Info
{
    public class IssueAutomationMultipleActionsFieldController : IFieldController, IToggleConsumer
    {
        private List<ClashTestDataWrapper> clashTests;
        private Func<bool> accessChecker;

        private StampAutomationQuickActionController stampController;
        private IssueAutomationMultipleActionsInfo view;
        private List<IFieldController> subControllers = new List<IFieldController>();

        /// <summary>
        /// Holds the sub-controllers that accept toggle input; IsActive, Consume and Fill below
        /// delegate to it.
        /// </summary>
        private ConsumersQueueFirstActive hotkeysQueue = new ConsumersQueueFirstActive("Issue automation quick actions", true);

        public IssueAutomationMultipleActionsFieldController(List<ClashTestDataWrapper> clashTests, Func<bool> accessChecker)
        {
            this.clashTests = clashTests;
            this.accessChecker = accessChecker;

            stampController = new StampAutomationQuickActionController(clashTests);
            // Subscribed so that stamp changes trigger a refresh of the sibling controllers.
            stampController.OnChangesApplied += StampController_OnChangesApplied;

            AddField(stampController);
            AddField(new CustomTypeAutomationQuickActionController(clashTests));
            AddField(new PriorityAutomationQuickActionController(clashTests));
            AddField(new AssigneeAutomationQuickActionController(clashTests));
            AddField(new DeadlineAutomationQuickActionController(clashTests));
        }

        public void SetView(ClashTestSettingsPanel view)
        {
            this.view = view.multiActionsInfo;

            foreach (var subController in subControllers)
            {
                subController.SetView(view);
            }

            // Refreshes only after every sub-controller has its view, because RefreshView may
            // refresh them.
            RefreshView();
        }

        public void ReleaseView()
        {
            foreach (var subController in subControllers)
            {
                subController.ReleaseView();
            }

            // Cleared after the children release, and RefreshView does nothing while view is null.
            view = null;
        }

        public void RefreshLocale()
        {
            foreach (var subController in subControllers)
            {
                subController.RefreshLocale();
            }
        }

        public void RefreshView()
        {
            if (view != null)
            {
                // A missing access checker counts as no access, so the panel stays hidden.
                bool hasMasterAccess = accessChecker?.Invoke() ?? false;
                // All returns true for an empty selection.
                bool allSimpleIssueAutomations = clashTests.All(clashTest => IssueAutomationHelper.IsSimpleAutomation(clashTest));
                view.Visible = hasMasterAccess && allSimpleIssueAutomations;

                // Sub-controllers refresh whenever all automations are simple, even when the panel
                // is hidden for lack of access.
                if (allSimpleIssueAutomations)
                {
                    foreach (var subController in subControllers)
                    {
                        subController.RefreshView();
                    }
                }
            }
        }

        private void AddField(IFieldController fieldController)
        {
            subControllers.Add(fieldController);
            if (fieldController is IToggleConsumer toggleConsumer)
            {
                hotkeysQueue.Register(toggleConsumer);
            }
        }



        /// <summary>
        /// Refreshes every sub-controller except the stamp controller that raised the event.
        /// </summary>
        private void StampController_OnChangesApplied()
        {
            foreach (var subController in subControllers)
            {
                if (subController == stampController) continue;

                subController.RefreshView();
            }
        }



        #region IToggleConsumer

        public bool IsActive
        {
            get
            {
                return hotkeysQueue.IsActive;
            }
        }

        public void Consume(IReusableData inputData)
        {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            hotkeysQueue.Fill(log);
        }

        #endregion
    }
}
