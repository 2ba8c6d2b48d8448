/*
 * Reports context menu clicks to statistics with the Split source. Halftone and issue ID clicks
 * are recorded only when the option becomes enabled, while the overlays click sends an event in
 * both directions that carries the new state.
 */
using vim;

namespace Split
{
    public class SplitContextMenuStatistics : ISplitContextMenuStatistics
    {
        public void HandleClickedHalftone(bool isOptionNowEnabled)
        {
            if (isOptionNowEnabled)
            {
                Statistics.AddSheetStat(StatActionType.BoldButton, SheetStatistics.SheetStatSource.Split); 
            }
        }

        public void HandleClickedIssueIds(bool isOptionNowEnabled)
        {
            if (isOptionNowEnabled)
            {
                Statistics.AddSheetStat(StatActionType.BoldButton2, SheetStatistics.SheetStatSource.Split);
            }
        }

        public void HandleClickedShowOverlays(bool isOptionNowEnabled)
        {
            var showOverlaysEvent = new SheetStatistics.SheetShowOverlaysStatisticEvent
            {
                isOptionEnabled = isOptionNowEnabled,
                source = SheetStatistics.SheetStatSource.Split
            };
            showOverlaysEvent.Send();
        }
    }
}
