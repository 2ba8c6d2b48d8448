/*
 * Shared membership tests for sheet filters. IsMatchCreatedOnFilter passes a marker created on a
 * sheet whose UUID equals a selected sheet's UUID. IsMatchSeenOnFilter scans the markers that the
 * Markers2 singleton lists for each selected sheet and compares GUIDs, so its cost grows with
 * selected sheets times their markers. Both return false for an empty selection.
 */
using System.Collections.Generic;
using aux;
using ralveto;

namespace issue.filter.sheet
{
    public static class SheetFilterHelper
    {
        private static Markers2 markers2 => Singleton<Markers2>.Instance;
        
        public static bool IsMatchCreatedOnFilter(vim.Marker data, IEnumerable<Project.Sheet> selectedSheets)
        {
            // A marker not created on any sheet fails before its sheet UUID is read.
            if (!MarkersHelperShared.IsMarkerCreatedOnSheet(data))
                return false;
            
            foreach (var sheet in selectedSheets)
            {
                if (sheet.UUID == data.sheet.UUID)
                    return true;
            }

            return false;
        }
        
        public static bool IsMatchSeenOnFilter(vim.Marker data, IEnumerable<Project.Sheet> selectedSheets)
        {
            foreach (var sheet in selectedSheets)
            {
                var sheetMarkersCreateData = markers2.GetSheetMarkers(sheet);
                
                foreach (var sheetMarkerCreateData in sheetMarkersCreateData)
                {
                    if (sheetMarkerCreateData.marker.data.GUID == data.GUID)
                        return true;
                }
            }
            
            return false;
        }
    }
}
