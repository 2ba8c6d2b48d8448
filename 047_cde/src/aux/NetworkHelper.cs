/*
 * Turns a Result code into a message for the user. Most cases pass either a key or the full
 * English text to UserText.GetLocalizedString, and a few build text with string.Format from the
 * parameters. Cases that end in break, and any value without a case, drop to the final line. That
 * line yields UserText.Error with the code's name for negative codes, and an empty string
 * otherwise.
 */
using amazon.lib;
using UnityEngine;

namespace aux {
    public static class NetworkHelper {
        /// <summary>
        /// The parameters are read only by ProjectLocatedAtUnreachablePath, WUnsupportedProtocol
        /// and EUnrecognizedError; every other case ignores them.
        /// </summary>
        public static string ToMessage(this Result code, params object[] paramerters) {
            switch (code) {
                case Result.DiskFullError:
                    // Unlike most cases, this one passes a dotted key to the lookup rather than
                    // the full message text.
                    return UserText.GetLocalizedString("Progress.DiskFullError");
                case Result.CallFailed:
                case Result.JsonError:
                case Result.ParamMissed:
                case Result.InvalidRequest:
                case Result.InvalidPath:
                case Result.FileNotFound:
                case Result.FileExists:
                case Result.NoPermissions:
                case Result.UnknownObject:
                case Result.UnknownProject:
                case Result.NotImplemented:
                case Result.TooManyUsers:
                case Result.UnsupportedProtocol:
                case Result.UnknownVersion:
                case Result.AccessToProjectDenied:
                case Result.ServerError:
                case Result.BadVersion:
                case Result.WrongProject:
                case Result.RedirectLooping:
                case Result.NetError:
                case Result.UnknownError:
                case Result.BadRequest:
                case Result.InvalidGridId:
                    // These codes have no text of their own and get the generic result at the end
                    // of the method.
                    break;
                case Result.LicenseSuspended:
                    // Each license case with a message returns fixed localized text. The
                    // license-expired and license-not-present variants below have no text and
                    // break to the generic result.
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is suspended.");
                case Result.NoFreeSlotsInLicense:
                    return UserText.GetLocalizedString("Cannot create the project because there are no free project slots in the license. To get a project slot, archive another project or request a license upgrade.");
                case Result.NoFreeSlotsInLicenseBySuspended:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is suspended because the limit of users is exceeded.");
                case Result.LicenseNotAvailable:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is not available.");
                case Result.UnknownLicenseExpired:
                case Result.UserLicenseExpired:
                    break;
                case Result.UserNotRegistrated:
                    return UserText.GetLocalizedString("Error: You have not confirmed your registration!\nPlease check your mailbox for the activation letter.");
                case Result.UserLicenseNotPresent:
                case Result.Forbidden:
                    break;
                case Result.ExportProjectNeeded:
                    return UserText.GetLocalizedString("Warning: The project was created in a newer version of Evvirel and can't be opened here.\nPlease update to the latest version in order to open it");
                case Result.Other:
                    break;
                case Result.LicenseExpired:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is expired.");
                case Result.NoFreeSlotsInLicenseByExpired:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is suspended because the limit of users or projects is exceeded.");
                case Result.LibraryHasNoFreeSpace:
                    break;
                case Result.ProjectLocatedAtUnreachablePath: {
                    // Android and macOS players get this fixed message before any other check is
                    // made.
                    if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.OSXPlayer) {
                        return UserText.GetLocalizedString("Shared location projects currently can be opened only on Evvirel Viewer for Windows");
                    }

                    if (Application.platform == RuntimePlatform.IPhonePlayer) {
                        // On iOS, the message about connecting to a PC appears only while
                        // Ipad2WindowsLink reports no connection. Once connected, control falls
                        // through to the formatted message below.
                        if (!Ipad2WindowsLink.IsConnected) {
                            // iPhone versus iPad is decided by a substring check on
                            // SystemInfo.deviceModel. iPhones get a localization key, and other
                            // iOS devices get the full text.
                            return SystemInfo.deviceModel.Contains("iPhone")
                                ? UserText.GetLocalizedString("ToOpenSharedLocationProjectOnIPhone")
                                : UserText.GetLocalizedString("To open shared location project on the iPad, you should connect it with a cable to a PC and launch \"Evvirel Shared Location iPad connector\" app on that PC.");
                        }
                    }

                    // Windows, other platforms and connected iOS devices end up here. The format
                    // string has placeholders 0 to 2, so the caller must pass at least three
                    // values or string.Format throws FormatException.
                    return string.Format(UserText.GetLocalizedString("The project '{0} cannot be opened because its location is unreachable at the moment: '{1}'\n{2}"), paramerters);
                }
                case Result.ProjectCreatedFromAnotherCloud:
                    return UserText.GetLocalizedString("Warning: The project you are trying to open is located on another cloud storage!");
                case Result.RequestEntityTooLarge:
                    // This text is returned as is, without localization, as is the MarkerNotFound
                    // text below.
                    return "Error: <Request Entity Too Large>";
                case Result.ProjectNotForEditor:
                    // The two literals are joined first, so the lookup receives the whole combined
                    // string as one argument.
                    return UserText.GetLocalizedString("Warning: The project that you are trying to open doesn't allow opening in Editor.\nYou can open it only in Evvirel Viewer." +
                                                       "\n\nIf you need to open the model in the Editor, you should ask its owner to go to \"Optimizations\", uncheck the option \"Upload scene only for the Viewer\" and sync the project.");
                case Result.NetworkConnectionError:
                    return UserText.GetLocalizedString("Warning: Unable to connect to the Internet.\nCheck the network connection and try again.");
                case Result.ConnectionTimeout:
                case Result.ConnectionsLimitExceeded:
                    // Timeout and connection-limit codes have no text of their own and get the
                    // generic result at the end.
                    break;
                case Result.OutOfMemory:
                    return UserText.GetLocalizedString("Error: Out of memory. The project is too big.");
                case Result.UnknownFolder:
                    break;
                case Result.MarkerNotFound:
                    return "Warning: <Marker not found>";
                case Result.RequestedObjectNotFoundOnServer:
                    return UserText.GetLocalizedString("Error: Required object not found on server");
                case Result.UserDiskHasNoFreeSpace:
                    return UserText.GetLocalizedString("Error: There is not enough free space on your workspace!\nPlease delete some of your old projects from the cloud prior to uploading new ones.");
                case Result.ServerIsDown:
                    return UserText.GetLocalizedString("Server is down!");
                case Result.InvalidVersion:
                    return UserText.GetLocalizedString("Warning: Wrong version. You must install the new version.");
                case Result.ServerDbError:
                    return UserText.GetLocalizedString("Error: Internal database error. Please try again later.");
                case Result.UnexpectedError:
                    return UserText.GetLocalizedString("Error: Unexpected error. Wrong parameters.");
                case Result.ProjectIsLocked:
                    return UserText.GetLocalizedString("Error: Project locked. Try again later");
                case Result.InvalidSession:
                    return UserText.GetLocalizedString("Error: Identification Failure. Relogin needed.");
                case Result.InvalidCredentials:
                    return UserText.GetLocalizedString("Error: Authentification Failure. Login or password incorrect");
                case Result.NoInternetConnection:
                    return UserText.GetLocalizedString("Error: Internet connection failure");
                case Result.ProjectAccessDenied:
                    return UserText.GetLocalizedString("Warning: You have no permissions to access this project");
                case Result.InternalServerError:
                    return UserText.GetLocalizedString("Error: ServerError. Try again later.");
                case Result.WUnsupportedProtocol:
                    // The localized text has one placeholder, so at least one parameter must be
                    // passed.
                    return string.Format(UserText.GetLocalizedString("Error: {0}\nPlease contact your system administrator."), paramerters);
                case Result.EUnrecognizedError: {
                    // A null or empty parameter array gives empty details instead of an exception,
                    // and only the first element is used.
                    var errorDetails = paramerters == null || paramerters.Length == 0 ? string.Empty : paramerters[0];
                    // Example: with parameters {"timeout"}, the text is UserText.Error, a space,
                    // "EUnrecognizedError.", a line break and "timeout". Only UserText.Error is
                    // localized.
                    return string.Format("{0} {1}.\n{2}", UserText.Error, code, errorDetails);
                }
                case Result.RecycledTarget:
                    return UserText.GetLocalizedString("Warning: The project you are trying to open was deleted from the cloud!");
                case Result.UserTrialExpired:
                    break;
            }

            // A negative underlying value counts as an error even without a case above, and a
            // value with no named member prints as its number through ToString. Codes of zero or
            // above that have no case give an empty string.
            return (int)code < 0 ? string.Format("{0} {1}", UserText.Error, code.ToString()) : string.Empty;
        }
    }
}
