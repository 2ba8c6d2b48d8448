/*
 * Builds default data for advanced automation rules, conditions and actions; a new rule gets one
 * default condition, a create-issue action and a title numbered by id.
 */
using System.Collections.Generic;
using Evvirel.Clashes;

namespace ClashDetection.IssueAutomation.Advanced
{
    public static class AdvancedAutomationDefaults
    {
        /// <summary>
        /// defaultData, when given, goes through GetCreateIssueActionCopy before it is stored in
        /// the rule's action.
        /// </summary>
        public static SAdvancedAutomationRule GetRuleData(int id, SAdvancedAutomationActionCreateIssue defaultData = null)
        {
            return new SAdvancedAutomationRule
            {
                Action = GetCreateIssueActionData(defaultData),
                Conditions = new List<SAdvancedAutomationCondition> { GetConditionData() },
                Title = GetRuleTitle(id)
            };
        }

        public static string GetRuleTitle(int id)
        {
            return string.Format(aux.UserText.IssueAutomation_Advanced_ConditionX, id);
        }

        /// <summary>
        /// Condition type 0, no search sets, and Or unless another operator is given; the first
        /// condition in a list hides its operator anyway.
        /// </summary>
        public static SAdvancedAutomationCondition GetConditionData(SLogicalOPEnum logicalOP = SLogicalOPEnum.Or)
        {
            return new SAdvancedAutomationCondition
            {
                AdvancedAutomationCondition = 0,
                LogicalOP = (int)logicalOP,
                SearchSets = null
            };
        }

        /// <summary>
        /// An action with none of its fields set, unlike GetCreateIssueActionData, which fills
        /// CreateIssue.
        /// </summary>
        public static SAdvancedAutomationAction GetEmptyActionData()
        {
            return new SAdvancedAutomationAction();
        }

        public static SAdvancedAutomationAction GetCreateIssueActionData()
        {
            return new SAdvancedAutomationAction
            {
                CreateIssue = new SAdvancedAutomationActionCreateIssue(),
            };
        }

        public static SAdvancedAutomationAction GetCreateIssueActionData(SAdvancedAutomationActionCreateIssue defaultIssueData)
        {
            // A null defaultIssueData gives a fresh create-issue object.
            var createIssueData = defaultIssueData == null
                ? new SAdvancedAutomationActionCreateIssue()
                : IssueAutomationHelperShared.GetCreateIssueActionCopy(defaultIssueData);

            return new SAdvancedAutomationAction
            {
                CreateIssue = createIssueData,
            };
        }
    }
}
