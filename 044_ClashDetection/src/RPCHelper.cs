/*
 * Extension methods that turn internal results into RPC message types and back. Exceptions, Result
 * codes and strings become viewer or white-list responses. Countdown dialog decisions become
 * silent-mode approval statuses. RPC operations and descriptors become internal operations and
 * project references. Each method builds a new object from its input and keeps no state. Unlisted
 * values fall back to a failure-like status or to null, so callers must handle null from
 * ConvertToClashTestsManagerOperation and ProjectFailedToOpenReason.
 */
using Evvirel.Clashes;
using ClashDetection;
using System;
using amazon.lib;
using vim;
using ViewerRpc = vim.ViewerRpc;
using static ClashDetection.ClashTestsManager;

public static class RPCHelper
{
    #region ScheduledClashDetectionResponse.

    /// <summary>
    /// Wraps any run status, with a message that defaults to null.
    /// </summary>
    internal static ScheduledClashDetectionResponse ConvertToResponse(this ClashDetectionRunStatus result, string message = null)
    {
        return new ScheduledClashDetectionResponse()
        {
            Status = result,
            Message = message
        };
    }

    /// <summary>
    /// The string the method is called on becomes the message, and the status is always Failure.
    /// </summary>
    internal static ScheduledClashDetectionResponse ConvertToFailureResponse(this string message)
    {
        return new ScheduledClashDetectionResponse()
        {
            Status = ClashDetectionRunStatus.Failure,
            Message = message
        };
    }

    #endregion

    #region ViewerResponse.

    /// <summary>
    /// Only the exception's Message is carried over. The stack trace and inner exceptions are not
    /// included.
    /// </summary>
    public static ViewerRpc.ViewerResponse ConvertToViewerResponse(this Exception ex)
    {
        return new ViewerRpc.ViewerResponse()
        {
            Result = ViewerRpc.ViewerResult.Failed,
            Reason = ex.Message
        };
    }

    /// <summary>
    /// An exception maps to UnableToFindOut, meaning the white-list state is unknown rather than
    /// negative.
    /// </summary>
    public static ViewerRpc.IsInWhiteListResponse ConvertToWhiteListResponse(this Exception ex)
    {
        return new ViewerRpc.IsInWhiteListResponse()
        {
            State = ViewerRpc.IsInWhiteListState.UnableToFindOut,
            Reason = ex.Message
        };
    }

    /// <summary>
    /// Hands off to the Result overload, with info used as the reason.
    /// </summary>
    public static ViewerRpc.ViewerResponse ConvertToViewerResponse(this ResultInfo resultInfo)
    {
        return resultInfo.res.ConvertToViewerResponse(resultInfo.info);
    }

    /// <summary>
    /// Only kOk and kYetVersion map to their own results; every other value becomes Failed.
    /// </summary>
    public static ViewerRpc.ViewerResponse ConvertToViewerResponse(this Result result, string reason = null)
    {
        return new ViewerRpc.ViewerResponse()
        {
            Result = result switch
            {
                Result.kOk => ViewerRpc.ViewerResult.Nominal,
                Result.kYetVersion => ViewerRpc.ViewerResult.AlreadyExists,
                _ => ViewerRpc.ViewerResult.Failed
            },
            Reason = reason
        };
    }

    /// <summary>
    /// Returns localized text only for the listed codes. Any other code, kOk included, gives null,
    /// so callers need their own fallback text.
    /// </summary>
    public static string ProjectFailedToOpenReason(this Result result)
    {
        return result switch
        {
            Result.kRemoteProjectNotChanged => StringExtensions.LocalizeString("OpenProject.Error.AccessDenied"),
            Result.kNoRemoteProjectFile => StringExtensions.LocalizeString("OpenProject.Error.NoRemoteProject"),
            Result.kIOError => StringExtensions.LocalizeString("OpenProject.Error.IOError"),
            Result.kNoLocalStorageDiskSpace => StringExtensions.LocalizeString("OpenProject.Error.DiskFull"),
            Result.kLocalStoragePathIsWrong => StringExtensions.LocalizeString("OpenProject.Error.WrongLocalStoragePath"),
            Result.kStorageMismatch => StringExtensions.LocalizeString("OpenProject.Error.StorageMismatch"),
            Result.kOffline => StringExtensions.LocalizeString("OpenProject.Error.Offline"),
            _ => null,
        };
    }

    /// <summary>
    /// Uses Aborted, not Failed, with the given text as the reason.
    /// </summary>
    public static ViewerRpc.ViewerResponse ConvertToNonWhiteListStateResponse(this string reason)
    {
        return new ViewerRpc.ViewerResponse()
        {
            Result = ViewerRpc.ViewerResult.Aborted,
            Reason = reason
        };
    }

    #endregion

    #region ApproveRunClashDetectionInSilentModeResponse.

    /// <summary>
    /// Builds a response with NotWhiteState and the reason text in NotWhiteStateReason.
    /// </summary>
    public static ApproveRunClashDetectionInSilentModeResponse ConvertToNotWhiteListState(this string reason)
    {
        return new ApproveRunClashDetectionInSilentModeResponse()
        {
            Status = ApproveRunClashDetectionInSilentMode.NotWhiteState,
            NotWhiteStateReason = reason
        };
    }

    /// <summary>
    /// Custom maps to TimeoutApproved; any decision not listed falls back to
    /// NotWhiteState.
    /// </summary>
    public static ApproveRunClashDetectionInSilentMode ConvertToApproveRunClashDetectionInSilentMode(this IMessageBoxWithCountDown.Decision decision)
    {
        return decision switch
        {
            IMessageBoxWithCountDown.Decision.Continue => ApproveRunClashDetectionInSilentMode.UserApproved,
            IMessageBoxWithCountDown.Decision.Revert => ApproveRunClashDetectionInSilentMode.NotApproved,
            IMessageBoxWithCountDown.Decision.Custom => ApproveRunClashDetectionInSilentMode.TimeoutApproved,
            _ => ApproveRunClashDetectionInSilentMode.NotWhiteState
        };
    }
    /// <summary>
    /// Sets only Status, so NotWhiteStateReason keeps its default value.
    /// </summary>
    public static ApproveRunClashDetectionInSilentModeResponse ConvertToApproveRunClashDetectionInSilentModeResponse(this IMessageBoxWithCountDown.Decision decision)
    {
        return new ApproveRunClashDetectionInSilentModeResponse()
        {
            Status = decision.ConvertToApproveRunClashDetectionInSilentMode()
        };
    }
    #endregion

    #region StartClashDetection & SaveResultsFromTests.

    /// <summary>
    /// The return type is nullable: an unlisted operation gives null rather than a default
    /// operation.
    /// </summary>
    public static OperationCD? ConvertToClashTestsManagerOperation(this ClashDetectionOperation operation)
    {
        return operation switch
        {
            ClashDetectionOperation.ClashDetection => OperationCD.CLASH_DETECTION,
            ClashDetectionOperation.Sync => OperationCD.SYNC,
            ClashDetectionOperation.ClashDetectionAndSync => OperationCD.CD_AND_SYNC,
            _ => null
        };
    }

    #endregion

    #region ProjectReference.

    public static ralveto.ProjectReference ConvertToProjectReference(this vim.ViewerRpc.ProjectDescriptor value)
    {
        // Only the bucket name and file path from the descriptor are used.
        return new ralveto.ProjectReference(value.bucketName, value.filePath);
    }

    #endregion // ProjectReference.
}
