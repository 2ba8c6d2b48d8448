// Written for the build: the enums of the vim.Rpc messages that the generated message classes
// read and write as varints (Failed / NotSupported / Timeout are the defaults those classes set).
namespace vim.Rpc
{
    public enum ResultStatus
    {
        Failed = 0,
        Ok = 1,
        Error = 2,
        Fail = Failed, // the scheduler's (020) name
        // the share GUI's (042) import, publish and scheduling answers
        UserCancel = 3,
        FatalError = 4,
        Completed = 5,
        ShowUp = 6,
        Relogin = 7,
        RESULT_OK = Ok,
        RESULT_CANCEL = UserCancel,
    }

    public enum SetParentTransformStatus
    {
        NotSupported = 0,
        Success = 1,
        UnknownError = 2,
        InvernalError = 3,
    }
}

namespace vim.Rpc.ServiceDialogs
{
    public enum PopupWithTimeoutStatus
    {
        Timeout = 0,
        Accepted = 1,
        Rejected = 2,
        Canceled = 3,
        // the answers SharedGui's timeout popup and the scheduler's clash runner name
        Error = 4,
        Retry = 5,
        Cancel = 6,
        Cancelled = 7,
        Block = 8,
        Continue = 9,
    }
}
