/*
 * Selects how clash detection tests are chosen: all tests, by labels or by selection. Each value
 * carries a Description string.
 */
using System.ComponentModel;

namespace SharedGui.Scheduler.Data.Type;

public enum ClashDetectionTestsType
{
    [Description("#ID_STR_SHARED_GUI_SCHEDULER_CLASH_DETECTION_TESTS_TYPE_ALL")]
    All,

    [Description("#ID_STR_SHARED_GUI_SCHEDULER_CLASH_DETECTION_BY_LABELS")]
    ByLabels,

    [Description("#ID_STR_SHARED_GUI_SCHEDULER_CLASH_DETECTION_BY_SELECTION")]
    BySelection
}
