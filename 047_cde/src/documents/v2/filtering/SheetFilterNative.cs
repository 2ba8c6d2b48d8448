/*
 * Filter for one sheet description key, NameKey. A sheet passes in Any mode when its value for
 * that key is among the selected values, and in NoneOf mode when it is not. All is disabled, so
 * that branch logs an error and rejects the sheet. A sheet whose descriptions are null or lack the
 * key fails every mode.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using ralveto;


namespace documents.v2.filtering
{
    public class SheetFilterNative : StringValueSheetFilter
    {
        public string NameKey { get; }

        public SheetFilterNative(string nameKey)
        {
            NameKey = nameKey;
            SetFilterModeComponent(new HasFilterModeComponent(modeAllAvailable: false, defaultMode: FilterModeEnum.Any));
        }

        public override bool PassFilter(Sheet sheet)
        {
            Dictionary<string, string> descriptions = sheet.GetDescriptions();
            if (descriptions == null)
                return false;

            // Example with NameKey "Level" and selected {"2"}: Level "3" fails Any and passes
            // NoneOf, while a sheet with no Level fails both.
            if (!descriptions.TryGetValue(NameKey, out var value))
                return false;

            switch (FilterModeComponent.FilterMode)
            {
                case FilterModeEnum.All:
                    Debug.LogError($"Wrong filter mode. Mode: {FilterModeComponent.FilterMode}");
                    return false;

                case FilterModeEnum.Any:
                    return SelectedItems.Contains(value);

                case FilterModeEnum.NoneOf:
                    return !SelectedItems.Contains(value);

                // Unknown modes also reject the sheet after logging.
                default:
                    Debug.LogError($"Unhandled mode {FilterModeComponent.FilterMode}");
                    return false;
            }
        }
    }
}
