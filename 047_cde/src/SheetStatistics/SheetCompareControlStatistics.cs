/*
 * Sends compare control statistics, each tagged with the source given at construction.
 */
using vim;

namespace SheetStatistics
{
    public class SheetCompareControlStatistics
    {
        private readonly SheetStatSource source;

        public SheetCompareControlStatistics(SheetStatSource source)
        {
            this.source = source;
        }

        public void SendCollapseEvent(bool isColorsMode)
        {
            // A true flag records a collapse and a false flag records an expand.
            Statistics.AddSheetStat(isColorsMode ? StatActionType.SHEET_COMPARE_COLLAPSE : StatActionType.SHEET_COMPARE_EXPAND, source);
        }

        public void SendSwitchToSingleEvent()
        {
            Statistics.AddSheetStat(StatActionType.SHEET_COMPARE_CHANGE_MODE_TO_SINGLE, source);
        }

        public void SendSwitchToOverlayEvent()
        {
            Statistics.AddSheetStat(StatActionType.SHEET_COMPARE_CHANGE_MODE_TO_OVERLAY, source);
        }
    }
}
