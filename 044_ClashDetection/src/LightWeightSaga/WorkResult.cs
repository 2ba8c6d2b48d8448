// Written from its callers: the WorkResult values they name.
global using WorkResult = LightWeightSaga.WorkResult;

namespace LightWeightSaga
{
    public enum WorkResult
    {
        Failed,
        Ok,
    }
}
