// Written from its callers: a source ConditionBuilder builds a search condition from (the condition
// list, a group, the search-within scope, a batch source).
using System.Collections.Generic;

namespace FindItems
{
    public interface IConditionBuildSource : IConditionBuildBaseSource
    {
        bool CheckAnyConditionNotFindAvailable();

        void GetBlockerErrors(List<string> errorOutputList);
    }
}
