/*
 * Describes grouping clashes by level. It maps to the API's Level type and, as a brick, yields a
 * SelectionLevel name-format item labeled with the shared brick name.
 */
using Evvirel.Clashes;
using static ClashDetection.GroupingPopupComponents.GroupNameBricks;

namespace ClashDetection.GroupingPopupComponents
{
    public class LevelsGroupingRule : IGroupingRule, IBrick
    {
        public static string BrickName = "Level";
        
        /// <summary>
        /// Can be set only through SetUseProjectLevels. The API item built below is made from the
        /// Level type alone.
        /// </summary>
        public bool UseProjectLevels { get; private set; }

        public bool HasBrick => true;

        public void SetUseProjectLevels(bool value)
        {
            UseProjectLevels = value;
        }

        public string GetBrickName() => BrickName;
        
        public string GetGroupingName()
        {
            return GetBrickName();
        }

        public ClashesAPI.GroupingItem ConvertToAPIGroupingItem()
        {
            return new ClashesAPI.GroupingItem(SClashesTestGrouping.TypeEnum.Level);
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            // The Text is read through GetBrickName, so it follows any reassignment of BrickName.
            return new SClashesNameFormatItem {Key = (int) SClashesTestGrouping.NameFormatKeys.SelectionLevel, Text = GetBrickName()};
        }
    }
}
