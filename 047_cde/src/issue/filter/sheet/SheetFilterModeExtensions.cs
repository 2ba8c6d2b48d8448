/*
 * Extension methods mapping SheetFilterMode to caption and tooltip strings. The method names treat
 * these plain English texts as localization keys.
 */
namespace issue.filter.sheet
{
    public static class SheetFilterModeExtensions
    {
        private const string MODE_CREATED_ON_CAPTION = "Created On";
        private const string MODE_SEEN_ON_CAPTION = "Seen On";

        private const string MODE_CREATED_ON_TOOLTIP = "Issues created on selected sheet(s)";
        private const string MODE_SEEN_ON_TOOLTIP = "Issues located within sheet boundaries in 3D space (including issues created on this sheet, issues created on other sheets, 3D issues and clashes)";

        /// <summary>
        /// Any mode other than CreatedOn or SeenOn yields null; the same holds for the tooltip
        /// method below.
        /// </summary>
        public static string GetLocalizationKey(this SheetFilterMode mode)
        {
            return mode switch
            {
                SheetFilterMode.CreatedOn => MODE_CREATED_ON_CAPTION,
                SheetFilterMode.SeenOn => MODE_SEEN_ON_CAPTION,
                _ => null
            };
        }
        
        public static string GetTooltipLocalizationKey(this SheetFilterMode mode)
        {
            return mode switch
            {
                SheetFilterMode.CreatedOn => MODE_CREATED_ON_TOOLTIP,
                SheetFilterMode.SeenOn => MODE_SEEN_ON_TOOLTIP,
                _ => null
            };
        }
    }
}
