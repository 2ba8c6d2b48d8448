/*
 * Declares the result, operation and change-flag types used by the clash test manager, and runs
 * lock-and-check passes over batches of clash tests. PerformClashTestsAction first awaits the
 * combined lock-and-issue check. It gathers sync previews only when that check succeeds and no
 * issue-generation override is given. LockClashTests leaves out local tests the user may not
 * create, locks the rest in one API call and collects user-facing messages.
 * CheckManualRemovedClosedReopenedIssuesInTests loads, checks and closes each test in turn through
 * the shared ClashesAPI instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ClashDetection.TestPanel;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using vim.AppOp;
using Object = UnityEngine.Object;

namespace ClashDetection
{
    public partial class ClashTestsManager : IClashTestsManager
    {
        public delegate void GetHistoryHandler(HistoryDataContainer container);

        public struct LoadClashResult
        {
            public bool Loaded;
            public bool IsOk;
            public amazon.lib.ResultInfo Result;
            public string ErrorCaption;
        }

        public enum OperationCD
        {
            CLASH_DETECTION, REGROUP, SYNC, CD_AND_SYNC
        }

        public enum eChangeFieldSource
        {
            API, Local
        }

        /// <summary>
        /// Each member except None is a distinct power of two, so several changed fields combine
        /// with | into one value and can be tested with &amp;; None (0) means no field changed.
        /// </summary>
        [Flags]
        public enum eClashTestChangedField
        {
            None       = 0,

            Other               = 1,
            IssueStats          = 1 << 1,
            ClashStats          = 1 << 2,
            ResultState         = 1 << 3,
            LevelModel          = 1 << 4,
            GridModels          = 1 << 5,
            IsLocal             = 1 << 6,
            IsLocked            = 1 << 7,
            IsVisible           = 1 << 8,
            LastITSyncResultState   = 1 << 9,
            IsPublic                = 1 << 10,
            Name                    = 1 << 11,
            Customization           = 1 << 12,
            Editors                 = 1 << 13,
            Labels                  = 1 << 14,
            IssueAutomation         = 1 << 15,

            SyncITAt                = 1 << 16
        }

        public struct ActionWithTestsResult
        {
            public ResultInfo TestResult;
            public ResultInfo RelinquishResult;
        }

        public async Task<(Result res, string mess, List<SyncPreviewData> stats)> PerformClashTestsAction(
            List<IClashesTest> clashTests,
            ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration,
            CancellationToken token)
        {
            var (lockResult, lockErrorMessage) = await LockClashTestsAndCheckManualRemovedClosedReopenedIssues(
                token,
                clashTests);

            // A non-null override ends the method here even after a successful lock, returning the
            // lock outcome with a null stats list, so callers must handle null.
            if (lockResult != Result.Ok || overrideClashIssueGeneration != null)
                return (lockResult, lockErrorMessage, null);

            // Sized to the test count; the callback adds one preview per test it visits, even when
            // GetSyncPreviewData fails, so failed entries hold the default.
            var stats = new List<SyncPreviewData>( clashTests.Count );

            await DoActionWithClashTestsThatNeedToBeOpened(
                clashTests,
                eClashTestChangedField.None,
                token,
                (iClashesTest, t) =>
                {
                    // The result half of the tuple is discarded; only the preview is kept.
                    var (_, preview) = api.GetSyncPreviewData( t );

                    stats.Add( preview );

                    // The callback always reports Ok, so a failed preview never registers as a
                    // failure of the pass.
                    return Task.FromResult( ResultInfo.Ok );
                },
                null,
                false,
                false );

            // stats is returned alongside the lock outcome, not alongside any result of the pass
            // over the tests.
            return ( lockResult, lockErrorMessage, stats );
        }

        static async Task<(Result res, string mess, IReadOnlyList<IClashesTest> lockedTests)> LockClashTests(
            IReadOnlyCollection<IClashesTest> clashTests,
            bool breakOnAnyError,
            CancellationToken token )
        {
            using ( new SharedStringBuilder( out var message ) )
            {
                // Example: three tests, one of them local while the user lacks create rights,
                // breakOnAnyError false: the message gets the rights header once plus that test's
                // name, and the other two tests go to the lock call.
                var testsToLock = new List<IClashesTest>( clashTests.Count );

                foreach ( var clashTest in clashTests )
                {
                    if ( clashTest.IsLocal && !api.IsEnableCreateTest() )
                    {
                        // With breakOnAnyError the first such test aborts before anything is
                        // locked, returning AccessDenied and a null list.
                        if ( breakOnAnyError )
                            return ( Result.AccessDenied, UserText.ClashDetection_HasntRightsToCreateClashTest, null );

                        // The header is written only before the first rejected name.
                        if ( message.Length == 0 )
                            message.AppendLine( UserText.ClashDetection_HasntRightsToCreateClashTest );

                        message.AppendLine( clashTest.Name );
                    }
                    else
                    {
                        testsToLock.Add( clashTest );
                    }
                }

                // One call locks all accepted tests together; the list is empty if every test was
                // rejected.
                var lockResult = await ClashesAPI.Instance.LockTestsAsync( token, testsToLock );

                // AlreadyDone counts as success for the message, but the raw result is still
                // returned, so callers can see AlreadyDone rather than Ok. The singular or plural
                // wording and the count come from the whole input collection, rejected local tests
                // included.
                string error = lockResult.res == Result.Ok || lockResult.res == Result.AlreadyDone
                    ? string.Empty
                    : clashTests.Count == 1
                        ? string.Format( UserText.ClashDetection_CantCheckoutTest, clashTests.First().Name, lockResult.UserInfo )
                        : string.Format( UserText.ClashDetection_CantCheckoutTests, clashTests.Count, lockResult.UserInfo );

                if ( !string.IsNullOrEmpty( error ) )
                    message.AppendLine( error );

                // The returned list holds every test submitted for locking, whatever the lock
                // result was.
                return ( lockResult.res, message.ToString(), testsToLock );
            }
        }

        public static async Task<(ResultInfo result, IReadOnlyList<IClashesTest> checkedTests)> CheckManualRemovedClosedReopenedIssuesInTests(
            IReadOnlyCollection<IClashesTest> clashTests,
            CancellationToken token,
            bool breakOnAnyError )
        {
            var checkedTests = new List<IClashesTest>( clashTests.Count );

            foreach ( var clashTest in clashTests )
            {
                // Each test is loaded into the shared API before its check, so tests are handled
                // strictly one after another.
                var result = await ClashesAPI.Instance.LoadTestAsync( token, clashTest );

                if ( result.IsOk )
                {
                    result = ( await ClashesAPI.Instance.CheckManualRemovedClosedReopenedIssuesAsync( token, new ProgressData( clashTest.Name ) ) ).Item1;
                    // CloseTest runs only after a successful load and closes the test before the
                    // next one is loaded.
                    ClashesAPI.Instance.CloseTest();
                }

                // A test counts as checked only if both the load and the check succeeded.
                if ( result.IsOk )
                    checkedTests.Add( clashTest );

                // Without breakOnAnyError a failed test is left out of the list and the loop moves
                // on.
                if ( breakOnAnyError && !result.IsOk )
                    return ( result, null );
            }

            // The overall result ignores individual failures: it is UserCancel only when the token
            // was cancelled, otherwise Ok.
            return ( token.IsCancellationRequested ? ResultInfo.UserCancel : ResultInfo.Ok, checkedTests );
        }
    }
}
