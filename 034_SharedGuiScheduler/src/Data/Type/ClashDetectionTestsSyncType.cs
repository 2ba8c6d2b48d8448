/*
 * Selects which clash tests to sync: reviewed ones only, or reviewed and not reviewed. AllTests
 * shares the latter's value.
 */
using System.ComponentModel;

namespace SharedGui.Scheduler.Data.Type;

public enum ClashDetectionTestsSyncType
{
    [Description("#ID_STR_SHARED_GUI_SCHEDULER_FILTER_REVIEWED_CLASH_TEST_ONLY")]
    ReviewedOnly,

    [Description("#ID_STR_SHARED_GUI_SCHEDULER_INCLUDE_FILTERED_CLASH_TESTS")]
    ReviewedAndNotReviewed,
    AllTests = ReviewedAndNotReviewed, // the name the clash task factory uses
}
