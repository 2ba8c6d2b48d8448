// Written from its callers: SceneBuilder's nested types they name.
public sealed partial class SceneBuilder
{
    // the callers' names for one result stand for one value; a finished request is 0 (SceneBuilder.TreeModelClashesAndZones returns 0)
    public enum TreeModelResult
    {
        OK,
        Ok = OK,
        SUCCESS = OK,
        Succes = OK,
        Success = OK,
        UserCancel,
        UserCanceled = UserCancel,
        Cancelled = UserCancel,
        INTERRUPTED = UserCancel,
        CommandFailed,
        Failed,
        UnexpectedError,
        UnknownTestType,
    }

    public enum SelectionTypeEnum
    {
        ADD,
        Add,
        NORMAL,
        Set,
        Sub,
    }
}
