// Written from its callers: FindItems items that put their tokens into a condition expression.
namespace FindItems
{
    public interface IConditionBuildBaseSource
    {
        void FillInConditionExpression(IConditionBuilder conditionBuilder);
    }
}
