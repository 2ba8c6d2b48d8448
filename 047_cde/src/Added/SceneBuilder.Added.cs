// Written from its callers: SceneBuilder's nested types they name.
public sealed partial class SceneBuilder
{
    public enum TreeModelResult
    {
        Cancelled,
        CommandFailed,
        Failed,
        INTERRUPTED,
        OK,
        Ok,
        SUCCESS,
        Succes,
        Success,
        UnexpectedError,
        UnknownTestType,
        UserCancel,
        UserCanceled,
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
