/*
 * Shows a confirmation popup that summarizes what syncing clash tests with the issue tracker will
 * do, and returns the user's choice. OpenForRunAndSync and Open fill the shared view (header
 * texts, a pool of summary lines, radio captions) and store the caller's callback. OK or Cancel
 * later takes that callback, clears it and invokes it with (isConfirmed, isReviewedOnly).
 * OpenForRunAndSyncAsync and OpenAsync wrap those two methods in an awaitable foreground operation
 * and complete a TaskCompletionSource from the callback. Radio index 0 is selected on each open,
 * so reviewed-only is the default answer.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    public class ClashTestsSyncPreviewPopup : GroupingPopupComponents.PopupBase
    {
        /// <summary>
        /// Serialized reference to the view; baseView hands this same object to PopupBase.
        /// </summary>
        [UnityEngine.SerializeField] ClashTestsSyncPreviewPopupView view;

        /// <summary>
        /// Handler for the current opening. Each Open call overwrites it without invoking the
        /// previous one, and the close handlers clear it before invoking, so it fires at most once
        /// per opening.
        /// </summary>
        Action<(bool isConfirmed, bool isReviewedOnly)> callback;

        protected override GroupingPopupComponents.PopupBaseView baseView { get { return view; } }

        /// <summary>
        /// Prepares the popup before a run, when no per-test statistics exist yet. It only counts
        /// the tests whose issue automation does not sync all clashes, and offers the reviewed/all
        /// choice for them.
        /// </summary>
        public void OpenForRunAndSync(List<IClashesTest> clashTests, Action<(bool isConfirmed, bool isReviewedOnly)> syncCB)
        {
            callback = syncCB;
            view.RadioGroup.Select(0);
            SetIsActive(true);

            // newIssuesSelectionRequiredIndex is never advanced, so the loop below hides every
            // summary line and this variant shows no lines.
            var isNewIssueSelectionRequired = false;
            var newIssuesSelectionRequiredIndex = 0;
            view.topHeaderText.text = UserText.GetLocalizedString("Run and sync");
            view.headerText.text = UserText.GetLocalizedString("Clashes are going to be detected and synced with issue tracker");

            var reviewedText = $"\"{UserText.GetLocalizedString("Reviewed.Clash")}\"";
            var notReviewedText = $"\"{UserText.GetLocalizedString("Not reviewed")}\"";

            // Tests with IsSyncAllClashes true need no choice. For example, 3 tests of which 1 has
            // it false give a count of 1, which shows the radio group and the caption for 1
            // non-automated clash test.
            var clashTestsNeedNewIssuesSelectionCount = clashTests.Count(t => t.Revision.Customization.IssueAutomation.IsSyncAllClashes == false);
            if (clashTestsNeedNewIssuesSelectionCount > 0)
            {
                isNewIssueSelectionRequired = true;
                view.SyncRewiewedRadioButton.SetCaption(string.Format(UserText.GetLocalizedString("{0} clashes only"), reviewedText));
                view.SyncAllRadioButton.SetCaption(string.Format(UserText.GetLocalizedString("{0} and {1} clashes"), reviewedText, notReviewedText));
            }
            // The caption is set even when the count is 0, but the radio group it labels is then
            // hidden by the next call.
            view.radioButtonsCaption.text = string.Format(UserText.GetLocalizedString("Create new issues in {0} non-automated clash tests for"), clashTestsNeedNewIssuesSelectionCount);
            ToggleRadiogroup(isNewIssueSelectionRequired);

            for (var i = newIssuesSelectionRequiredIndex; i < view.lines.Count; i++)
            {
                view.lines[i].gameObject.SetActive(false);
            }

            // Counts every passed test, not only those that need a choice.
            view.ButtonOkText.text = string.Format(UserText.GetLocalizedString("Sync {0} clash test(s)"), clashTests.Count);
        }

        /// <summary>
        /// Builds the summary from per-test SyncPreviewData. One pass sums issue counts and counts
        /// affected tests, then one of three branches (mixed, manual-only, all automated) writes
        /// lines into the pooled view.lines and decides whether the reviewed/all choice is shown.
        /// Example without advanced automation: manual A (reviewed-only 2, all 5), manual B (0, 3)
        /// and automated C (4) give reviewed 2 in 1 test, all 8 in 2 tests and automated 4 in 1
        /// test. The mixed branch then lists "Create 4 new issues in 1 automated tests" and
        /// captions the choice "Create new issues in 2 clash tests for".
        /// </summary>
        public void Open(List<SyncPreviewData> stats, Action<(bool isConfirmed, bool isReviewedOnly)> syncCB)
        {
            callback = syncCB;
            view.RadioGroup.Select(0);
            SetIsActive(true);

            view.topHeaderText.text = UserText.GetLocalizedString("Sync");
            view.headerText.text = UserText.GetLocalizedString("Syncing clash test(s) to issue tracker will");

            // Assigned on every branch below. It is true only when some manual test would get new
            // issues, the one case where the user has a choice to make.
            bool hasNewIssuesSelectionToMake;

            var reviewedText = UserText.GetLocalizedString("Reviewed.Clash");
            var notReviewedText = UserText.GetLocalizedString("Not reviewed");

            // Issue counts are long sums of per-test values, while test counters are ints. A test
            // adds to a tests counter only when its value is positive, so tests with zero are not
            // counted as affected.
            long issuesToCloseCount = 0;
            int testsWithIssuesToClose = 0;

            long issuesToReopenCount = 0;
            int testsWithIssuesToReopen = 0;

            long manualReviewedTotalNewIssues = 0;
            int manualReviewedTestsWillBeAffected = 0;
            // This sums WhenManualNewIssues_All, the total shown for the reviewed-and-not-reviewed
            // option.
            long manualNotReviewedTotalNewIssues = 0;
            int manualNotReviewedTestsWillBeAffected = 0;

            long automatedTotalNewIssues = 0;
            int automatedTestsWillBeAffected = 0;

            int manualTestCount = 0;
            int automatedTestCount = 0;

            foreach (var stat in stats)
            {
                if (stat.issuesToClose > 0)
                {
                    issuesToCloseCount += stat.issuesToClose;
                    testsWithIssuesToClose++;
                }
                
                if (stat.issuesToReopen > 0)
                {
                    issuesToReopenCount += stat.issuesToReopen;
                    testsWithIssuesToReopen++;
                }

                if (stat.isAutomated == false)
                {
                    manualTestCount++;
                    if (stat.WhenManualNewIssues_ReviewedOnly > 0)
                    {
                        manualReviewedTotalNewIssues += stat.WhenManualNewIssues_ReviewedOnly;
                        manualReviewedTestsWillBeAffected++;
                    }
                    if (stat.WhenManualNewIssues_All > 0)
                    {
                        manualNotReviewedTotalNewIssues += stat.WhenManualNewIssues_All;
                        manualNotReviewedTestsWillBeAffected++;
                    }
                }
                else
                {
                    automatedTestCount++;
                    if (stat.WhenAutomatedNewIssues > 0)
                    {
                        automatedTotalNewIssues += stat.WhenAutomatedNewIssues;
                        automatedTestsWillBeAffected++;
                    }
                }
            }

            int lineIndex = 0;
            // TrueForAll is true for an empty list, so empty stats take the all-automated branch
            // and show only the default lines plus the no-issues line.
            var allAutomated = stats.TrueForAll(t => t.isAutomated);
            // Advanced automation switches the wording from creating issues to applying issue
            // automation, decided separately for automated lines and for the radio caption.
            var hasAdvancedAutomated = stats.Exists(t => t.isAutomated && t.hasAdvancedIssueAutomation);
            var hasAdvancedNonAutomated = stats.Exists(t => !t.isAutomated && t.hasAdvancedIssueAutomation);
            string radiogroupCaption;

            void AddClosedIssuesLine()
            {
                if (issuesToCloseCount > 0)
                {
                    string phrase;
                    phrase = string.Format(UserText.GetLocalizedString("Close {0} issues in {1} tests"), issuesToCloseCount, testsWithIssuesToClose);
                    AddLine(phrase);
                }
            }

            void AddReopenIssuesLine()
            {
                if (issuesToReopenCount > 0)
                {
                    AddLine(string.Format(UserText.GetLocalizedString("Reopen {0} issues in {1} tests"), issuesToReopenCount, testsWithIssuesToReopen));
                }
            }

            void AddDefaultLines()
            {
                AddLine(UserText.GetLocalizedString("Update statuses of issues sub-clashes"));
                AddLine(UserText.GetLocalizedString("Update screenshots of existing issues (as per settings)"));
            }

            // Writes into the next pooled Text and advances lineIndex. Once the pool is exhausted,
            // it logs an error and drops this line and all later ones, leaving lineIndex at the
            // pool size.
            void AddLine(string str)
            {
                if (ListUtil.IsIndexInRange(view.lines, lineIndex))
                {
                    view.lines[lineIndex].text = str;
                    view.lines[lineIndex].gameObject.SetActive(true);
                    lineIndex++;
                }
                else
                {
					UnityEngine.Debug.LogError("Exception not enough line elements");
				}
            }

            // Default caption, kept by the manual-only branch; the mixed branch replaces it with
            // one that includes the manual test count.
            if (hasAdvancedNonAutomated)
            {
                radiogroupCaption = UserText.GetLocalizedString("Apply issue automation to");
            }
            else
            {
                radiogroupCaption = UserText.GetLocalizedString("Create new issues for");
            }

            // Every branch writes the close, reopen and default lines first, so their order in the
            // list is fixed. The branches differ only in the new-issue lines and the radio setup.
            if (allAutomated == false)
            {
                var hasAutomated = stats.Exists(t => t.isAutomated);
                if (hasAutomated)
                {
                    AddClosedIssuesLine();
                    AddReopenIssuesLine();
                    AddDefaultLines();
                    if (automatedTotalNewIssues > 0)
                    {
                        if (hasAdvancedAutomated == false)
                        {
                            AddLine(string.Format(UserText.GetLocalizedString("Create {0} new issues in {1} automated tests"), automatedTotalNewIssues, automatedTestsWillBeAffected));
                        }
                        else
                        {
                            AddLine(string.Format(UserText.GetLocalizedString("Apply issue automation to {0} clashes in {1} automated tests"), automatedTotalNewIssues, automatedTestsWillBeAffected));
                        }
                    }
                    else
                    {
                        // Reached when no automated test has a positive count, so it reports the
                        // total number of automated tests rather than an affected count.
                        AddLine(string.Format(UserText.GetLocalizedString("No new issues will be created in {0} automated tests"), automatedTestCount));
                    }

                    if (manualReviewedTotalNewIssues > 0 || manualNotReviewedTotalNewIssues > 0)
                    {
                        if (hasAdvancedNonAutomated == false)
                        {
                            radiogroupCaption = string.Format(UserText.GetLocalizedString("Create new issues in {0} clash tests for"), manualTestCount);
                        }
                        else
                        {
                            radiogroupCaption = string.Format(UserText.GetLocalizedString("Apply issue automation in {0} clash tests for"), manualTestCount);
                        }

                        string reviewedOnlyText;

                        // With no reviewed new issues, the reviewed-only option still appears,
                        // labeled with the none text, because this block is entered only when the
                        // all option has issues.
                        if (manualReviewedTotalNewIssues > 0)
                        {
                            reviewedOnlyText = string.Format(UserText.ClashDetectionSync_ReviewedClashes, reviewedText, manualReviewedTotalNewIssues, manualReviewedTestsWillBeAffected);
                        }
                        else
                        {
                            reviewedOnlyText = string.Format(UserText.ClashDetectionSync_NoneClashes, reviewedText);
                        }

                        var allText = string.Format(UserText.ClashDetectionSync_ReviewedAndNotReviewedClashes,
                            reviewedText,
                            notReviewedText,
                            manualNotReviewedTotalNewIssues,
                            manualNotReviewedTestsWillBeAffected);

                        view.SyncRewiewedRadioButton.SetCaption(reviewedOnlyText);
                        view.SyncAllRadioButton.SetCaption(allText);

                        hasNewIssuesSelectionToMake = true;
                    }
                    else
                    {
                        AddLine(string.Format(UserText.GetLocalizedString("No new issues will be created in {0} non-automated tests"), manualTestCount));
                        hasNewIssuesSelectionToMake = false;
                    }
                }
                else
                {
                    AddClosedIssuesLine();
                    AddReopenIssuesLine();
                    AddDefaultLines();
                    if (manualReviewedTotalNewIssues > 0 || manualNotReviewedTotalNewIssues > 0)
                    {
                        string reviewedOnlyText;
                        if (manualReviewedTotalNewIssues > 0)
                        {
                            reviewedOnlyText = string.Format(UserText.ClashDetectionSync_ReviewedClashes, reviewedText, manualReviewedTotalNewIssues, manualReviewedTestsWillBeAffected);
                        }
                        else
                        {
                            reviewedOnlyText = string.Format(UserText.ClashDetectionSync_NoneClashes, reviewedText);
                        }

                        var allText = string.Format(UserText.ClashDetectionSync_ReviewedAndNotReviewedClashes,
                            reviewedText,
                            notReviewedText,
                            manualNotReviewedTotalNewIssues,
                            manualNotReviewedTestsWillBeAffected);

                        view.SyncRewiewedRadioButton.SetCaption(reviewedOnlyText);
                        view.SyncAllRadioButton.SetCaption(allText);

                        hasNewIssuesSelectionToMake = true;
                    }
                    else
                    {
                        AddLine(UserText.ClashDetectionSync_NoIssuesWillBeCreated);
                        hasNewIssuesSelectionToMake = false;
                    }
                }
            }
            else
            {
                // With only automated tests there are no manual counts, so the choice stays
                // hidden.
                hasNewIssuesSelectionToMake = false;

                AddClosedIssuesLine();
                AddReopenIssuesLine();
                AddDefaultLines();
                if (automatedTotalNewIssues > 0)
                {
                    if (hasAdvancedAutomated == false)
                    {
                        AddLine(string.Format(UserText.GetLocalizedString("Create {0} new issues in {1} tests"), automatedTotalNewIssues, automatedTestsWillBeAffected));
                    }
                    else
                    {
                        AddLine(string.Format(UserText.GetLocalizedString("Apply issue automation to {0} clashes in {1} tests"), automatedTotalNewIssues, automatedTestsWillBeAffected));
                    }
                }
                else 
                {
                    AddLine(UserText.ClashDetectionSync_NoIssuesWillBeCreated);
                }
            }

            // The caption is written even when the radio group ends up hidden.
            view.radioButtonsCaption.text = radiogroupCaption;
            ToggleRadiogroup(hasNewIssuesSelectionToMake);

            // Hides pool entries left visible by an earlier opening that produced more lines.
            for (var i = lineIndex; i < view.lines.Count; i++)
            {
                view.lines[i].gameObject.SetActive(false);
            }

            view.ButtonOkText.text = string.Format(UserText.GetLocalizedString("Sync {0} clash test(s)"), stats.Count);
        }

        /// <summary>
        /// Awaitable form of OpenForRunAndSync. It runs the popup inside a named foreground
        /// operation and resolves when the user closes it; if the operation did not start, it
        /// returns (false, false), the same as Cancel.
        /// </summary>
        public async Task<(bool isConfirmed, bool isReviewedOnly)> OpenForRunAndSyncAsync(List<IClashesTest> clashTests)
        {
            var openResult = await vim.AppOp.Exec.AppForeground(
                "MessageBoxPopup",
                async ctx =>
                {
                    var decisionWaiter = new TaskCompletionSource<(bool isConfirmed, bool isReviewedOnly)>();
                    // Canceling the operation's token cancels the waiting task, so the await below
                    // throws. Disposing the registration when the lambda exits detaches it from
                    // the source.
                    using var _ = ctx.CancellationToken.Register(decisionWaiter.SetCanceled);

                    ExceptionDispatchInfo exceptionDispatchInfo = null;

                    (bool isConfirmed, bool isReviewedOnly) result;

                    try
                    {
                        // TrySetResult is used so that a close arriving after cancellation does
                        // not throw.
                        this.OpenForRunAndSync(clashTests, r => decisionWaiter.TrySetResult(r));
                        result = await decisionWaiter.Task;
                    }
                    catch (Exception ex)
                    {
                        // The exception is captured and rethrown after the try with its original
                        // stack trace. result gets a placeholder only to satisfy definite
                        // assignment.
                        exceptionDispatchInfo = ExceptionDispatchInfo.Capture(ex);
                        result = (default, default);
                    }

                    if (exceptionDispatchInfo != null)
                        exceptionDispatchInfo.Throw();

                    return result;
                },
                _ => (default, default));

            return openResult.started ? openResult.result : (default, default);
        }

        /// <summary>
        /// Same wrapper as OpenForRunAndSyncAsync, around Open with precomputed statistics.
        /// </summary>
        public async Task<(bool isConfirmed, bool isReviewedOnly)> OpenAsync(List<SyncPreviewData> stats)
        {
            var openResult = await vim.AppOp.Exec.AppForeground(
                "MessageBoxPopup",
                async ctx =>
                {
                    var decisionWaiter = new TaskCompletionSource<(bool isConfirmed, bool isReviewedOnly)>();
                    using var _ = ctx.CancellationToken.Register(decisionWaiter.SetCanceled);

                    ExceptionDispatchInfo exceptionDispatchInfo = null;

                    (bool isConfirmed, bool isReviewedOnly) result;

                    try
                    {
                        this.Open(stats, r => decisionWaiter.TrySetResult(r));
                        result = await decisionWaiter.Task;
                    }
                    catch (Exception ex)
                    {
                        exceptionDispatchInfo = ExceptionDispatchInfo.Capture(ex);
                        result = (default, default);
                    }

                    if (exceptionDispatchInfo != null)
                        exceptionDispatchInfo.Throw();

                    return result;
                },
                _ => (default, default));

            return openResult.started ? openResult.result : (default, default);
        }

        private void ToggleRadiogroup(bool value)
        {
            // Shows or hides every object in NewIssueElements together.
            view.NewIssueElements.ForEach(e => e.gameObject.SetActive(value));
        }

        protected override void OnCloseWithCancelHandler()
        {
            // Copying and clearing the field before invoking means a second close finds no handler
            // and invokes nothing.
            var _callback = callback;
            callback = null;
            _callback?.Invoke((false, false));
            SetIsActive(false);
        }

        protected override void OnCloseWithOkHandler()
        {
            var _callback = callback;
            callback = null;
            // Radio index 0 means reviewed only; any other index means all clashes.
            var isReviewedOnly = view.RadioGroup.Value == 0;
            _callback?.Invoke((true, isReviewedOnly));
            SetIsActive(false);
        }
    }
}
