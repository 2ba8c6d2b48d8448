/*
 * Shows and edits the watchers that simple issue automation adds for a clash test, keeping the
 * test's own watchers apart from inherited ones. Watchers are stored as emails. For display they
 * become names or emails, and for editing they are matched against users from the account service.
 * On apply, the selected users are turned back into emails and written to the clash test.
 */
using amazon.lib;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Simple
{
    public class WatchersFieldController : ExpandableFieldController
    {
        public WatchersFieldController(info.ListEditableInfoView view,
                                       IssueAutomationEditContext editContext) : base(view, editContext)
        {
        }

        protected override info.IssueInfoData.ListInfo GetViewData()
        {
            List<string> mainEmails = null;
            List<string> inheritedEmails = null;
            if (clashTest != null)
            {
                IssueAutomationHelper.GetSimpleAutomationWatchersEmailsUniqueSeparate(clashTest, out mainEmails,
                                                                                      out inheritedEmails);
            }
            // The stored emails are replaced by display strings here, so once converted these
            // lists no longer hold raw emails.
            if (mainEmails != null)
            {
                mainEmails = MarkersHelperShared.GetWatchersNamesOrEmails(mainEmails);
            }
            if (inheritedEmails != null)
            {
                inheritedEmails = MarkersHelperShared.GetWatchersNamesOrEmails(inheritedEmails);
            }

            string warningMessage = null;
            // The warning is looked up only when some watcher list exists, which also means
            // clashTest is not null for the direct Data chain below. Item1 says whether to warn,
            // and Item2 holds the text.
            if (mainEmails != null || inheritedEmails != null)
            {
                var warningTuple = aux.AdvancedAutomationHelper.GetSimpleAutomationWatchersWarning(
                    clashTest.Data.Revision.Customization.IssueAutomation);
                if (warningTuple.Item1)
                {
                    warningMessage = warningTuple.Item2;
                }
            }

            info.IssueInfoData.BaseView baseData = GetBaseData(warningMessage);

            return new info.IssueInfoData.ListInfo()
            {
                mainList = mainEmails,
                inheritedList = inheritedEmails,
                baseData = baseData,
                isExpanded = isExpanded,
                OnExpandClick = HandleExpandClick
            };
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            List<info.UserSelectableData> editableCollection = info.UserSelectableData.GetListFromAccountService();
            List<info.UserSelectableData> currentlyEditedElements = null;
            IssueAutomationHelper.GetSimpleAutomationWatchersEmailsUniqueSeparate(clashTest, out var mainEmails,
                                                                                  out var inheritedEmails);
            // Only the test's own watchers are returned as the preselection; empty lists are
            // skipped.
            if (mainEmails != null && mainEmails.Count > 0)
            {
                currentlyEditedElements = info.UserSelectableData.TryFindOrAddInCollection(mainEmails,
                                                                                           editableCollection);
            }
            if (inheritedEmails != null && inheritedEmails.Count > 0)
            {
                // Inherited watchers are merged into the choices, but the returned matches are
                // discarded, so they are not preselected.
                info.UserSelectableData.TryFindOrAddInCollection(inheritedEmails, editableCollection);
            }

            editContext.OpenWatchersEdit(editableCollection, currentlyEditedElements, sourceTransform,
                                         EditController_OnComplete,
                                         CheckCanSelectNone(mainEmails));

            return true;
        }

        private void EditController_OnComplete(bool isApplyChanges, HashSet<info.UserSelectableData> selectedUserDatas)
        {
            if (isApplyChanges)
            {
                ApplyEditResult(selectedUserDatas);
            }

            HandleEditViewClosed();
        }

        private void ApplyEditResult(HashSet<info.UserSelectableData> selectedUserDatas)
        {
            List<string> watcherEmails = null;
            // An empty selection is stored as a null list, not an empty one. Example: two selected
            // users give a list of their two emails; no selected users give null.
            if (selectedUserDatas.Count > 0)
            {
                watcherEmails = new List<string>();
                foreach (info.UserSelectableData userData in selectedUserDatas)
                {
                    watcherEmails.Add(userData.Email);
                }
            }

            // A failed write is logged; HandleEditViewClosed still runs in the caller.
            ResultInfo editResult = IssueAutomationHelper.SetSimpleAutomationWatchers(clashTest, watcherEmails);
            if (!editResult.IsOk)
            {
                Debug.LogErrorFormat("Failed to set issue automation watchers for clash test {0} - result {1}",
                                     clashTest.Name, editResult);
            }
        }

        private bool CheckCanSelectNone(List<string> mainEmails)
        {
            // None is offered only when the test has at least one own watcher.
            return mainEmails != null && mainEmails.Count > 0;
        }
    }
}
