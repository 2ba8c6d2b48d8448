/*
 * Passes sheets by their source-file name: in Any mode the name must be among the selected items,
 * and in NoneOf mode it must not be. The filter is built with All disabled, so the All branch only
 * logs an error and rejects the sheet. The name comes from DocumentHelperShared.GetSourceFileName.
 */
using aux;
using UnityEngine;
using static ralveto.Project;
using ralveto;


namespace documents.v2.filtering
{
    public class SheetFilterBySourceFile : StringValueSheetFilter
    {
        public SheetFilterBySourceFile()
        {
            IsStaticFilter = true;
            // With All unavailable, SetFilterMode turns any request for All into Any.
            SetFilterModeComponent(new HasFilterModeComponent(modeAllAvailable: false, defaultMode: FilterModeEnum.Any));
        }

        public override bool PassFilter(Sheet sheet)
        {
            if (sheet == null)
                return false;

            var sourceFileName = DocumentHelperShared.GetSourceFileName(sheet);

            switch (FilterModeComponent.FilterMode)
            {
                // Cannot be reached through SetFilterMode; if it is, every sheet fails and an
                // error is logged.
                case FilterModeEnum.All:
                    Debug.LogError($"Wrong filter mode. Mode: {FilterModeComponent.FilterMode}");
                    return false;

                case FilterModeEnum.Any:
                    return SelectedItems.Contains(sourceFileName);

                case FilterModeEnum.NoneOf:
                    return !SelectedItems.Contains(sourceFileName);

                // Unknown modes also reject the sheet after logging.
                default:
                    Debug.LogError($"Unhandled mode {FilterModeComponent.FilterMode}");
                    return false;
            }
        }
    }
}
