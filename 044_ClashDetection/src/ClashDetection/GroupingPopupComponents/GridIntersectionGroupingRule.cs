/*
 * Describes grouping clashes by grid intersection. It maps to the API's Grid type and, as a brick,
 * yields a SelectionGrid name-format item labeled with the shared brick name.
 */
using static ClashDetection.GroupingPopupComponents.GroupNameBricks;
using Evvirel.Clashes;

namespace ClashDetection.GroupingPopupComponents
{
    public class GridIntersectionGroupingRule : IGroupingRule, IBrick
    {
        /// <summary>
        /// GetBrickName reads this field on each call, so reassigning it changes both the grouping
        /// name and the name-format text.
        /// </summary>
        public static string BrickName = "Grid";
        
        public bool HasBrick => true;
        
        public ClashesAPI.GroupingItem ConvertToAPIGroupingItem()
        {
            return new ClashesAPI.GroupingItem(SClashesTestGrouping.TypeEnum.Grid);
        }

        public string GetBrickName() => BrickName;
        
        public string GetGroupingName()
        {
            return GetBrickName();
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem { Key = (int)SClashesTestGrouping.NameFormatKeys.SelectionGrid, Text = GetBrickName()};
        }
    }
}
