using Evvirel.Clashes;

namespace ClashDetection.ResultsPanel
{
    public class AdvancedAutomationRuleWrapper : IAdvancedAutomationRuleWrapper
    {
        public int OrderNumber {get;}
        public bool IsDefaultRule {get; private set;}

        private readonly SAdvancedAutomationRule rule;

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
