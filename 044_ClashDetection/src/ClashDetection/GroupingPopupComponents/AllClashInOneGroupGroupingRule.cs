/*
 * Describes the rule that puts every clash in one group. It maps to the API's GroupAllTogether
 * type and uses one localized caption as both its brick name and its grouping name.
 */
using aux;
using static ClashDetection.GroupingPopupComponents.GroupNameBricks;
using Evvirel.Clashes;

namespace ClashDetection.GroupingPopupComponents
{
    public class AllClashInOneGroupGroupingRule : IGroupingRule, IBrick
    {
        /// <summary>
        /// False here goes with the empty item from GetAsNameFormat, so this rule adds no token to
        /// group names.
        /// </summary>
        public bool HasBrick => false;
        public ClashesAPI.GroupingItem ConvertToAPIGroupingItem()
        {
            return new ClashesAPI.GroupingItem(SClashesTestGrouping.TypeEnum.GroupAllTogether);
        }

        public string GetBrickName()
        {
            return UserText.ClashDetection_GroupingPopups_AllClashesInOneGroup_RuleName;
        }

        public string GetGroupingName()
        {
            return GetBrickName();
        }
        
        public SClashesNameFormatItem GetAsNameFormat()
        {
            // Key and Text keep their defaults; no NameFormatKeys value is set.
            return new SClashesNameFormatItem();
        }
    }
}
