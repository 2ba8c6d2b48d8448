/*
 * Detaches sheets from the CDE after the user picks what content the detached sheets keep. Run
 * gathers, from every node, the sheets that allow the detach action, and stops without any dialog
 * or statistic when there are none. Otherwise it records a dialog stat, opens the popup preset to
 * cached content, detaches only if the user picks something other than None, and reports the
 * outcome to the statistics controller.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using ralveto;

namespace documents.v2.operations
{
    public class DetachSheetsFromCDEOperation
    {
        /// <summary>
        /// Choice preselected in the popup when it opens.
        /// </summary>
        private const DetachSheetsFromDocsPopup.DetachedSheetContentEnum defaultType = DetachSheetsFromDocsPopup.DetachedSheetContentEnum.Cached;

        private IReadOnlyList<DocumentNode> nodes;
        private readonly StatisticController.EnterPoint enterPoint;
        private DetachSheetsFromDocsPopup detachingPopup;

        public DetachSheetsFromCDEOperation(
            IReadOnlyList<DocumentNode> nodes, 
            StatisticController.EnterPoint enterPoint, 
            DetachSheetsFromDocsPopup detachingPopup
        )
        {
            this.nodes = nodes;
            this.enterPoint = enterPoint;
            this.detachingPopup = detachingPopup;
        }
        
        /// <summary>
        /// Runs as fire-and-forget async void, so callers cannot await the result or catch
        /// exceptions thrown after the popup await.
        /// </summary>
        public async void Run()
        {
            List<Sheet> cdeSheets = new List<Sheet>();

            foreach (var n in nodes)
            {
                // A node may yield several sheets, for example a folder's contents, and each
                // sheet's rights are checked separately.
                var sheets = n.GetSheets();
                foreach (var sheet in sheets)
                {
                    if (SheetsHelper.HasActionRights(sheet, SheetsHelper.eSheetActions.DETACH_FROM_CDE))
                    {
                        cdeSheets.Add(sheet);
                    }
                }
            }
             
            if (cdeSheets.Count > 0)
            {
                Statistics.AddStat(vim.StatActionType.DetachDialog);
                var type = await detachingPopup.OpenAsync(defaultType);

                // None is treated as a cancel; the event is still sent with false and the chosen
                // type.
                if (type != DetachSheetsFromDocsPopup.DetachedSheetContentEnum.None )
                {
                    DetachSheets(cdeSheets, type);
                    StatisticController.Event_DetachFromDocs(true, type, enterPoint);
                }
                else
                {
                    StatisticController.Event_DetachFromDocs(false, type, enterPoint);
                }
                
            }
        }
        
        
        private static void DetachSheets(List<Sheet> selectedFiles, DetachSheetsFromDocsPopup.DetachedSheetContentEnum type)
        {
            // Only Latest detaches the latest content; any other chosen value, including Cached,
            // passes false.
            bool detachLatest = type == DetachSheetsFromDocsPopup.DetachedSheetContentEnum.Latest;
            SheetsHelper.DetachSheets(selectedFiles, detachLatest);
        }
        
    }
}
