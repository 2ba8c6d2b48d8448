// Written from its callers: builds a search expression token by token (ConditionBuilder).
global using IConditionBuilder = FindItems.IConditionBuilder;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    public interface IConditionBuilder
    {
        void AddCondition(Condition condition);
        void AddLogical((LogicalOP, bool) logical);
        void AddLeftBracket();
        void AddRightBracket();
        void AddSearchIn();
    }
}
