/*
 * Shows how many ignore rules are active for one clash test, gives a search-set warning, and opens
 * the ignore-clashes popup. The count adds the enabled general rule flags to one contribution from
 * each ignore rule. An OK result from the popup is saved through ClashTestsManager.
 */
#nullable enable
namespace ClashDetection.TestPanel.Info
{
    using System.Linq;
    using aux;
    using Evvirel.Clashes;

    public class IgnoreClashesFieldController : BaseSingleEditFieldController<IgnoreClashesEditableInfo.RefreshData, IgnoreClashesEditableInfo>
    {
        protected override bool HasLocalizableViewData => true;
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => new PopupVisibilityObserver<IgnoreClashesPopup>();

        public IgnoreClashesFieldController(ClashTestDataWrapper data, System.Func<bool> accessChecker) : base(data, accessChecker, false)
        {
        }

        protected override IgnoreClashesEditableInfo GetView(ClashTestSettingsPanel view) => view.ignoreClashesInfo;

        protected override IgnoreClashesEditableInfo.RefreshData GetViewData()
        {
            // Counts the true entries of an array.
            int countOfTrue(bool[] array) => array.Count(v => v);

            int totalCount = 0;
            var ignoreRules = clashTest.Data.Revision?.Customization?.IgnoreRules;
            if (clashTest.Data.Revision?.Customization?.Rule is { } genRule)
            {
                // Each of the six flags adds one when set. For example, IgnoreDublicates and
                // NotCollideRooms set gives 2.
                totalCount += countOfTrue(new[]
                {
                    genRule.IgnoreDublicates,
                    genRule.NotCollideInSameModel,
                    genRule.NotCollideRooms,
                    genRule.NotCollideZones,
                    genRule.NotCollideAreas,
                    genRule.NotCollideSpaces
                });
            }

            if (ignoreRules is { Count: > 0 })
            {
                foreach (var rule in ignoreRules)
                {
                    // Search-set rule types add one for each referenced search set, and a null
                    // list adds 0. Every other type, unknown values included, adds one. For
                    // example, an ABSearchSet rule with 3 sets plus a BothProperty rule adds 4,
                    // and with the 2 flags above the caption shows 6.
                    switch ((IgnoreRuleType) rule.RuleType)
                    {
                        case IgnoreRuleType.ABSearchSet:
                        case IgnoreRuleType.ASearchSet:
                        case IgnoreRuleType.BSearchSet:
                            totalCount += rule.SearchSets?.Count ?? 0;
                            break;
                        case IgnoreRuleType.BothProperty:
                        case IgnoreRuleType.BothSearchSet:
                        default:
                            totalCount++;
                            break;
                    }
                }
            }

            return new IgnoreClashesEditableInfo.RefreshData()
            {
                baseData = GetBaseData(),
                Caption = string.Format(UserText.ClashTestInfo_XActiveIgnoreRules, totalCount)
            };
        }

        protected override string? GetWarningCaption()
        {
            // No ignore rules list means no warning.
            return clashTest.Data.Revision?.Customization?.IgnoreRules is { } ignoreRules
                ? ModelStateHelper.GetIgnoreClashesSearchSetWarningCaption(ignoreRules, true)
                : null;
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // Only an Ok result saves; hasAccess is forwarded to the popup.
            Singleton<IgnoreClashesPopup>.Instance.Open(clashTest, result =>
            {
                if (result.Type == IgnoreClashesPopup.eResultType.Ok)
                {
                    ClashTestsManager.Instance.SetClashTestIgnoreClashesData(clashTest.Data, result.Data);
                }
            }, hasAccess);
        }
    }
}
