/*
 * Row presenter for one advanced automation rule wrapper: its caption is the wrapper's title,
 * which the rule filter's search matches against, and a refresh passes caption, selection and
 * toggle state to the view.
 */
using ui6;

namespace ClashDetection.ResultsPanel;

public class RuleFilterItemPresenter :
    ListItemPresenter6<DropdownItemSimple, IAdvancedAutomationRuleWrapper>
{
    public RuleFilterItemPresenter(DropdownItemSimple prefab, IAdvancedAutomationRuleWrapper data, string orderInGroup) : 
            base(prefab, data, orderInGroup, -1){}

    protected override string GetCaption()
    {
        return data.Title;
    }
    
    protected override void RefreshView()
    {
        if (View != null)
        {
            View.Refresh(Caption, IsSelected, IsToggled);
        }
    }
}
