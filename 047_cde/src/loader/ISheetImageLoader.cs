/*
 * Defines the result shapes the loaders share, and Helper, which maps download-library results to
 * CdeResult categories and builds localized download error messages. A raw result becomes a
 * CdePathResult through the Convert2CdeResult extension. The error helpers combine a reason text
 * with an optional file name in one of two formats.
 */
using System;
using UnityEngine;

namespace loader
{
    /// <summary>
    /// Pairs loaded data with the library's result info.
    /// </summary>
    public class LoadResult<T>
    {
        public T Data { get; }
        public amazon.lib.ResultInfo Result { get; }
        public LoadResult(T data, amazon.lib.ResultInfo result)
        {
            Data = data;
            Result = result;
        }
    }

    /// <summary>
    /// A loaded file's non-null path, whether it came from offline storage, and an optional sync
    /// date.
    /// </summary>
    public struct FileLoadResult
    {
        public readonly NN<string> path;
        public readonly bool isOffline;
        public readonly DateTime? syncDate;
        public FileLoadResult(NN<string> path, bool isOffline, DateTime? syncDate)
        {
            this.path = path;
            this.isOffline = isOffline;
            this.syncDate = syncDate;
        }

        /// <summary>
        /// Marks the file as fetched online (isOffline false) with no sync date.
        /// </summary>
        public static FileLoadResult CreateLastVersion(NN<string> path)
        {
            return new FileLoadResult(path, false, null);
        }
    }
    /// <summary>
    /// A loaded file together with the page number it belongs to.
    /// </summary>
    public struct SheetFileLoadResult
    {
        public readonly FileLoadResult file;
        public readonly int page;
        public SheetFileLoadResult(FileLoadResult file, int page)
        {
            this.file = file;
            this.page = page;
        }
    }
    public struct SheetUUID
    {
        public string uuid { get; private set; }
        public SheetUUID(string uuid)
        {
            this.uuid = uuid;
        }
    }

    public static class Helper
    {
        /// <summary>
        /// On a local project, FORBIDDEN returns a fixed message about non-local projects; OK and
        /// UNKNOWN_ERROR give null; every other result gives its enum name.
        /// </summary>
        public static string GetExtraReason(amazon.lib.Result result)
        {
            if(result == amazon.lib.Result.FORBIDDEN && (LoadedProject.Instance?.IsLocal ?? false))
            {
                return "CDE works only for non-local projects";
            }
            switch (result)
            {
                case amazon.lib.Result.OK:
                case amazon.lib.Result.UNKNOWN_ERROR:
                    return null;
            }
            return result.ToString();
        }

        // a download's raw result, as the CDE loaders hand it on: its file when it has a path
        public static CdePathResult Convert2CdeResult(this AmazonFileResult res) => new CdePathResult(
            res.path == null ? (FileLoadResult?)null : new FileLoadResult(new NN<string>(res.path), false, res.syncDate),
            Convert2CdeResult(res.amazonResult.res, res.path != null));

        /// <summary>
        /// Checked in order: OK with usable data is SUCCESS, then offline, no-access, server-error
        /// and no-login groups, else UNKNOWN_ERROR. For example, FORBIDDEN gives NO_ACCESS,
        /// HOST_IS_UNREACHABLE gives OFFLINE, and OK with dataIsOk false (no path) falls through
        /// every group to UNKNOWN_ERROR.
        /// </summary>
        public static CdeResult Convert2CdeResult(amazon.lib.Result result, bool dataIsOk = true)
        {
            if(result == amazon.lib.Result.OK && dataIsOk)
            {
                return CdeResult.SUCCESS;
            }
            else if (IsOfflineResult(result))
            {
                return CdeResult.OFFLINE;
            }
            else if (IsNoAccessResult(result))
            {
                return CdeResult.NO_ACCESS;
            }
            else if (result == amazon.lib.Result.SERVER_ERROR)
            {
                return CdeResult.SERVER_ERROR;
            }
            else if (IsNoLoginResult(result))
            {
                return CdeResult.NO_LOGIN;
            }
            else
            {
                return CdeResult.UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// A missing file or share counts as no access, like FORBIDDEN.
        /// </summary>
        public static bool IsNoAccessResult(amazon.lib.Result result)
        {
            switch (result)
            {
                case amazon.lib.Result.FORBIDDEN:
                case amazon.lib.Result.SHARE_NOT_AVAILABLE:
                case amazon.lib.Result.NOT_FOUND:
                    return true;
                default: 
                    return false;
            }

        }

        /// <summary>
        /// Token, auth and authorization failures count as not logged in.
        /// </summary>
        public static bool IsNoLoginResult(amazon.lib.Result result)
        {
            switch (result)
            {
                case amazon.lib.Result.SHAREPOINT_ERROR_CANT_REQUEST_TOKEN:
                case amazon.lib.Result.SHAREPOINT_ERROR_CANT_AUTH:
                case amazon.lib.Result.AMAZON_ERROR_AUTHORIZATION:
                    return true;
            }
                return false;
        }

        /// <summary>
        /// An unreachable host and disabled offline mode are both reported as offline.
        /// </summary>
        public static bool IsOfflineResult(amazon.lib.Result result)
        {
            switch (result)
            {
                case amazon.lib.Result.HOST_IS_UNREACHABLE:
                case amazon.lib.Result.OFFLINE_DISABLED:
                    return true;
                default: return false;
            }

        }

        #region Error handling

        /// <summary>
        /// Uses the extra reason when it is non-empty; otherwise it uses the generic
        /// unexpected-error text.
        /// </summary>
        public static string DownloadFileError_Unexpected(string optionalFilename = null, string optionalExtraReason = null)
        {
            string reason = string.IsNullOrEmpty(optionalExtraReason) ? aux.UserText.UnexpectedErrorSimple : optionalExtraReason;
            var error = GetDownloadError(reason, optionalFilename);
            return error;
        }

        public static string DownloadFileError_Offline(string optionalFilename = null)
        {
            var error = GetDownloadError(aux.UserText.NoInternetConnection, optionalFilename);
            return error;
        }

        /// <summary>
        /// With an extra reason, that reason is placed into NetworkErrorFormat; without one, the
        /// plain network-error text is used.
        /// </summary>
        public static string DownloadFileError_Server(string optionalFilename = null, string optionalExtraReason = null)
        {
            var reason = string.IsNullOrEmpty(optionalExtraReason)
                ? aux.UserText.NetworkErrorSimple
                : string.Format(aux.UserText.NetworkErrorFormat, optionalExtraReason);
            var error = GetDownloadError(reason, optionalFilename);
            return error;
        }

        public static string DownloadFileError_NoAccess(string optionalFilename = null)
        {
            var error = GetDownloadError(aux.UserText.CDEFileNotFound, optionalFilename);
            return error;
        }

        /// <summary>
        /// The reason text comes from CdeHelper.GetNotLoggedInText for the given CDE.
        /// </summary>
        public static string DownloadFileError_NoLogin(NN<global::ICde> cde, string optionalFilename = null)
        {
            var error = GetDownloadError(CdeHelper.GetNotLoggedInText(cde), optionalFilename);
            return error;
        }

        /// <summary>
        /// With a file name it uses SheetBodyNullFormat; otherwise it uses SheetBodyNullSimple.
        /// </summary>
        public static string SheetError_BodyNull(string optionalFilename = null)
        {
            if (!string.IsNullOrEmpty(optionalFilename))
            {
                return string.Format(aux.UserText.SheetBodyNullFormat, optionalFilename);
            }
            return string.Format(aux.UserText.SheetBodyNullSimple);
        }

        /// <summary>
        /// With a non-empty file name, it formats FailedToDownload_File_Reason with the file name
        /// then the reason; otherwise it formats FailedToDownload_Reason with the reason alone.
        /// </summary>
        private static string GetDownloadError(string reason, string optionalFilename = null)
        {
            if (!string.IsNullOrEmpty(optionalFilename))
            {
                return string.Format(aux.UserText.FailedToDownload_File_Reason, optionalFilename, reason);
            }
            return string.Format(aux.UserText.FailedToDownload_Reason, reason);
        }


        #endregion
    }
}
