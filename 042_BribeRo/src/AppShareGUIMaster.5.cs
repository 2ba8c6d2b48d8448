using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using ralveto.db;
using vim;
using vim.Rpc;
using vim.SearchProto;
using vim.ViewerRpc;

namespace BribeRo
{
    public partial class AppShareGUIMaster: AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
    {
        // ReSharper disable once InconsistentNaming
        internal partial class ExportLink: ExportBase
        {
            /// <summary>
            /// Drives the link workflow as a state machine, looping until state reaches End. Every
            /// dialog step returns early on a failed or cancelled result, so only a finished pass
            /// reaches the final return. With collectSwitchbackLink set, the loop stops before the
            /// link dialog and the result carries a SwitchbackLink built from the local record;
            /// otherwise the result carries a null link.
            /// </summary>
            public async Task<ResultExport> ExecLink(bool collectSwitchbackLink)
            {
                var res = InitializeServiceGUI(ExportType.Link, PellaTia.Resources.LinkSettings);
                if (!res.IsOk)
                    return new(res);

                // The first stage is always RestoreLogin, so a stored sign-in is tried before the
                // login dialog is shown.
                state = State.RestoreLogin;

                while (state != State.End)
                {
                    // Each stage is logged on entry, so the log shows the exact path taken,
                    // including loops back to project selection.
                    SLog.Write($"{"ExecLink"}.Stage: {state}");
                    switch (state)
                    {
                        case State.RestoreLogin:
                        {
                            // The wait window is shown with a cancel callback, so the user can
                            // abort while the restore awaits.
                            App.THIS.markersWindow.show_wait(() => { cancelSource.Cancel(); }, MarkersWindow.WaitMessageId.RestoreLogin);
                            var res2 = await RestoreLogin(cancelSource.Token);
                            if (!res2.resExt.IsOk)
                                return new(res2.resExt);
                            
                            // A temporary login cannot link a project. Only the viewer is
                            // launched, and the result is reported as UserCancel, not as an error.
                            if (UserInfo.IsLogin)
                            {
                                state = State.ReadProjectLink;
                            }
                            else if (UserInfo.IsLoginTemporaty)
                            {
                                // The launch result is only checked through CatchResult. A failed
                                // launch still ends the export as UserCancel.
                                var res1 = await THIS.launchViewerAsync(cancelSource.Token, new(string.Empty), null);
                                res1.CatchResult();

                                return new(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                state = State.Login;
                            }
                            break;
                        }
                        case State.Login:
                        {
                            // The login dialog reports a temporary login through eLoginTemporary
                            // inside a failed result. That check must come before the generic
                            // failure return, or temporary logins would surface as errors.
                            var res2 = await App.THIS.markersWindow.show_loginAsync(cancelSource.Token);
                            if (res2.resExt.IsOk)
                            { 
                                state = State.ReadProjectLink;
                            }
                            else if (res2.resExt.resInfo!.res == amazon.lib.Result.LoginTemporaryByLimit)
                            {
                                var res1 = await THIS.launchViewerAsync(cancelSource.Token, new(string.Empty), null);
                                res1.CatchResult();

                                return new(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                return new(res2.resExt);
                            }
                            break;
                        }
                        case State.ReadProjectLink:
                        {
                            App.THIS.markersWindow.updateSignControl();
                            // A model that already carries a project link skips project selection
                            // and goes straight to the region check for that project.
                            var projectLink = getProjectLink();
                            if (null != projectLink)
                            {
                                // The folder name is turned into a file path by MakeFilePath, so
                                // projectReference holds a path rather than the raw stored name.
                                projectReference = new(
                                    projectLink.bucketName,
                                    ralveto.ProjectReference.MakeFilePath(projectLink.folderName));
                                state = State.CheckRegion;
                            }
                            else
                            {
                                state = State.QueryChangeProjectEmptyLink;
                            }
                            break;
                        }
                        case State.QueryChangeProjectEmptyLink:
                        {
                            // No link is stored yet. The user chooses between picking a project
                            // and cancelling; declining ends as UserCancel.
                            var res2 = await App.THIS.markersWindow.show_emptylinkAsync(cancelSource.Token);
                            if (!res2.resExt.IsOk) 
                                return new(res2.resExt);
                            
                            if (res2.change)
                                state = State.SelectProjectNewOrExist;
                            else
                                return new(App.ResultExt.UserCancel);
                            break;
                        }
                        case State.SelectProjectNewOrExist:
                        {
                            // Clearing the switchback link and its record is required here. Every
                            // retry path (back, renew, change link, region mismatch) returns to
                            // this state, and SelectModelPositioning creates fresh objects only
                            // when these are null. Without the reset, a record from a previous
                            // project would be written into the newly chosen one.
                            switchbackLinkLocal = null;
                            switchbackLinkLocalRecord = null;
                            // Resources held for the previously chosen project are released before
                            // another one is chosen.
                            freeResources(false);

                            var res2 = await App.THIS.markersWindow.show_new_or_existAsync(cancelSource.Token);
                            if (!res2.resExt.IsOk)
                                return new(res2.resExt);

                            switch (res2.answer)
                            {
                                case MarkersWindow.ResultNewOrExist.Answer.New:
                                    state = State.CreateProject;
                                    break;
                                case MarkersWindow.ResultNewOrExist.Answer.Exist:
                                    state = State.SelectProjectExist;
                                    break;
                                default:
                                    return new(App.ResultExt.UserCancel);
                            }
                            break;
                        }
                        case State.CreateProject:
                        {
                            // The model file name without extension is the default title. "New
                            // Project" stays only when GetFileNameWithoutExtension throws, for
                            // example on a path with invalid characters.
                            var title = "New Project";
                            try
                            {
                                title = Path.GetFileNameWithoutExtension(appCad.ModelName);
                            }
                            catch { }

                            var res2 = await THIS.CreateProjectAsync(cancelSource.Token, title);
                            if (!res2.resExt.IsOk) 
                                return new(res2.resExt);

                            if (res2.back)
                            {
                                state = State.SelectProjectNewOrExist;
                                break;
                            }
                            // A result that is OK but has no project and no back request means the
                            // dialog was closed, so it counts as a cancel.
                            if (null == res2.project)
                            {
                                SLog.Write("CreateNewProject cancel");
                                return new(App.ResultExt.UserCancel);
                            }

                            // Only the reference is kept. The created project object is disposed
                            // at once and opened again later by tryUpdateAsync.
                            projectReference = res2.project.GetProjectReference();
                            res2.project.Dispose();
                            state = State.CheckRegion;
                            break;
                        }
                        case State.SelectProjectExist:
                        {
                            var res2 = await THIS.SelectProjectAsync(cancelSource.Token);
                            if (!res2.resExt.IsOk)
                                return new(res2.resExt);

                            switch (res2.answer)
                            {
                                case ResultSelectProject.Answer.Ok:
                                    projectReference = res2.projectItem.Reference;
                                    state = State.CheckRegion;
                                    break;
                                case ResultSelectProject.Answer.Back:
                                    state = State.SelectProjectNewOrExist;
                                    break;
                                default:
                                    return new(App.ResultExt.UserCancel);
                            }
                            break;
                        }
                        case State.CheckRegion:
                        {
                            // The region check runs only when both the project region and the
                            // user's server region are known; if either is missing the step is
                            // skipped. The comparison is ordinal and case-sensitive, so "eu" and
                            // "EU" count as different regions.
                            var r1 = projectRegion(projectReference);
                            if (!string.IsNullOrEmpty(r1) && UserInfo.CurrentUser?.ServerRegion?.id != null &&
                                string.Compare(r1, UserInfo.CurrentUser.ServerRegion.id) != 0)
                            {
                                var res2 = await App.THIS.markersWindow.show_regionAsync(
                                    cancelSource.Token, r1, UserInfo.CurrentUser.ServerRegion.id);
                                if (!res2.resExt.IsOk) 
                                    return new(res2.resExt);

                                // On a mismatch the user either picks another project (renew) or
                                // cancels. The mismatched project is never updated.
                                if (res2.renew)
                                    state = State.SelectProjectNewOrExist;
                                else
                                    return new(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                state = State.CheckLock;
                            }
                            break;
                        }
                        case State.CheckLock:
                        {
                            // A lock held under "LockHostDB" on the project folder does not block
                            // the link by itself. The user may go on anyway, and only declining
                            // cancels.
                            if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(projectReference)))
                            {
                                var res2 = await App.THIS.markersWindow.show_lockAsync(
                                    cancelSource.Token, projectReference, "LockHostDB");
                                if (!res2.resExt.IsOk) 
                                    return new(res2.resExt);

                                if (res2.next)
                                    state = State.UpdateProject;
                                else
                                    return new(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                state = State.UpdateProject;
                            }
                            break;
                        }
                        case State.UpdateProject:
                        {
                            // The false argument and collectSwitchbackLink are passed through
                            // unchanged. The returned progress is kept so it can be cancelled if a
                            // re-authentication restarts this stage.
                            var res2 = await THIS.tryUpdateAsync(
                                cancelSource.Token, projectReference,
                                false,
                                collectSwitchbackLink);

                            var resultTryUpdate = res2;
                            lockDBProgress = resultTryUpdate.progress;

                            if (null != resultTryUpdate.project)
                            {
                                project = resultTryUpdate.project;
                                // The viewer revision is selected first. If the main branch has no
                                // revision yet (id 0), a viewer revision is created instead of
                                // selecting one by id.
                                project.Prj4_selectViewerRevision();
                                var revId = project.Prj4_QueryLastRevision(ProjectBranchType.Main);
                                if (0 != revId)
                                    project.Prj4_SelectRevisonById(revId);
                                else
                                    project.Prj4_CreateViewerRevision();
                                project.UserProps.Open(project);

                                // updateCadLink reports wasCreated as null when nothing changed,
                                // so no statistic is added then. A new link counts as both
                                // LinkCreated and LinkChanged.
                                dbProjectLinkRec = THIS.updateCadLink(
                                    projectReference.BucketName,
                                    projectReference.FolderName,
                                    appCad,
                                    out var wasCreated);

                                // In this method, wasCreated is non-null only when the link record
                                // was created or changed.
                                if (wasCreated.HasValue)
                                {
                                    if (wasCreated.Value)
                                        amazon.lib.Statistic.Add(StatActionType.LinkCreated);

                                    amazon.lib.Statistic.Add(StatActionType.LinkChanged);
                                }
                                // A successful update moves straight to Linked.
                                // SelectModelPositioning is reached only through the change-scene
                                // button in the link dialog.
                                state = State.Linked;
                            }
                            else if (resultTryUpdate.resExt.IsOk)
                            {
                                SLog.Write($"RequestExport.Stage: updateProject cancel");
                                return new(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                var error = $"rpc: {resultTryUpdate.resExt.rpcRes.ToString()}, result: {resultTryUpdate.resExt.resInfo}";
                                SLog.Write($"RequestExport.tryUpdate: error: {error}");
                                if (null == App.THIS.markersWindow)
                                    return new(App.ResultExt.UserCancel);
                                
                                // doUpdateProjectErrorRenew sorts the error into unauthorized, bad
                                // license or bad renew, and builds the message m1. A false return
                                // ends the flow as UserCancel.
                                if (!doUpdateProjectErrorRenew(
                                        projectReference, resultTryUpdate.resExt,
                                        out string m1, out bool badRenew, out bool badLicense, out bool unauthorized))
                                    return new(App.ResultExt.UserCancel);

                                if (unauthorized)
                                {
                                    var resReauth = await App.THIS.markersWindow.show_reauthAsync(cancelSource.Token);
                                    // If the re-auth dialog itself fails, the original update
                                    // error is returned, not the dialog's result.
                                    if (!resReauth.resExt.IsOk)
                                        return new(resultTryUpdate.resExt);

                                    switch (resReauth.next)
                                    {
                                        case MarkersWindow.ResultShowReauth.Code.Auth:
                                            var resAuth = await App.THIS.markersWindow.show_authAsync(cancelSource.Token);
                                            if (!resAuth.resExt.IsOk)
                                                return new(resultTryUpdate.resExt);

                                            if (!resAuth.next)
                                                return new(App.ResultExt.UserCancel);

                                            // The pending lock progress from the failed attempt is
                                            // cancelled before UpdateProject runs again, so two
                                            // lock requests are never outstanding.
                                            if (lockDBProgress != null)
                                            {
                                                lockDBProgress.CancelRequest();
                                                lockDBProgress = null;
                                            }
                                            state = State.UpdateProject;
                                            break;
                                        case MarkersWindow.ResultShowReauth.Code.ReNew:
                                            state = State.SelectProjectNewOrExist;
                                            break;
                                        case MarkersWindow.ResultShowReauth.Code.Cancel:
                                            return new(App.ResultExt.UserCancel);
                                    }
                                }
                                else if (badLicense)
                                {
                                    var resRenew = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, m1);
                                    if (!resRenew.resExt.IsOk)
                                        return new(resultTryUpdate.resExt);
                                    
                                    if (!resRenew.next)
                                        return new(App.ResultExt.UserCancel);

                                    state = State.SelectProjectNewOrExist;
                                }
                                else if (badRenew)
                                {
                                    var resErrRenew = await App.THIS.markersWindow.show_error_renewAsync(cancelSource.Token, m1);
                                    if (!resErrRenew.resExt.IsOk)
                                        return new(resultTryUpdate.resExt);
                                    
                                    if (!resErrRenew.next)
                                        return new(App.ResultExt.UserCancel);

                                    state = State.SelectProjectNewOrExist;
                                }
                                else
                                {
                                    // Errors that fit no category are only shown and end as
                                    // UserCancel. Retry is offered only for the three known kinds.
                                    App.THIS.markersWindow.show_error(m1);
                                    return new(App.ResultExt.UserCancel);
                                }
                            }
                            break;
                        }
                        case State.SelectModelPositioning:
                        {
                            // A single positioning type and no other models means there is nothing
                            // to choose. The dialog is skipped, this model's own coordinates are
                            // used, and an empty LIIL selection is passed.
                            var cadPositioningListItems = await BribeRo.Positioning.PositioningHelper.GetPositioningComboBoxItemsAsync(Converters.HostAppId(appCad.config.type), appCad);
                            MarkersWindow.ResultShowModelPositioning res1;
                            if (cadPositioningListItems.Count == 1 &&
                                (Cads == null || Cads.Count == 0))
                                // Skip Positioning window, since only one type is supported and it's only one model.
                            {
                                res1 = new(
                                    BribeRo.Tabs.ModelPositioningTab.Mode.UseThisModelsCoordinates,
                                    cadPositioningListItems[0].PositioningType,
                                    default(SelectionStorageItemLIIL));
                            }
                            else
                            {
                                var args = new BribeRo.Tabs.ModelPositioningTab.ShowArgs(
                                    BribeRo.Tabs.ModelPositioningTab.ConvertMode(Mode),
                                    positioningType,
                                    cadPositioningListItems,
                                    Cads);

                                res1 = await App.THIS.markersWindow.ShowModelPositioningTabAsync(cancelSource.Token, args);
                            }
                            if (!res1.resExt.IsOk)
                                return new(res1.resExt);

                            // The record and the link row are created only when missing.
                            // dbProjectLinkRec is expected to be set, because this state is
                            // reached only after UpdateProject succeeded.
                            if (switchbackLinkLocalRecord == null)
                                switchbackLinkLocalRecord = new() { CadGuid = null };
                            if (switchbackLinkLocal == null)
                                switchbackLinkLocal = new() { CadFilePath = dbProjectLinkRec!.cad_file_path };
                            switch (res1.selectedMode)
                            {
                                case BribeRo.Tabs.ModelPositioningTab.Mode.None:
                                    return new(App.ResultExt.UserCancel);
                                case BribeRo.Tabs.ModelPositioningTab.Mode.UseThisModelsCoordinates:
                                    this.positioningType = res1.positioning;
                                    // The positioning is stored as its integer value. The
                                    // comparison in the Linked stage relies on that same integer.
                                    switchbackLinkLocalRecord.SetPositioning((int)res1.positioning);
                                    break;
                                case BribeRo.Tabs.ModelPositioningTab.Mode.AlignWithExistingModel:
                                    switchbackLinkLocalRecord.SetLIIL(res1.liil);
                                    break;
                            }

                            // Update Mode.
                            this.Mode = BribeRo.Tabs.LinkTab.ConvertMode(res1.selectedMode);
                            Log.Write($"Converted link mode: {this.Mode}");

                            // The record is stored as serialized bytes inside the switchback link
                            // row. The bytes must be refreshed on every change to the record, or
                            // the database would keep the old positioning.
                            switchbackLinkLocal.SwitchbackLinkLocalRecord = SwitchbackLinkLocalRecord.SerializeToBytes(switchbackLinkLocalRecord);
                            var execSQL = project!.InsertOrReplaceSwitchbackLinkLocal(switchbackLinkLocal);

                            if (!execSQL.IsOk)
                                return new(new App.ResultExt(execSQL));

                            state = State.Linked;
                            break;
                        }
                        case State.Linked:
                        {
                            string sceneFileName = null;
                            var cadHostId = Converters.HostAppId(appCad.config.type);

                            State? linkedNextState = null;
                            ResultExport? linkedResult = null;
                            // PrepareLinked runs before showArgs is built, because it sets
                            // sceneFileName, which the arguments capture.
                            PrepareLinked(ref linkedNextState, ref linkedResult);
                            Log.Write($"Retrieved switchback mode: {Mode}");

                            // A next state set by PrepareLinked takes priority over a result. As
                            // written, PrepareLinked only sets a result.
                            if (linkedNextState.HasValue)
                            {
                                state = linkedNextState.Value;
                                break;
                            }
                            if (linkedResult.HasValue)
                                return linkedResult.Value;

                            System.Windows.Media.Imaging.BitmapImage bitmapImage = null;

                            // The preview image arrives through a callback that writes the local
                            // bitmapImage. It must arrive before showArgs is built for the dialog
                            // to show it.
                            var resExt = await THIS.GetProjectTitleAndPreviewAsync(
                                cancelSource.Token, projectReference,
                                OnTakeBitmapImageAction);

                            if (!resExt.resExt.IsOk)
                                return new(resExt.resExt);

                            var showArgs = new BribeRo.Tabs.LinkTab.ShowArgs()
                            {
                                appCad = appCad,
                                exportTo = resExt.title,
                                mode = Mode,
                                positioningType = positioningType,

                                bitmapImage = bitmapImage,
                                sceneFileName = sceneFileName,

                                showSceneChangeButton = this.Cads != null && this.Cads.Count > 0 ||
                                                        HostApp.PluginPositioningEnum(cadHostId).Count() != 1,
                            };

                            void OnTakeBitmapImageAction(System.Windows.Media.Imaging.BitmapImage image)
                            {
                                bitmapImage = image;
                            }

                            void PrepareLinked(ref State? nextState, ref ResultExport? resExport)
                            {
#if PHANTOM_LAYER // the phantom (cloud-model) requests of the CAD mirror, which the tree does not hold
                                // If phantom, determine the host attributes.
                                if (appCad.UseCadFile)
                                {
                                    // The worksets are queried first. Only when there are none
                                    // (null or empty) are the string id binds queried instead.
                                    var resExtCad = appCad.Phantom_GuidBindsRequest_WorksetIdNames(
                                        out ProtoBindInt2String[] wsInt2String);
                                    if (!resExtCad.IsOk)
                                    {
                                        SLog.Write("Phantom_GuidBindsRequest_WorksetIdNames: rpc: {0}, result: {1}",
                                            resExtCad.rpcRes.ToString(), resExtCad.resInfo);

                                        // A failure is recorded in resExport rather than returned
                                        // at once, so the levels and worksets counts are still
                                        // logged. The check below then stops before sceneFileName
                                        // is set.
                                        resExport = new(new(resExtCad));  // Set return value.
                                    }

                                    Log.Write("Worksets in cad:" + Environment.NewLine +
                                              string.Join(Environment.NewLine,
                                                  (wsInt2String ?? Array.Empty<ProtoBindInt2String>()).Select(i => i.Guid)));

                                    if (wsInt2String == null || wsInt2String.Length == 0)
                                    {
                                        resExtCad = appCad.Phantom_GuidBindsRequest_StrIdNames(
                                            out ProtoBindString2String[] strInt2String);
                                        if (!resExtCad.IsOk)
                                        {
                                            SLog.Write(
                                                "Phantom_GuidBindsRequest_StrIdNames: rpc: {0}, result: {1}",
                                                resExtCad.rpcRes.ToString(), resExtCad.resInfo);

                                            resExport = new(new(resExtCad));  // Set return value.
                                        }
                                    }

                                    var levelsAndWorksets = appCad.Phantom_LevelsAndWorksetsCountsRequest(true);
                                    // An error code of 0 means success. A null response is logged
                                    // as code -2 with "result = null".
                                    Log.Write("ExportPhantomUI.LevelsAndWorksetsCounts: " +
                                              (levelsAndWorksets?.ErrorCode == 0
                                                  ? levelsAndWorksets.GetTextualData()
                                                  : string.Format("[{0}] {1}",
                                                        levelsAndWorksets?.ErrorCode ?? -2,
                                                        levelsAndWorksets?.GetTextualData() ?? "result = null")));

                                    if (levelsAndWorksets?.Result?.phantom_properties != null)
                                    {
                                        LinkPhantomProperties =
                                            levelsAndWorksets.Result.phantom_properties;
                                    }

                                    if (resExport.HasValue)
                                        return;
                                    
                                    sceneFileName = this.appCad.GetModelName();
                                }
#endif
                            }

                            // In collect mode the link dialog, the link update and the viewer
                            // search are skipped. The loop ends and the record is converted on
                            // return.
                            if (collectSwitchbackLink)
                            {
                                state = State.End;
                                break;
                            }

                            var resShowLink = await App.THIS.markersWindow.show_linkAsync(
                                cancelSource.Token, showArgs);
                            if (!resShowLink.resExt.IsOk)
                                return new(resShowLink.resExt);

                            if (resShowLink.changeLink)
                            {
                                state = State.SelectProjectNewOrExist;

                                break;
                            }

                            // For coordinate-based modes, the positioning chosen in the dialog is
                            // kept and the positioning tab opens. A linked scene goes back to
                            // project selection instead.
                            if (resShowLink.changeScene)
                            {
                                // Go to Model positioning tab.
                                switch (Mode)
                                {
                                    case Tabs.LinkTab.Mode.UseThisModelsCoordinates:
                                    case Tabs.LinkTab.Mode.AlignWithExistingModel:
                                        // selectedPositioningTypeIndex is used as an index into
                                        // the host's positioning enumeration. It must be within
                                        // range, or ElementAt throws.
                                        this.positioningType =
                                            HostApp
                                                .PluginPositioningEnum(
                                                    Converters.HostAppId(appCad.config.type)).ElementAt(
                                                    resShowLink.selectedPositioningTypeIndex);
                                        state = State.SelectModelPositioning;
                                        break;
                                    case Tabs.LinkTab.Mode.LinkedScene:
                                        state = State.SelectProjectNewOrExist;
                                        break;
                                    default:
                                        return new(App.ResultExt.UserCancel);
                                }

                                break;
                            }
                            else // Just update positioning, since user selected different item.
                            {
                                // This branch also runs when the dialog is closed without changes.
                                // It writes only when the index differs from the stored
                                // positioning.
                                if (Mode == BribeRo.Tabs.LinkTab.Mode.UseThisModelsCoordinates &&
                                    switchbackLinkLocalRecord != null)
                                {
                                    // This block handles updating the positioning.
                                    var selectedPositioning = (int)HostApp.PluginPositioningEnum(cadHostId).ElementAt(resShowLink.selectedPositioningTypeIndex);
                                    if (switchbackLinkLocalRecord.Positioning != selectedPositioning)
                                    {
                                        Log.Write($"Update positioning in SwitchbackLink: {this.switchbackLinkLocalRecord.Positioning} -> {selectedPositioning}");

                                        this.switchbackLinkLocalRecord.SetPositioning(selectedPositioning);

                                        this.switchbackLinkLocal!.SwitchbackLinkLocalRecord = SwitchbackLinkLocalRecord.SerializeToBytes(switchbackLinkLocalRecord);
                                        // The result of this write is not checked, unlike in
                                        // SelectModelPositioning.
                                        this.project!.InsertOrReplaceSwitchbackLinkLocal(this.switchbackLinkLocal);
                                    }
                                }
                            }

                            // still setting links.
                            {
                                // The CAD link is written again after the dialog. As in
                                // UpdateProject, the statistics are counted only when wasCreated
                                // reports a change.
                                THIS.updateCadLink(
                                    projectReference.BucketName,
                                    projectReference.FolderName,
                                    appCad,
                                    out var wasCreated);

                                if (wasCreated.HasValue)
                                {
                                    if (wasCreated.Value)
                                        amazon.lib.Statistic.Add(StatActionType.LinkCreated);

                                    amazon.lib.Statistic.Add(StatActionType.LinkChanged);
                                }
                            }

                            SLog.Write("Check opened viewer");
                            var client = await THIS.requestFindViewerAsync(projectReference);
                            SLog.Write(string.Format("Viewer found = {0}", client != (AppViewerMirrorClient?)null));
                            // -1 marks that no open viewer was found for this project.
                            OpenedViewerPeerId = client != (AppViewerMirrorClient?)null ? client.peer_id : -1;

                            state = State.End;
                            SLog.Write($"{"ExecLink"}.Stage: {state}");

                            break;
                        }
                        default:
                            // An unknown state is only logged and the loop keeps spinning, so
                            // every added State value needs a case here.
                            SLog.Write($"{"ExecLink"}: unsupported state: {state}");
                            break;
                    }
                }
                return collectSwitchbackLink
                    ? new ResultExport(ConvertToSwitchbackLink(switchbackLinkLocalRecord, Cads))
                    : new ResultExport((SwitchbackLink)null);
            }
        }
    }
}
