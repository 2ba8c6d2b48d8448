/*
 * Describes grouping clashes by area. The API item uses the Area type, and as a brick the rule
 * yields a SelectionArea name-format item whose text is the shared brick name.
 */
using static ClashDetection.GroupingPopupComponents.GroupNameBricks;
using Evvirel.Clashes;

namespace ClashDetection.GroupingPopupComponents
{
    public class AreaGroupingRule : IGroupingRule, IBrick
    {
        /// <summary>
        /// A mutable static field. GetBrickName, the grouping name and the format item text all
        /// read it on each call, so reassigning it changes all three.
        /// </summary>
        public static string BrickName = "Area";

        public bool HasBrick => true;

        public ClashesAPI.GroupingItem ConvertToAPIGroupingItem()
        {
            return new ClashesAPI.GroupingItem(SClashesTestGrouping.TypeEnum.Area);
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem {Key = (int) SClashesTestGrouping.NameFormatKeys.SelectionArea, Text = GetBrickName()};
        }

        public string GetBrickName() => BrickName;

        public string GetGroupingName()
        {
            return GetBrickName();
        }
    }
}
