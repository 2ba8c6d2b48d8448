/*
 * A string-keyed bag of arguments for a work item. Readers use TryGetValue and convert the values
 * themselves.
 */
using System.Collections.Generic;

namespace LightWeightSaga
{
    public class WorkItemArguments : Dictionary<string,object>
    {
        
    }
}
