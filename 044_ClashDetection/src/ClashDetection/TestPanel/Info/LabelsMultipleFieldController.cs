/*
 * Adds and removes labels across several clash tests at once. GetViewData counts, for each label,
 * how many selected tests carry it and sends the number of tests as the maximum. The view can then
 * tell labels on every test from labels on only some. The add and remove clicks open the shared
 * tag picker with the matching candidate labels. Its result is merged into, or removed from, each
 * test's tags through SetClashTestsLabels. UI state (expanded, add open, remove open) is kept here
 * and sent with each refresh. Changes only set isViewDirty, and the view's OnTick callback then
 * does a single RefreshView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Evvirel.Clashes.ClashesAPI;
using aux;
using info;
using input2;
using input2.tools;

namespace ClashDetection.TestPanel.Info
{
    public class LabelsMultipleFieldController : BaseFieldController<IssueInfoData.MultiAddRemoveList, ListMultipleAddRemoveInfoView>, IToggleConsumer
    {
        private List<ClashTestDataWrapper> clashTests;
        private Func<bool> accessChecker;

        private GUIMarkerEditTags6 editView;

        /// <summary>
        /// These flags are read by GetViewData. Any change to them sets isViewDirty so the next
        /// tick redraws.
        /// </summary>
        private bool isExpanded;
        private bool isAddViewOpen;
        private bool isRemoveViewOpen;
        private bool isViewDirty;

        protected override bool HasLocalizableViewData => false;

        public bool IsExpanded
        {
            get { return isExpanded; }
            // Setting the property only marks the view dirty; the redraw happens on the next
            // OnTick.
            set
            {
                isExpanded = value;
                isViewDirty = true;
            }
        }

        public LabelsMultipleFieldController(List<ClashTestDataWrapper> clashTests, Func<bool> accessChecker)
        {
            this.clashTests = clashTests;
            this.accessChecker = accessChecker;
        }

        protected override ListMultipleAddRemoveInfoView GetView(ClashTestSettingsPanel view)
        {
            return view.labelsMultipleInfo;
        }

        protected override IssueInfoData.MultiAddRemoveList GetViewData()
        {
            // A missing access checker counts as access granted here, unlike in the
            // multiple-actions controller.
            var hasAccess = accessChecker?.Invoke() ?? true;

            var labelsInTests = GetLabelsInClashTestsCounted();

            // Remove is blocked when labelsInTests is null, which means no selected test has any
            // label.
            return new IssueInfoData.MultiAddRemoveList()
            {
                elementsCountDict = labelsInTests,
                maxElementsCount = clashTests.Count,

                isAddBlocked = !hasAccess,
                isRemoveBlocked = !hasAccess || labelsInTests == null,

                isExpanded = isExpanded,
                isAddOpen = isAddViewOpen,
                isRemoveOpen = isRemoveViewOpen,
                OnAddClick = View_OnAddClick,
                OnExpandClick = View_OnExpandClick,
                OnRemoveClick = View_OnRemoveClick,
                OnTick = View_OnTick,
            };
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);

            // Made visible on bind and hidden again in ReleaseView.
            this.view.Visible = true;

            editView = view.labelsPicker;
        }

        /// <summary>
        /// Hides and clears this view and the picker before base.ReleaseView, while both references
        /// are still set.
        /// </summary>
        public override void ReleaseView()
        {
            view.Visible = false;
            view.Clear();

            editView.Clear();
            editView.ToggleVisible(false);
            editView = null;
            base.ReleaseView();
        }

        private Dictionary<string, int> GetLabelsInClashTestsCounted()
        {
            // Stays null until the first tag is found, so null means no selected test has a label.
            // Example: tests with [x, y] and [x] give {x: 2, y: 1}. A tag repeated within one test
            // is counted each time.
            Dictionary<string, int> labelCounts = null;

            foreach (var clashTest in clashTests)
            {
                // Tests with null tags add nothing to the counts.
                if (clashTest.Data.Tags == null) continue;

                foreach (var tag in clashTest.Data.Tags)
                {
                    if (labelCounts == null) labelCounts = new Dictionary<string, int>();
                    if (labelCounts.ContainsKey(tag))
                    {
                        labelCounts[tag]++;
                    }
                    else
                    {
                        labelCounts[tag] = 1;
                    }
                }
            }

            return labelCounts;
        }

        private void OpenEditViewWith(IssueInfoData.TagsEdit refreshData, RectTransform openBtnTransform)
        {
            editView.ToggleVisible(true);
            editView.Refresh(refreshData);

            if (DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform).IsBottom())
            {
                DropdownOpener.EvalFreeVerticalSpaceAtButton(openBtnTransform, null, out int _, out int spaceBelow);
                editView.ToggleAutoUpdateHeight(true, spaceBelow);
            }
            else
            {
                editView.ToggleAutoUpdateHeight(false);
            }
        }

        /// <summary>
        /// Same effect as the IsExpanded setter: the state flips and the view is redrawn on the
        /// next tick.
        /// </summary>
        private void View_OnExpandClick()
        {
            isExpanded = !isExpanded;
            isViewDirty = true;
        }

        private void View_OnAddClick(RectTransform sourceTransform)
        {
            var allLabels = ClashTestsManager.Instance.Labels;
            var labelsInTests = GetLabelsInClashTestsCounted();
            // Offers every known label that is not already on every selected test. Example with 3
            // tests: x on all 3 is left out, y on 1 test and z on none are offered. With no labels
            // counted, all known labels are offered.
            var labelsToAdd = labelsInTests == null ? allLabels.ToList() : allLabels.Where(x => !labelsInTests.ContainsKey(x) || labelsInTests[x] < clashTests.Count).ToList();

            var refreshData = new IssueInfoData.TagsEdit()
            {
                allTags = labelsToAdd,
                selected = null,
                addAccessGranted = true,
                OnReturn = ApplyAddResult,
                OnCancel = CancelEdit,
                contentType = IssueInfoData.TagsEdit.ContentType.Tags
            };

            OpenEditViewWith(refreshData, sourceTransform);

            isAddViewOpen = true;
            isViewDirty = true;
        }

        private void View_OnRemoveClick(RectTransform sourceTransform)
        {
            var allLabels = ClashTestsManager.Instance.Labels;
            var labelsInTests = GetLabelsInClashTestsCounted();
            // Offers only known labels that are on at least one selected test.
            var labelsToRemove = allLabels.Where(x => labelsInTests.ContainsKey(x)).ToList();

            // The add button is forced off because this picker only removes labels.
            var refreshData = new IssueInfoData.TagsEdit()
            {
                allTags = labelsToRemove,
                selected = null,
                addAccessGranted = true,
                forceHideAddButton = true,
                OnReturn = ApplyRemoveResult,
                OnCancel = CancelEdit,
                contentType = IssueInfoData.TagsEdit.ContentType.Tags
            };

            OpenEditViewWith(refreshData, sourceTransform);

            isRemoveViewOpen = true;
            isViewDirty = true;
        }

        /// <summary>
        /// Called by the view on each tick; this is where pending state changes are drawn, at most
        /// once per tick.
        /// </summary>
        private void View_OnTick()
        {
            if (isViewDirty)
            {
                isViewDirty = false;
                RefreshView();
            }
        }

        private void ApplyAddResult(List<string> labelsToAdd)
        {
            var clashTestsData = clashTests.Select(clash => clash.Data);

            ClashTestsManager.Instance.SetClashTestsLabels(
                clashTestsData,
                (clashTest) =>
                {
                    // Keeps each test's labels in order and appends only the missing ones, so
                    // adding never creates duplicates.
                    var labels = clashTest.Tags == null ? new List<string>() : new List<string>(clashTest.Tags);
                    foreach (var label in labelsToAdd)
                    {
                        if (!labels.Contains(label))
                        {
                            labels.Add(label);
                        }
                    }

                    return labels;
                });

            // Clears the picker, then resets the open flags and marks the view for redraw.
            editView?.Clear();
            HandleEditViewClosed();
        }

        private void ApplyRemoveResult(List<string> labelsToRemove)
        {
            var clashTestsData = clashTests.Select(clash => clash.Data);

            ClashTestsManager.Instance.SetClashTestsLabels(
                clashTestsData,
                (clashTest) =>
                {
                    var labels = clashTest.Tags == null ? new List<string>() : new List<string>(clashTest.Tags);
                    // Removes every occurrence of each chosen label, including repeats.
                    labels.RemoveAll(x => labelsToRemove.Contains(x));
                    return labels;
                });

            editView?.Clear();
            HandleEditViewClosed();
        }

        private void CancelEdit()
        {
            editView.Clear();
            HandleEditViewClosed();
        }

        /// <summary>
        /// Closes both the add and remove states together, since only one picker is shared between
        /// them.
        /// </summary>
        private void HandleEditViewClosed()
        {
            isAddViewOpen = false;
            isRemoveViewOpen = false;
            isViewDirty = true;
        }

        #region IToggleConsumer

        private IToggleConsumer editViewConsumer
        {
            get
            {
                return editView;
            }
        }

        public bool IsActive
        {
            get
            {
                // Inactive while no picker is bound.
                return editViewConsumer != null && editViewConsumer.IsActive;
            }
        }

        public void Consume(IReusableData inputData)
        {
            editViewConsumer?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Labels Multiple field controller");
            editViewConsumer?.Fill(log);
        }

        #endregion
    }
}
