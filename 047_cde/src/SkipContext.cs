/*
 * Turns failed download, upload and unlink results into localized prompts that let the user skip
 * one failure, skip all later ones, or retry. Separately, it awaits a message box's button press
 * as a task. ShowMessageBoxStrategy wraps each present button so that its press, or a project or
 * app cancellation, completes the awaited result. SkipContextBase maps a Result code and a service
 * name to reason text and builds the queued prompts; the Skip all choice writes into skipAllCache,
 * which each CommonSkipContext override checks first and, when set, answers true at once.
 * Otherwise each override builds its message through a matching static method and hands it to
 * ShowConfirmation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using UnityEngine;
using vim;

/// <summary>
/// Shows a message box and returns the pressed button as a UserDialogResultEnum, Button1 to Button4
/// by slot, or Cancel on cancellation.
/// </summary>
public class ShowMessageBoxStrategy
{
    /// <summary>
    /// The popup that displays the box; this class only calls ShowMessage on it and learns the
    /// choice through the wrapped button actions, not from a return value.
    /// </summary>
    private readonly IMessageBoxPopup messageBoxPopup;

    public ShowMessageBoxStrategy(IMessageBoxPopup messageBoxPopup)
    {
        this.messageBoxPopup = messageBoxPopup;
    }

    /// <summary>
    /// Mutates the passed context: each present button is replaced by a copy whose action also
    /// resolves this call. Button slots left null stay null, so with all four null the result can
    /// come only from cancellation.
    /// </summary>
    public async Task<UserDialogResultEnum> ShowDialog(string caption, Styles.MessageBoxContext context)
    {
        // One completion source per call, shared by the cancel registration and this call's
        // wrapped buttons only, so separate calls never resolve each other.
        TaskCompletionSource<UserDialogResultEnum> task = new();
        // Cancellation of the project or app resolves the dialog as Cancel. The registration is
        // disposed when this method returns; whichever of cancel and press comes first sets the
        // result, and the later one is ignored.
        using var contextCancellationRegistration =
            ProjectHelperShared.ProjectOrAppCancellationToken.Register(() => task.TrySetResult(UserDialogResultEnum.Cancel));
        // Slot order fixes the result: a press on Button3 yields UserDialogResultEnum.Button3,
        // whatever its caption says.
        context.Button1 = ModifyCallBackIfHasContext(context.Button1, UserDialogResultEnum.Button1, task);
        context.Button2 = ModifyCallBackIfHasContext(context.Button2, UserDialogResultEnum.Button2, task);
        context.Button3 = ModifyCallBackIfHasContext(context.Button3, UserDialogResultEnum.Button3, task);
        context.Button4 = ModifyCallBackIfHasContext(context.Button4, UserDialogResultEnum.Button4, task);
        // The buttons are wrapped before this call, so the popup receives the context with the
        // replaced buttons.
        messageBoxPopup.ShowMessage(caption, context);
        // This completes on the first button press or on cancellation. A press after a cancel
        // leaves the task as it is, since it is already complete.
        var res = await task.Task;
        return res;
    }

    /// <summary>
    /// Returns null for an absent button so the slot stays empty; otherwise returns a copy of the
    /// button whose action also sets resultEnum on the shared task.
    /// </summary>
    private Styles.MessageBoxButton? ModifyCallBackIfHasContext(Styles.MessageBoxButton? context, UserDialogResultEnum resultEnum, TaskCompletionSource<UserDialogResultEnum> task)
    {
        return context != null ? CombineCallBack(context.Value, () =>
        {
            task.TrySetResult(resultEnum);
        }) : null;
    }
    /// <summary>
    /// Builds a new button with the same caption, style and hotkey whose action runs the button's
    /// own action first and then newAction. If the own action throws, newAction does not run and
    /// that press does not set the result.
    /// </summary>
    private Styles.MessageBoxButton CombineCallBack(Styles.MessageBoxButton current, Action newAction)
    {
        var combined = new Action(() =>
        {
            current.Action?.Invoke();
            newAction?.Invoke();
        });
        return new(current.Caption, combined, current.ButtonStyle, current.Hotkey);
    }
}

/// <summary>
/// Shared base for skip prompts: reason text for Result codes, service names for display, and the
/// two confirmation layouts. skipAllCache is per instance, so a Skip all choice covers later
/// requests on the same object only.
/// </summary>
public abstract class SkipContextBase
{
    /// <summary>
    /// Holds the interruption kinds the user chose to skip from now on. The prompts here only ever
    /// add All and nothing here removes entries, so once it is set every request on this instance
    /// answers true without a prompt.
    /// </summary>
    protected readonly ISet<InterraptionTypeEnum> skipAllCache = new HashSet<InterraptionTypeEnum>();
    /// <summary>
    /// Bit values: InternetErrors is 1, IOErrors is 2, and All is their union, 3. The set compares
    /// whole values, so holding InternetErrors alone would not make Contains(All) true.
    /// </summary>
    protected enum InterraptionTypeEnum
    {
        Unknown        = 0,
        InternetErrors = 1 << 0,
        IOErrors       = 1 << 1,
        All            = InternetErrors | IOErrors
    }

    /// <summary>
    /// Same as the three-argument overload with no details, so UnexpectedError gives only the bare
    /// localized text.
    /// </summary>
    public static string GetReason(Result result, string serviceNameUI = "")
    {
        return GetReason(result, null, serviceNameUI);
    }
    
    /// <summary>
    /// Maps a Result to a localized sentence. serviceNameUI fills {0} in the server, API and logout
    /// texts; with an empty name, RemoteServerError gives the text with that slot blank. Results
    /// with no case return an empty string, which callers treat as having no reason.
    /// </summary>
    public static string GetReason(Result result, string? details, string serviceNameUI)
    {
        switch (result)
        {
            case Result.OutOfDiskSpace:
                return UserText.GetLocalizedString("Common.DiskFullError");
            
            case Result.RemoteServerError: 
                return string.Format(UserText.GetLocalizedString("Can't connect to {0}"), serviceNameUI);

            case Result.RemoteApiError:
                return string.Format(UserText.GetLocalizedString("{0} returned an unexpected error"), serviceNameUI);

            case Result.ApiAccessForbidden:
                return string.Format(UserText.GetLocalizedString("Logged out {0}"), serviceNameUI);

            case Result.DatabaseErr:
                return UserText.GetLocalizedString("Request to the local database failed");

            case Result.UnableToAccessCommonSharedFolder:
                return UserText.GetLocalizedString("The path to the shared location of the project is invalid");

            // Both internet results share one text.
            case Result.InternetProblem:
            case Result.InternetConnectionProblem:
                return UserText.GetLocalizedString("No internet connection");

            case Result.ApiFileAccessForbidden:
                return UserText.GetLocalizedString("Access to the cloud based file is forbidden");

            case Result.ApiOutOfMemory:
                return UserText.GetLocalizedString("Your device ran out of RAM");

            case Result.ApiFileIsNotFound:
                return UserText.GetLocalizedString("Cloud based file is missing");

            case Result.ConnectionWrongPassword:
                return UserText.GetLocalizedString("Failed to connect to the connector app on PC");

            case Result.ConnectionSidecarVersionError:
                return UserText.GetLocalizedString("The application tried to connect to the wrong version of the server API");

            case Result.ServerSideBadRequest:
                return UserText.GetLocalizedString("Server didn't accept the request parameters");

            case Result.ConnectionVivinProductError:
                return UserText.GetLocalizedString("Server error");

            case Result.AuthAccountExpiry:
                return UserText.GetLocalizedString("Your login credentials expired");

            case Result.ApiInsufficientRights: // missing permission
                return UserText.GetLocalizedString("You don't have enough rights to perform the action");

            case Result.InputOutputError:
                return UserText.GetLocalizedString("Input/output error");

            // Details are appended after a period: with details "timeout" the result is the
            // localized Unexpected Error text, then ". timeout". Null or empty details give the
            // bare text.
            case Result.UnexpectedError:
                if (!string.IsNullOrEmpty(details))
                {
                    return string.Format("{0}. {1}", UserText.GetLocalizedString("Unexpected Error"), details);
                }

                return UserText.GetLocalizedString("Unexpected Error");

            // The empty string lets the ResultInfo overload fall back to the result's own user
            // text.
            default:
                return string.Empty;
        }
    }
    
    /// <summary>
    /// Prefers the mapped text for info.res and uses info.UserInfo only when that text is empty and
    /// the result is not OK, so an unmapped OK result yields an empty reason. No details are passed
    /// on, so UnexpectedError here carries none.
    /// </summary>
    public static string GetReason(ResultInfo info, string serviceNameUI = "")
    {
        var reason = GetReason(info.res, serviceNameUI);
        if (string.IsNullOrEmpty(reason) && !info.IsOk)
        {
            reason = info.UserInfo;
        }
        return reason;
    }

    /// <summary>
    /// Only a location marked as a CDE link is named by its provider. A null or non-CDE location
    /// gives the localized unknown-service text, which is what the parameterless calls in
    /// CommonSkipContext get.
    /// </summary>
    public static string GetServiceNameUI(vim.ItemLocation? location = null)
    {
        return location?.IsCDELink == true
            ? GetServiceNameUI(location.cde_provider)
            : UserText.GetLocalizedString("Common.Errors.UnknownServiceName");
    }
    
    /// <summary>
    /// Reads the provider from the sheet body's CDE link for the Sheet subtype; a null sheet, body
    /// or link passes null on to the string overload.
    /// </summary>
    public static string GetServiceNameUI(ralveto.Project.Sheet? sheet)
    {
        var serviceName = sheet?.body?.GetCDELink(ralveto.Project.ContentSubtype.Sheet)?.Provider;
        return GetServiceNameUI(serviceName);
    }
    
    /// <summary>
    /// Prefers the readable name of the CDE type found for serviceName and falls back to the raw
    /// string when none is found, so an unrecognised provider is shown as given.
    /// </summary>
    public static string GetServiceNameUI(string? serviceName)
    {
        return CdeHelper.GetCdeType(serviceName)?.ProviderReadable() ?? serviceName;
    }
    
    /// <summary>
    /// Gives the noun for what an export operation was moving. Download and upload of snapshots
    /// share one noun, as do those of attachments; other codes give an empty string, which leaves
    /// that slot of the message blank.
    /// </summary>
    protected static string GetItem(MarkerAPI.TaskExportFile.Operation.Code code)
    {
        switch (code)
        {
            case MarkerAPI.TaskExportFile.Operation.Code.DownloadComments:
                return UserText.GetLocalizedString("comments");
            case MarkerAPI.TaskExportFile.Operation.Code.DownloadSnapshots:
            case MarkerAPI.TaskExportFile.Operation.Code.UploadSnapshots:
                return UserText.GetLocalizedString("snapshot");
            case MarkerAPI.TaskExportFile.Operation.Code.DownloadDocumentAttachment:
                return UserText.GetLocalizedString("document attachment");
            case MarkerAPI.TaskExportFile.Operation.Code.DownloadAttachments:
            case MarkerAPI.TaskExportFile.Operation.Code.UploadAttachments:
                return UserText.GetLocalizedString("attachment");
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Three-way prompt: Skip all and Skip both answer true, and Retry answers null, with Return as
    /// its hotkey. The answer comes only from these reactions, so it is never false. The prompt is
    /// built inside the action passed to MainThreadActions.Add, not directly in this call.
    /// </summary>
    protected virtual void ShowConfirmation(string msg, Action<bool?> answer)
    {
        MainThreadActions.Add(() =>
        {
            // Skip all records All before answering, so the cache is already set when the caller
            // acts on the answer.
            var viewParams = new async.InterruptionViewParams
            {
                iconType = async.IconTypeEnum.Confirmation,
                    
                DecisionTitle1    = UserText.SkipAll,
                DecisionReaction1 = () => { skipAllCache.Add(InterraptionTypeEnum.All); answer.Invoke(true); },
                    
                DecisionTitle2    = UserText.Skip,
                DecisionReaction2 = () => answer.Invoke(true),
                    
                DecisionTitle3    = UserText.Retry,
                DecisionReaction3 = () => answer.Invoke(null),
                DecisionHotkey3   = KeyCode.Return
            };
                
            Trace.Instance.Message(msg, viewParams);
        });
    }
        
    /// <summary>
    /// Two-way prompt for cases without a retry: Skip all and Skip both answer true, and Skip all
    /// also sets the cache, as in the three-way form.
    /// </summary>
    protected virtual void ShowConfirmation(string msg, Action<bool> answer)
    {
        MainThreadActions.Add(() =>
        {
            var viewParams = new async.InterruptionViewParams
            {
                iconType = async.IconTypeEnum.Confirmation,
                    
                DecisionTitle1    = UserText.SkipAll,
                DecisionReaction1 = () => { skipAllCache.Add(InterraptionTypeEnum.All); answer.Invoke(true); },
                    
                DecisionTitle2    = UserText.Skip,
                DecisionReaction2 = () => answer.Invoke(true),
            };
                
            Trace.Instance.Message(msg, viewParams);
        });
    }

    /// <summary>
    /// Each overload receives the failed item in its source's own types together with the result;
    /// answer gets true to skip or null to retry, as ShowConfirmation hands them out.
    /// </summary>
    public abstract void SkipRequest(ralveto.Project prj, ralveto.Project.IContent content, ItemLocation itemLocation, ResultInfo resInfo, Action<bool?> answer);
    public abstract void SkipRequest(ralveto.Project prj, long? folder_id, long? file_id, amazon.lib.Procore.File? file, amazon.lib.Procore.FileVersion fileVersion, ResultInfo resInfo, Action<bool?> answer);
    public abstract void SkipRequest(ralveto.Project prj, amazon.lib.Box.ItemShort itemShort, amazon.lib.Box.FileVersionShort fileVersion, ResultInfo resInfo, Action<bool?> answer);
    public abstract void SkipRequest(ralveto.Project prj, string folder_id, string file_id, Forge.ItemInfo itemInfo, Forge.VersionInfo versionInfo,  ResultInfo resInfo, Action<bool?> answer);
    public abstract void SkipRequest(ralveto.Project prj, amazon.lib.CDE.SharePoint.Item itemInfo, amazon.lib.CDE.SharePoint.FileVersionShort versionInfo, amazon.lib.ResultInfo resInfo, Action<bool?> answer);
    public abstract void SkipRequest(MarkerAPI api, ResultInfo resInfo, Action<bool?> answer);
    public abstract void SkipRequest(MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, ResultInfo resInfo, Action<bool?> answer);
    /// <summary>
    /// Unlink failures use the bool answer, so they can be skipped but not retried.
    /// </summary>
    public abstract void SkipUnlinkFromCDE(ralveto.Project.Sheet? sheets, ResultInfo resInfo, Action<bool> answer);
}

/// <summary> Класс, для генерирования сообщения о пропуске(ошибки) операции </summary>
public sealed class CommonSkipContext : SkipContextBase
{
    /// <summary>
    /// Chooses the wording by the runtime type of content, testing the types in this order. Most
    /// kinds use the unknown-service name, since GetServiceNameUI is called without a location.
    /// Trumb, TrackContent and any unlisted type leave the message empty, which the content
    /// SkipRequest turns into a skip without a prompt.
    /// </summary>
    public static string SkipRequestMessage(ralveto.Project prj, ralveto.Project.IContent content, ItemLocation itemLocation, ResultInfo resInfo)
    {
        var message = string.Empty;
        if (content is ralveto.Project.CadContent)
        {
            message = string.Format(
                UserText.GetLocalizedString("Failed to download 3D scene: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        else if (content is ralveto.Project.CadPartContent)
        {
            message = string.Format(
                UserText.GetLocalizedString("Failed to download 3D model: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        else if (content is ralveto.Project.ViewPointContent)
        {
            message = string.Format(
                UserText.GetLocalizedString("Failed to download viewpoint: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        else if (content is ralveto.Project.UserPropsContent)
        {
            message = string.Format(
                UserText.GetLocalizedString("Failed to download custom object properties: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        else if (content is ralveto.Project.ViewerSceneContent)
        {
            // Viewer scenes share the 3D scene wording with CAD content.
            message = string.Format(
                UserText.GetLocalizedString("Failed to download 3D scene: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        else if (content is ralveto.Project.Trumb || content is ralveto.Project.TrackContent)
        {
        }
        else if (content is ralveto.Project.SheetContent sheetContent)
        {
            // The sheet name is the last element of its path; when no sheet matches the content,
            // the name is empty.
            var name = prj.GetSheetByContent(sheetContent)?.path[^1] ?? string.Empty;
            var serviceNameUI = GetServiceNameUI(itemLocation);
            // Without a provider on the location, the short form names no service. With one, the
            // service name fills both the source part and the reason; for a sheet "A1" this gives
            // the long form with "A1", the service name, then the reason.
            message = itemLocation.cde_provider == null
                          ? string.Format(UserText.GetLocalizedString("Failed to download sheet '{0}': {1}"),
                              name,
                              GetReason(resInfo.res, serviceNameUI))
                          : string.Format(UserText.GetLocalizedString("Failed to download sheet content for the sheet '{0}' from {1}: {2}"),
                              name,
                              serviceNameUI,
                              GetReason(resInfo.res, serviceNameUI));
        }
        else if (content is ralveto.Project.ItemContent)
        {
            message = string.Format(
                UserText.GetLocalizedString("Failed to download project settings: {0}"),
                GetReason(resInfo.res, GetServiceNameUI()));
        }
        return message;
    }
    
    /// <summary>
    /// The cache check comes first, so after Skip all no message is built at all. An empty message
    /// answers true without a prompt, so content kinds with no wording are skipped quietly.
    /// </summary>
    public override void SkipRequest(ralveto.Project prj, ralveto.Project.IContent content, ItemLocation itemLocation, ResultInfo resInfo, Action<bool?> answer)
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }
        var msg = SkipRequestMessage(prj, content, itemLocation, resInfo);
        if (string.IsNullOrEmpty(msg))
        {
            answer.Invoke(true);
            return;
        }
        
        ShowConfirmation(msg, answer);
    }

    /// <summary>
    /// Selects one of three wording families for a failed CDE download: a document, a folder's
    /// metadata, or the project's root folder.
    /// </summary>
    private enum CdeDownloadType
    {
        Document, FolderInfo, RootFolder
    }

    /// <summary>
    /// Each family has a named and an unnamed format. Unnamed formats take the service and then the
    /// reason; named ones take the item name, the service and the reason. For example, Document
    /// with "plan.pdf" fills the named document format with "plan.pdf", the service name and the
    /// reason. A null or empty name selects the unnamed form.
    /// </summary>
    private static string FormSkipRequestMessageForFailedCdeDownload(CdeDownloadType itemType, string? itemName,
        string? serviceName, ResultInfo resultInfo)
    {
        string formatString;
        var isNameEmpty = string.IsNullOrEmpty(itemName);
        switch (itemType)
        {
            case CdeDownloadType.Document:
                formatString = isNameEmpty
                                   ? UserText.CdeFailedToDownloadDocumentFormat
                                   : UserText.CdeFailedToDownloadDocumentNamedFormat;
                break;
            case CdeDownloadType.FolderInfo:
                formatString = isNameEmpty
                                   ? UserText.CdeFailedToDownloadFolderMetadataFormat
                                   : UserText.CdeFailedToDownloadFolderMetadataNamedFormat;
                break;
            case CdeDownloadType.RootFolder:
                formatString = isNameEmpty
                                   ? UserText.CdeFailedToDownloadRootFolderFormat
                                   : UserText.CdeFailedToDownloadRootFolderNamedFormat;
                break;
            // Reached only for a value outside the three members; it logs the value and yields an
            // empty message.
            default:
                Debug.LogErrorFormat("Failed to form skip request message for CdeDownloadType {0} - unknown type", 
                    itemType);
                formatString = string.Empty;
                break;
        }

        string result;
        if (string.IsNullOrEmpty(formatString))
        {
            result = string.Empty;
        }
        else if (isNameEmpty)
        {
            // The reason comes from the ResultInfo overload, so an unmapped failing result shows
            // its UserInfo.
            result = string.Format(formatString, serviceName, GetReason(resultInfo, serviceName));
        }
        else
        {
            result = string.Format(formatString, itemName, serviceName, GetReason(resultInfo, serviceName));
        }
        return result;
    }
    
    /// <summary>
    /// Branch order decides the kind: a file object wins, then a folder id, then a file id alone.
    /// With none of them, the failure concerns the root folder, named by the project's external
    /// project name. A file with an empty name, or a missing project name, falls to the unnamed
    /// format.
    /// </summary>
    public static string SkipRequestMessage(ralveto.Project prj, long? folder_id, long? file_id, amazon.lib.Procore.File? file, amazon.lib.Procore.FileVersion fileVersion, ResultInfo resInfo)
    {
        var serviceName = ProcoreHelper.GetCde().nn.ProviderReadable();

        var itemName = string.Empty;
        CdeDownloadType itemType;
        if (file != null)
        {
            itemType = CdeDownloadType.Document;
            itemName = file.name;
        }
        else if (folder_id != null)
        {
            itemType = CdeDownloadType.FolderInfo;
        }
        else if (file_id != null)
        {
            itemType = CdeDownloadType.Document;
        }
        else
        {
            itemType = CdeDownloadType.RootFolder;
            itemName = prj?.Params?.ExternalLinks?.procore?.externalProjectName;
        }

        return FormSkipRequestMessageForFailedCdeDownload(itemType, itemName, serviceName, resInfo);
    }
    
    /// <summary>
    /// In this overload only the cache check answers without a prompt; the built message is shown
    /// as it is.
    /// </summary>
    public override void SkipRequest(ralveto.Project prj, long? folder_id, long? file_id, amazon.lib.Procore.File? file, amazon.lib.Procore.FileVersion fileVersion, ResultInfo resInfo, Action<bool?> answer)
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }
        var msg = SkipRequestMessage(prj, folder_id, file_id, file, fileVersion, resInfo);
        ShowConfirmation(msg, answer);
    }
    
    /// <summary>
    /// Items from this source are classed only as folder or document, never root, and the item's
    /// own name is passed in both cases.
    /// </summary>
    public static string SkipRequestMessage(ralveto.Project prj, amazon.lib.Box.ItemShort itemShort, amazon.lib.Box.FileVersionShort fileVersion, ResultInfo resInfo)
    {
        var serviceName = BoxHelper.GetCde().nn.ProviderReadable();
        var itemType = BoxHelper.CheckIsFolder(itemShort) ? CdeDownloadType.FolderInfo : CdeDownloadType.Document;
        return FormSkipRequestMessageForFailedCdeDownload(itemType, itemShort.name, serviceName, resInfo);
    }
    
    public override void SkipRequest(ralveto.Project prj, amazon.lib.Box.ItemShort itemShort, amazon.lib.Box.FileVersionShort fileVersion, ResultInfo resInfo, Action<bool?> answer)
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }
        var msg = SkipRequestMessage(prj, itemShort, fileVersion, resInfo);
        ShowConfirmation(msg, answer);
    }

    /// <summary>
    /// Uses the same order as the long-id overload: item info, then folder id, then file id, else
    /// root. With both ids set and no item info, for example folder "f1" and file "d1", the kind is
    /// FolderInfo.
    /// </summary>
    public static string SkipRequestMessage(ralveto.Project prj, string folder_id, string file_id, Forge.ItemInfo itemInfo, Forge.VersionInfo versionInfo, ResultInfo resInfo)
    {
        string itemName;
        CdeDownloadType itemType;
        if (itemInfo != null)
        {
            itemType = CdeDownloadType.Document;
            itemName = itemInfo.name;
        }
        else if (folder_id != null)
        {
            itemType = CdeDownloadType.FolderInfo;
            itemName = string.Empty;
        }
        else if (file_id != null)
        {
            itemType = CdeDownloadType.Document;
            itemName = string.Empty;
        }
        else
        {
            itemType = CdeDownloadType.RootFolder;
            itemName = prj?.Params?.ExternalLinks?.forge?.externalProjectName;
        }

        var serviceName = ForgeHelper.GetCde().nn.ProviderReadable();
        return FormSkipRequestMessageForFailedCdeDownload(itemType, itemName, serviceName, resInfo);
    }
    
    public override void SkipRequest(ralveto.Project prj, string folder_id, string file_id, Forge.ItemInfo itemInfo, Forge.VersionInfo versionInfo,  ResultInfo resInfo, Action<bool?> answer)
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }
        var msg = SkipRequestMessage(prj, folder_id, file_id, itemInfo, versionInfo, resInfo);
        ShowConfirmation(msg, answer);
    }
    
    /// <summary>
    /// A folder is named only when it is an SPFolder; any other folder item gets a null name and
    /// therefore the unnamed folder format. A document uses the item's Name.
    /// </summary>
    public static string SkipRequestMessage(ralveto.Project prj, amazon.lib.CDE.SharePoint.Item itemInfo, amazon.lib.CDE.SharePoint.FileVersionShort versionInfo, ResultInfo resInfo)
    {
        var isFolder = SharepointHelper.CheckIsFolder(itemInfo);
        var itemType = isFolder ? CdeDownloadType.FolderInfo : CdeDownloadType.Document;
        string? itemName = isFolder
            ? (itemInfo is amazon.lib.CDE.SharePoint.SPFolder folder ? SharepointHelper.GetFolderName(folder) : null)
            : itemInfo.Name;
        var serviceName = SharepointHelper.GetCde().nn.ProviderReadable();
        
        return FormSkipRequestMessageForFailedCdeDownload(itemType, itemName, serviceName, resInfo);
    }

    /// <summary>
    /// A null item means the workspace root, named by the project's workspace name. Otherwise the
    /// helper's folder check picks folder or document, and a folder is named only when it is a
    /// Folder instance.
    /// </summary>
    public static string SkipRequestMessage(ralveto.Project prj, amazon.lib.CDE.Asite.Item? item, amazon.lib.CDE.Asite.FileVersionShort? fileVersion, ResultInfo resInfo)
    {
        string? itemName;
        CdeDownloadType itemType;
        if (item == null)
        {
            itemType = CdeDownloadType.RootFolder;
            itemName = prj?.Params?.ExternalLinks?.asite?.WorkspaceName;
        }
        else if (AsiteHelper.CheckIsFolder(item))
        {
            itemType = CdeDownloadType.FolderInfo;
            itemName = item is amazon.lib.CDE.Asite.Folder folder ? AsiteHelper.GetFolderName(folder) : null;
        }
        else
        {
            itemType = CdeDownloadType.Document;
            itemName = item.Name;
        }

        var serviceName = AsiteHelper.GetCde().nn.ProviderReadable();
        return FormSkipRequestMessageForFailedCdeDownload(itemType, itemName, serviceName, resInfo);
    }
    
    public override void SkipRequest(ralveto.Project prj, amazon.lib.CDE.SharePoint.Item itemInfo, amazon.lib.CDE.SharePoint.FileVersionShort versionInfo, ResultInfo resInfo, Action<bool?> answer)
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }
        var msg = SkipRequestMessage(prj, itemInfo, versionInfo, resInfo);
        ShowConfirmation(msg, answer);
    }
    
    /// <summary>
    /// Passes an empty service name, so service-based reasons leave their name slot blank.
    /// </summary>
    public static string SkipRequestMessage(MarkerAPI api, ResultInfo resInfo)
    {
        var reason = GetReason(resInfo.res, "");
        return string.Format(
            UserText.GetLocalizedString("Operation failed: {0}"),
            reason
        );
    }
    
    public override void SkipRequest(MarkerAPI api, ResultInfo resInfo, Action<bool?> answer)
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }
        var msg = SkipRequestMessage(api, resInfo);
        ShowConfirmation(msg, answer);
    }

    /// <summary>
    /// The noun from GetItem fills {0}, and the non-breaking space after it keeps the noun on one
    /// line with the next word. The issue id and title fill {1} and {2}, and the reason uses the
    /// readable provider of the operation's CDE link.
    /// </summary>
    public static string SkipRequestMessage(MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, ResultInfo resInfo)
    {
        var operationCode = operation.code;
        var issueId = operation.marker.Id;
        var issueName = operation.marker.Title;
        return string.Format(
            UserText.GetLocalizedString("Failed to download {0}\u00A0of the issue {1} '{2}': {3}"),
            GetItem(operationCode),
            issueId,
            issueName,
            GetReason(resInfo.res, GetServiceNameUI(operation?.cde_link?.Provider))
        );
    }
    
    /// <summary>
    /// For attachment and snapshot transfers in either direction, a missing or forbidden file
    /// answers true without a prompt; comment and document-attachment operations still prompt on
    /// those results.
    /// </summary>
    public override void SkipRequest(MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, ResultInfo resInfo, Action<bool?> answer) 
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }

        var operationCode = operation.code;
        if (operationCode == MarkerAPI.TaskExportFile.Operation.Code.DownloadAttachments || 
            operationCode == MarkerAPI.TaskExportFile.Operation.Code.DownloadSnapshots ||
            operationCode == MarkerAPI.TaskExportFile.Operation.Code.UploadSnapshots ||
            operationCode == MarkerAPI.TaskExportFile.Operation.Code.UploadAttachments)
        {
            if (resInfo.res == Result.ApiFileIsNotFound || resInfo.res == Result.ApiFileAccessForbidden)
            {
                answer.Invoke(true);
                return;
            }
        }

        var msg = SkipRequestMessage(api, operation, resInfo);
        ShowConfirmation(msg, answer);
    }
    
    /// <summary>The sheet as skip prompts name it: its name and description (ProjectOpener's sheet CDE convert).</summary>
    public static string NameString(ralveto.Project.Sheet sheet) => ralveto.DocumentExtensions.GetFullName(sheet);

    /// <summary>
    /// The reason names the service from the sheet's CDE link; a null sheet passes a null provider
    /// through.
    /// </summary>
    public static string SkipUnlinkFromCDEMessage(ralveto.Project.Sheet? sheet, ResultInfo resInfo)
    {
        var reason = GetReason(resInfo.res, GetServiceNameUI(sheet));
        return string.Format(
            UserText.GetLocalizedString("Operation failed: {0}"),
            reason
        );
    }
    
    /// <summary>
    /// Uses the two-way prompt, so the caller gets true from either choice. Skip all here also
    /// silences later SkipRequest prompts on this instance, since they check the same cache.
    /// </summary>
    public override void SkipUnlinkFromCDE(ralveto.Project.Sheet? sheet, ResultInfo resInfo, Action<bool> answer)
    {
        if(skipAllCache.Contains(InterraptionTypeEnum.All))
        {
            answer.Invoke(true);
            return;
        }
        var msg = SkipUnlinkFromCDEMessage(sheet, resInfo);
        ShowConfirmation(msg, answer);
    }
}
