// Written from its callers: reads a property's values page by page (ValuesResultAccessor, ValuesBoolAccessor).
using System.Collections.Generic;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static SceneBuilder;

public interface IValuesAccessor
{
    int ValuesCount { get; }
    bool IsComplete { get; }
    string RequestSourceString { get; }
    int Get(List<ValueData> buffer, int indx, int count);
}
