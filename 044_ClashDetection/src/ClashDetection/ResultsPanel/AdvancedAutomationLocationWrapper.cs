/*
 * Stands for the location-filter entry in the advanced automation rule list: a localized fixed
 * title and a caller-given order number. It is never the default rule, and RuleEquals reports no
 * match for any rule.
 */
using aux;
using Evvirel.Clashes;
using System.Diagnostics.CodeAnalysis;

namespace ClashDetection.ResultsPanel
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class AdvancedAutomationLocationWrapper : IAdvancedAutomationRuleWrapper
    {
        public string Title { get;} = UserText.GetLocalizedString("IssueAutomation.Advanced.LocationFilters.FilteredOutRuleName");
        
        public int OrderNumber {get;}

        public bool IsDefaultRule => false;

        private readonly SLocationFilters filters;

        /// <summary>
        /// order becomes OrderNumber, which the rule filter turns into the row's order string.
        /// </summary>
        public AdvancedAutomationLocationWrapper(int order, SLocationFilters filters)
        {
            this.filters = filters;
            OrderNumber = order;
        }

        public bool RuleEquals(SAdvancedAutomationRule other)
        {
            return false;
        }
    }
}
