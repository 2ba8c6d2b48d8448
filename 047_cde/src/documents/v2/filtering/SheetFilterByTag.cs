/*
 * Passes sheets by comparing their tags with the selected tags. All requires every selected tag,
 * Any requires at least one, and NoneOf requires none. A sheet without a tag list fails every
 * mode.
 */
using System.Linq;
using UnityEngine;
using static ralveto.Project;
using ralveto;


namespace documents.v2.filtering
{
    public class SheetFilterByTag : StringValueSheetFilter
    {
        public SheetFilterByTag()
        {
            IsStaticFilter = true;
            SetFilterModeComponent(new HasFilterModeComponent(modeAllAvailable: true, defaultMode: FilterModeEnum.Any));
        }

        public override bool PassFilter(Sheet sheet)
        {
            if (sheet == null)
                return false;

            // This applies in NoneOf mode too, so untagged sheets are excluded even when no
            // selected tag could match them.
            if (sheet.tags == null)
                return false;

            switch (FilterModeComponent.FilterMode)
            {
                // Example with selected {A,B} and tags {A}: All is false, Any true, NoneOf false.
                // An empty selection makes All true, Any false and NoneOf true.
                case FilterModeEnum.All:
                    return SelectedItems.All((tag) => sheet.tags.Contains(tag));

                case FilterModeEnum.Any:
                    return SelectedItems.Any((tag) => sheet.tags.Contains(tag));

                case FilterModeEnum.NoneOf:
                    return !SelectedItems.Any((tag) => sheet.tags.Contains(tag));

                default:
                    // Unlike the other value filters, an unknown mode passes the sheet.
                    Debug.LogError($"Unhandled filter mode {FilterModeComponent.FilterMode}");
                    return true;
            }
        }
    }
}
