/*
 * Decides whether a visual operation must be treated as an isolation, based on whether the scene
 * already has an isolate operation applied.
 */
using static SceneBuilder;

public static class IsolateHelper
{
    /// <summary>
    /// Returns true only when the scene has a current isolation and the operation is Isolate,
    /// IsolateInTransparency or Unhide. Because the scene lookup runs first, the out value holds
    /// the current isolation whenever one exists, even if the result is false for another
    /// operation.
    /// </summary>
    public static bool IsIsolateOperationWithSceneStateCheck(
        VisualOperationEnum operationEnum,
        out VisualOperation isolateOperation)
    {
            return TryGetCurrentSceneIsolation(out isolateOperation) &&
                   (IsAlwaysIsolationOperation(operationEnum) || operationEnum == VisualOperationEnum.Unhide);
    }
    
    public static bool IsIsolateOperationWithSceneStateCheck(
        VisualOpData data,
        out VisualOperation isolateOperation)
    {
        return IsIsolateOperationWithSceneStateCheck(data.op, out isolateOperation);
    }

    public static bool IsAlwaysIsolationOperation(VisualOperationEnum operationEnum)
    {
        return operationEnum == VisualOperationEnum.Isolate || operationEnum == VisualOperationEnum.IsolateInTransparency;
    }

    private static bool TryGetCurrentSceneIsolation(out VisualOperation visualOperation)
    {
        visualOperation = HelperV5.GetIsolateOperationFromCurrentVisualOperations();
        return visualOperation != null;
    }
}
