using Evvirel.Clashes;

namespace ClashDetection.ResultsPanel
{
    public class AdvancedAutomationRuleWrapper : IAdvancedAutomationRuleWrapper
    {
        public int OrderNumber {get;}
        public bool IsDefaultRule {get; private set;}

        private readonly SAdvancedAutomationRule rule;

        // The default entry has no rule of its own; a rule row shows the rule's title.
        public string Title => IsDefaultRule ? aux.UserText.GetLocalizedString("IssueAutomation.Advanced.DefaultRuleName") : rule.Title;

        // Two rules are the same when they hold the same title, conditions and action (their stored form is equal).
        public bool RuleEquals(SAdvancedAutomationRule other) => !IsDefaultRule && System.Linq.Enumerable.SequenceEqual(SAdvancedAutomationRule.SerializeToBytes(rule), SAdvancedAutomationRule.SerializeToBytes(other));

        public AdvancedAutomationRuleWrapper(int order, SAdvancedAutomationRule rule)
        {
            OrderNumber = order;
            this.rule = rule;
        }

        /// <summary>
        /// Leaves the rule unset; only used to build the default rule entry.
        /// </summary>
        public AdvancedAutomationRuleWrapper(int order)
        {
            OrderNumber = order;
        }

        /// <summary>
        /// The object initializer sets IsDefaultRule, since its setter is private.
        /// </summary>
        public static IAdvancedAutomationRuleWrapper GetDefaultRule(int order)
        {
            return new AdvancedAutomationRuleWrapper(order)
            {
                IsDefaultRule = true
            };
        }
    }
}
