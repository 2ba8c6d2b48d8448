
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;

using amazon.lib;

using application.logic;

using aux;

using cde;




using FindItems;

using input2;
using input2.tools;

using info;


using issue;



using static HelperV5;

using markup.create;

using Properties;

using section;

using SelectBox;


using ui.screens;
using ui5;

using static ralveto.Project.Props5;

using vim;
using vim.AppOp;
using static vim.Marker;
using static vim.SMarker;


#if UNITY_STANDALONE_WIN || UNITY_STANDALONE_OSX || UNITY_STANDALONE_LINUX
using Viewer.CameraShare;
#endif

namespace ui.screens
{
    public class SceneScreenLogic : IToggleConsumer, IConsumer
    {
        public static SceneScreenLogic Instance => LSingleton<SceneScreenLogic>.Instance;

        private const ScreensEnum THIS_STATE = ScreensEnum.SCENE_SCREEN;

        private SceneScreenLogic.ReturnState lastState = SceneScreenLogic.ReturnState.OTHER;

        private Context context;

        private IMode currentMode;

        private bool IsChangingState;

        private EventedProperty<RectOffsetStruct> cameraConnection;

        private LinkedProps<RectOffsetStruct> cameraConnectionLink;

        private BottomToolbar.Connection toolbarConnection;
       

        private ConsumersQueueAll queue;

        public bool IsVisible
        {
            get { return this.currentMode != null && this.currentMode.IsVisible; }
        }

        private SceneIssueTrackerScreen view
        {
            get { return this.context.sceneScreen; }
        }

        // -------------------------------------------------------------------
        #region constructor & destructor

        public SceneScreenLogic()
        {
            this.toolbarConnection = new BottomToolbar.Connection();
            this.cameraConnection = new EventedProperty<RectOffsetStruct>();
            this.cameraConnectionLink = new LinkedProps<RectOffsetStruct>(null, this.cameraConnection, default(RectOffsetStruct));

            Context context = default(Context);
            context.panels3d = LSingleton<Panels3D>.Instance;
            context.sceneScreen = Singleton<SceneIssueTrackerScreen>.Instance;
            context.toolbarConnection = this.toolbarConnection;
            this.context = context;

            this.ChangeCurrentMode(this.MinimizedMode_Getter);
            this.toolbarConnection.OnCreateViewpoint += delegate
            {
                Statistics.AddStat(vim.StatActionType.CamBookChanged, "initiator", "bottom_toolbar");
                DocumentHelper.CreateNewViewpoint();
            };
            this.InitBlockersAndHandlers();
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

            InitHotkeys();
            this.view.OnUpdate += this.View_OnUpdate;
        }

        public bool IsAllowsNavigation()
        {
            return this.currentMode.IsAllowsNavigation();
        }

        private void View_OnUpdate()
        {
            this.currentMode?.Tick();
        }
        #endregion

        // -------------------------------------------------------------------
        #region Mode logic

        public void OpenViewpoints()
        {
            ModePanels3D.OpenData openData = new ModePanels3D.OpenData { openOrExpandViewpoints = true };
            this.OpenPanels3D_OrIT(openData);
        }

        public void OpenCameraShare()
        {
            context.panels3d.OpenCameraShareWindow();
        }

        public bool IsOpenedWithScreenshot()
        {
            return IsVisible && view.markerLargePreview.Visible;
        }

        public void OpenWithIssueTracker()
        {
            OpenIssueTrackerOrRefreshIt();
        }

        public void OpenWithAdjusting3dFor2dIssue(MarkerComponent marker)
        {
            ChangeCurrentMode(() => Adjust3dPositionFor2dIssueModeCreator.CreateMode(marker, context, this.currentMode, OpenIssueTrackerOrRefreshIt));
        }


        private void Mode_OnCreateStampFromSI(HelperV5.IPostSelectionCountStrategy strategy)
        {
            CreateIssueOrStampFromSI_WithBlockUI("create stamp from SI", strategy, CreateStampFromSI);
        }

        private void Mode_OnCreateIssueFromSI(HelperV5.IPostSelectionCountStrategy strategy)
        {
            CreateIssueOrStampFromSI_WithBlockUI("create issue from SI", strategy, CreateIssueFromSI);
        }

        /// <param name="restore">backToStamp</param>
        private void CreateStampFromSI(Action restore)
        {
            var o = new SelectStampsMode3DPresenter.SpecificOpenData
            {
                overrideHooks = new SelectStampsMode3DPresenter.OverrideHooks
                {
                    OnExitClicked = restore,
                    OnStampCreated = restore
                }
            };
            Scene3DHelper.LoadSceneAndOpenStamps3D(o);
        }

        /// <param name="restore">backToIssueTracker</param>
        private void CreateIssueFromSI(Action restore)
        {
            CreateNewIssue(false, restore, null, restore, null);
        }


        private async void CreateIssueOrStampFromSI_WithBlockUI(string opText, HelperV5.IPostSelectionCountStrategy strategy, Action<Action> CreateWithRestore)
        {
            if (strategy.IsTooManyCustomPostSelected())
            {
                aux.SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(UserText.SelectionInspector_LargeCustomSelectionMsg);
                return;
            }

            strategy.GetPostSelectionStrategyDiff(out SceneBuilder.SmartSelection sel, out SceneBuilder.SmartSelection postSel, out var diffItems);
            var selectionP = GeneralHelper.CreateNN(sel);
            var postSelectionP = GeneralHelper.CreateNN(postSel);
            if (selectionP.HasValue && postSelectionP.HasValue)
            {
                SceneBuilder.TreeModelResult setResult = await HelperV5.SetSelection_WithBlockUI(opText, postSelectionP.Value);
                if (setResult == SceneBuilder.TreeModelResult.OK)
                {
                    CreateWithRestore?.Invoke(() => OpenPanels3dAndRestoreSelectionAndPostSelection_WithBlockUI(strategy, selectionP.Value, diffItems));
                }
                else
                {
                    UnityEngine.Debug.LogWarning("set selection on create issue from si:" + setResult);
                }
            }
        }

        private async void OpenPanels3dAndRestoreSelectionAndPostSelection_WithBlockUI(HelperV5.IPostSelectionCountStrategy strategy, NN<SceneBuilder.SmartSelection> selection, List<EntityID> diffItems)
        {
            await strategy.RestoreSelectionAndPostSelection_WithBlockUI(selection, diffItems);
            var open = new ModePanels3D.OpenData();
            if (strategy.SelectionInspectorScrollPos.HasValue)
            {
                open.selectionInspectorParams = new SelectionInspector.Params
                {
                    ScrollPos = strategy.SelectionInspectorScrollPos.Value,
                };
            }
            OpenPanels3D_OrIT(open);
        }

        public void CreateNewIssue()
        {
            CreateNewIssue(false, null, null, null, null);
        }

        public void CreateNewIssue(bool applyIssueView, Action overrideOpenModeOnDone, Action finishHandler, Action overrideCancelHandler, TextureInfo? externalTexture = null)
        {
            ChangeCurrentMode(() => ModeCreateIssue_Getter(applyIssueView, overrideOpenModeOnDone, finishHandler, overrideCancelHandler, externalTexture));
        }

        public void OpenEditIssue3d(MarkerComponent nn)
        {
            ChangeCurrentMode(() => ModeEditIssue3D_Getter(nn));
        }

        public void OpenSceneAndEditIssueMarkup(MarkerComponent issue, Action handleFinish, Action handleCancel, ImgProps screenshotProps, bool openEditPosition)
        {
            if (issue == null)
                return;

            ModeEditIssueMarkup.Input input = new ModeEditIssueMarkup.Input
            {
                issueTrackerWasOpen = issueTracker.Visible,
                marker = issue.data,
                isHistoryMode = issue.IsInHistoryMode(),
                issuePos = issue.issuePos,
                openEditPosition = openEditPosition,
                selectedIssueData = issue.selectedData,
                lastSelectedComment = issue.selectedComment,
                selectedMarkups = issue.selectedMarkups,
                screenshotProps = screenshotProps
            };

            ChangeCurrentMode(() => ModeEditIssueMarkup_Getter(issue, input, handleFinish, handleCancel));
        }

        #endregion

        // -------------------------------------------------------------------
        #region Initialization

        private void InitBlockersAndHandlers()
        {
            foreach (var blocker in Singleton<SuperTopToolbar>.Instance.gestureBlockers)
            {
                if (blocker != null) this.view.guiGestureBlockerIGUI.runtimeblockContainers.Add(blocker);
                else UnityEngine.Debug.LogError("one of supertop toolbar blockers is null");
            }
            this.view.guiGestureBlocker.AddCanvasBlocker(BottomToolbar_ui7.Instance.Canvas);
            this.view.gestureSystem.Refresh(new List<IGestureHandler2>
            {
                this.view.guiGestureBlocker,
                this.view.guiGestureBlockerIGUI,
                SelectBoxManager.Instance.GetGestureHandler2(() => currentMode?.clicks3DHandler == null || UIHelper.IsAnyElementHovered)
            });
        }

        private void SetThisState()
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
        #endregion

        #region Modes

        private ModeMinimized MinimizedMode_Getter()
        {
            return new ModeMinimized(this.context);
        }

        private void OpenIssueTrackerOrRefreshIt()
        {
            SceneIssueTrackerMode mode = this.currentMode as SceneIssueTrackerMode;
            if (mode != null) mode.Refresh();
            else this.ChangeCurrentMode(this.SceneIssueTrackerMode_Getter);
        }

        private SceneIssueTrackerMode SceneIssueTrackerMode_Getter()
        {
            SceneIssueTrackerMode mode = new SceneIssueTrackerMode(this.context);
            mode.OnCloseIssueTracker += Mode_OnCloseIssueTracker;
            mode.OnCreateIssue += this.Mode_OnCreateIssue;
            mode.OnCreateStamp += () => this.HandleEnterStampMode(true);
            mode.OnEditIssue3D += Mode_OnEditIssue3D;
            mode.OnEditIssuePinPosition += Mode_OnEditIssuePinPosition;
            mode.OnEditIssueSection += EditSectionCube_clickCallback;
            mode.OnEditIssueMarkup += HandleOnEditMarkup;
            mode.OnTexturePastedInChat += HandleTexturePastedInChat;
            mode.OnAttachTextureEdit += HandleAttachTextureEdit;
            mode.OnRequestOpenProperties += OpenPropertiesRequested;
            mode.OnRequestOpenMultiselectMode += () => OpenMultiselectMode(null);
            return mode;
        }

        private void HandleOnEditMarkup(MarkerComponent issue, ImgProps screenshotProps) =>
             OpenSceneAndEditIssueMarkup(issue, null, null, screenshotProps, false);


        private void EditSectionCube_clickCallback(MarkerComponent issueComp)
        {
            var compNN = GeneralHelper.CreateNN(issueComp);

            if (compNN == null)
                return;

            LSingleton<SectionCutManager>.Instance.OpenForIssueEdit(compNN.Value);
        }

        private void Mode_OnEditIssue3D(MarkerComponent obj)
        {
            this.OpenEditIssue3d(obj);
        }

        private void Mode_OnEditIssuePinPosition(MarkerComponent obj)
        {
            MarkersHelper.Adjust3dPositionFor2dIssueAsync(obj, ProjectHelperShared.ProjectOrAppCancellationToken).HandleExceptions();
        }

        private void HandleEnterStampMode(bool trySelectCurrentIssue)
        {
            var openData = new SelectStampsMode3DPresenter.SpecificOpenData();
            if (trySelectCurrentIssue)
            {
                openData.SetStampToSelect(markersList.selectedIssue, global::issue.ApplyIssueView.ViewByLockAndCameraImmediately());
            }
            Scene3DHelper.LoadSceneAndOpenStamps3D(openData);
        }

        private void Mode_OnCreateIssue()
        {
            CreateNewIssue();
        }

        private void Mode_OnCloseIssueTracker()
        {
            this.Open3dIfLoaded_OrIssueTracker();
        }

        private void HandleAttachTextureEdit(ChatPastedTextureData pasteData, ChatData inputData)
        {
            this.OpenTextureEdit(pasteData, inputData, false);
        }

        private void HandleTexturePastedInChat(ChatPastedTextureData pasteData, ChatData inputData)
        {
            this.OpenTextureEdit(pasteData, inputData, true);
        }

        public bool Open3DIfLoadedAndClashDetection_OrIssueTracker(Guid clashTestGuid, long clashNumber)
        {
            var openData = new ModePanels3D.OpenData
            {
                ClashTestGuid = clashTestGuid,
                ClashNumber = clashNumber
            };
            return this.OpenPanels3D_OrIT(openData);
        }

        public bool Open3dIfLoaded_OrIssueTracker()
        {
            return this.OpenPanels3D_OrIT(default(ModePanels3D.OpenData));
        }

        public bool OpenPanels3D_OrIT(ModePanels3D.OpenData openData)
        {
            return this.OpenModeOrIssueTrackerIfNoSceneLoaded(() => ModePanles3D_Getter(openData));
        }

        private ModePanels3D ModePanles3D_Getter(ModePanels3D.OpenData openData)
        {
            ModePanels3D mode = new ModePanels3D(this.context, openData);
            mode.OnCreateIssue += () =>
            {
                this.CreateNewIssue();
            };

            mode.OnCreateIssueFromSI += Mode_OnCreateIssueFromSI;
            mode.OnCreateStampFromSI += Mode_OnCreateStampFromSI;
            mode.OnStampsClick += () => this.HandleEnterStampMode(false);
            mode.OnRequestOpenMultiselectMode += () => Panels3D_OnRequestOpenMultiselectMode(openData);
            return mode;
        }

        private void Panels3D_OnRequestOpenMultiselectMode(ModePanels3D.OpenData data)
        {
            OpenMultiselectMode(() => this.OpenPanels3D_OrIT(data));
        }

        public void StartEditTextureFromChatFieldInfoPanel(MultiIssueInfoMode.EditTextureFromInfoData requestData)
        {

            ChangeCurrentMode(delegate
            {
                ModeEditTexture modeEditTexture = new ModeEditTexture(this.context, new ChatPastedTextureData(null, requestData.Texture), requestData.Data.ChatData.DeleteAttachOnCancel);
                modeEditTexture.OnDone += delegate (ReturnData returnData)
                {
                    BaseAttachmentComment attachmentComment = requestData.Data.ChatData.attaches[requestData.Data.ChatData.editedTextureIndex].attach;
                    string filename = Path.GetFileNameWithoutExtension(attachmentComment.Filename);
                    bool is360 = attachmentComment.Is360;
                    AttachmentComment att = MarkersHelperShared.CreateAttach(returnData.screenShotTexture.texture, filename, is360, false);
                    requestData.Data.ChatData.attaches[requestData.Data.ChatData.editedTextureIndex] = new Attach(att, eAttachType.IMG);

                    MarkersHelper.OpenITWithMultiSelectInfoPanel(requestData.Data);
                };
                modeEditTexture.OnCancel += delegate
                {
                    MarkersHelper.OpenITWithMultiSelectInfoPanel(requestData.Data);
                };
                return modeEditTexture;
            });
        }

        public void StartTryingToPasteTextureFromChatFieldInfoPanel(MultiIssueInfoMode.EditTextureFromInfoData requestData)
        {

            ChangeCurrentMode(delegate
            {

                ModeEditTexture modeEditTexture = new ModeEditTexture(this.context, new ChatPastedTextureData(null, requestData.Texture), requestData.Data.ChatData.DeleteAttachOnCancel);
                modeEditTexture.OnDone += delegate (ReturnData returnData)
                {
                    string filename = "clipboard";
                    bool is360 = false;
                    AttachmentComment att = MarkersHelperShared.CreateAttach(returnData.screenShotTexture.texture, filename, is360, false);
                    List<Attach> attaches = requestData.Data.ChatData.attaches;
                    Attach item = new Attach(att, eAttachType.IMG);
                    attaches.Add(item);

                    MarkersHelper.OpenITWithMultiSelectInfoPanel(requestData.Data);
                };
                modeEditTexture.OnCancel += delegate
                {
                    MarkersHelper.OpenITWithMultiSelectInfoPanel(requestData.Data);
                };
                return modeEditTexture;
            });
        }

        private void SetEditTextureMode(ChatPastedTextureData pasteData, ChatData inputData, bool editingPastedTexture)
        {
            ChangeCurrentMode(() => EditTextureMode_Getter(pasteData, inputData, editingPastedTexture));
        }

        private void OpenTextureEdit(ChatPastedTextureData pasteData, ChatData inputData, bool editingPastedTexture)
        {
            var cond = issueTracker.Visible && markersList.selectedIssue != null && pasteData.texture != null;
            if (!cond)
                return;
            SetEditTextureMode(pasteData, inputData, editingPastedTexture);
        }

        private void EditTextureMode(ChatPastedTextureData pasteData, ChatData inputData, bool editingPastedTexture)
        {
            ChangeCurrentMode(() => EditTextureMode_Getter(pasteData, inputData, editingPastedTexture));
        }

        private ModeEditTexture EditTextureMode_Getter(ChatPastedTextureData pasteData, ChatData inputData, bool editingPastedTexture)
        {
            ModeEditTexture mode = new ModeEditTexture(this.context, pasteData, inputData.DeleteAttachOnCancel);
            if (editingPastedTexture)
                mode.OnDone += (ReturnData returnData) => PastedTextureEditDone(pasteData, inputData, returnData);
            else
                mode.OnDone += (ReturnData returnData) => AttachTextureEditDone(pasteData, inputData, returnData);

            mode.OnCancel += () =>
            {
                PastedTextureEditCancel(pasteData, inputData);
            };
            return mode;

        }

        private void PastedTextureEditDone(ChatPastedTextureData pasteData, ChatData inputData, ReturnData returnData)
        {
            MarkersHelper.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, MarkersHelper.eGoBackToChatModes.IssueTracker);
        }

        private void AttachTextureEditDone(ChatPastedTextureData pasteData, ChatData inputData, ReturnData returnData)
        {
            MarkersHelper.CameBackFromEditionTexture(pasteData, inputData, returnData, MarkersHelper.eGoBackToChatModes.IssueTracker);
        }

        private void PastedTextureEditCancel(ChatPastedTextureData pasteData, ChatData inputData)
        {
            inputData.IsEditingCanceled = true;
            MarkersHelper.OpenIssueChat(pasteData.marker, inputData, MarkersHelper.eGoBackToChatModes.IssueTracker);
        }



        private ModeCreateIssue ModeCreateIssue_Getter(bool applyIssueView, Action openModeOnDone, Action finishHandler, Action cancelHandler, TextureInfo? externalTexture)
        {
            vim.Marker.CameraTransform camPos = MarkersHelperShared.RaycastAndGetVimCameraTransform();

            ModeCreateIssue mode = new ModeCreateIssue(context, externalTexture);
            mode.OnDone += delegate (ReturnData res)
            {
                HandleIssueDone(applyIssueView, openModeOnDone, finishHandler, res, camPos);
            };
            mode.OnCancel += delegate
            {
                CreateIssue_Cancel(cancelHandler);
            };

            return mode;
        }

        private void HandleIssueDone(bool applyIssueView, Action openModeOnDone, Action finishHandler, ReturnData res, vim.Marker.CameraTransform camPos)
        {
            SceneOperationsQueue.Instance.EnqueueThreadingOperation(nameof(HandleIssueDone),
                cancelToken => CreateIssue_Done(cancelToken, res, camPos, applyIssueView, openModeOnDone, finishHandler));
        }

        /// <param name="cancelHandler">Backward to the scene/stamp/properties</param>
        private void CreateIssue_Cancel(Action cancelHandler)
        {
            // edit params
            if (cancelHandler != null)
            {
                cancelHandler();
                if (this.currentMode is ModeCreateIssue)
                {
                    UnityEngine.Debug.LogError("Exception: did not exit mode");
                    this.OpenWithIssueTracker();
                }
            }
            // create new issue
            else
            {
                this.Open3dIfLoaded_OrIssueTracker();
            }
        }

        /// <param name="openModeOnDone">Backward to the scene/stamp/properties</param>
        private async Task CreateIssue_Done(CancellationToken cancelToken, ReturnData returnData, vim.Marker.CameraTransform camPos, bool applyIssueView, Action openModeOnDone, Action finishHandler)
        {
            var selectionData = await MarkersHelperShared.GetCurrentVisualOpsAndSelectionData(cancelToken);

            if (openModeOnDone != null)
            {
                openModeOnDone.Invoke();
            }
            else
            {
                Singleton<ToggleIssueModes>.Instance.ToggleOn(eToggleIssueMode.Issues);
                LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
            }

            if (selectionData.HasValue)
            {
                Vector3? issuePos = returnData.issuePosition3D.HasValue ? returnData.issuePosition3D.Value.data : (Vector3?)null;
                List<vim.Marker.Markup> markups = MarkupHelper.ConvertMarkupsForIssueSave(returnData.markupsOverImage);

                var issueData = new Markers2.IssueCreateData
                {
                    templateDataNN = returnData.createIssueTemplate,
                    issueScreenshot = new SnapshotAndPreview(returnData.screenShotTexture),
                    applyIssueView = applyIssueView,
                    issuePos = issuePos,
                    textureBackground = returnData.texture,
                    markups = markups,
                    sceneCameraTransform = camPos,
                    visual_operations = selectionData.Value.Item1,
                    selectionNames = selectionData.Value.Item2,
                };

                await Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, issueData);
            }

            finishHandler?.Invoke();
        }

        private ModeEditIssue3D ModeEditIssue3D_Getter(MarkerComponent issue)
        {
            vim.Marker.CameraTransform internalCameraTransform = MarkersHelperShared.RaycastAndGetVimCameraTransform();

            bool issueTrackerWasOpen = issueTracker.Visible;

            ModeEditIssue3D mode = new ModeEditIssue3D(context, issue);
            mode.OnDone += delegate (ReturnData res, TextureInfo? originalTexture)
            {
                EditIssue3D_Done(res, issue, originalTexture, internalCameraTransform);
            };
            mode.OnCancel += delegate
            {
                EditIssue3D_Cancel(issueTrackerWasOpen);
            };

            return mode;


        }

        private void EditIssue3D_Done(ReturnData returnData, MarkerComponent issue, TextureInfo? originalTexture, vim.Marker.CameraTransform internalCameraTransform)
        {
            Singleton<ToggleIssueModes>.Instance.ToggleOn(eToggleIssueMode.Issues);
            this.OpenIssueTrackerOrRefreshIt();
            LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);

            TextureInfo? changeTexture = null;
            if (!TextureInfo.IsTexturesEqual(originalTexture, returnData.texture))
                changeTexture = returnData.texture;
            else
                changeTexture = originalTexture;

            if (!changeTexture.HasValue)
                return;

            Vector3? pos3D = returnData.issuePosition3D.HasValue && returnData.issuePosition3D.Value.changed ? returnData.issuePosition3D.Value.data : (Vector3?)null;
            List<vim.Marker.Markup> vimMarkups = MarkupHelper.ConvertMarkupsForIssueSave(returnData.markupsOverImage);

            SceneOperationsQueue.Instance.EnqueueThreadingOperation("EditIssue3D_Done -> UserFinished3DMarkerUpdate",
                cancelToken => Singleton<Markers2>.Instance.UserFinished3DMarkerUpdate(cancelToken, issue, internalCameraTransform, pos3D,
                    vimMarkups, changeTexture, returnData.screenShotTexture));
        }

        /// <param name="issueTrackerWasOpen">Backward to the scene/stamp</param>
        private void EditIssue3D_Cancel(bool issueTrackerWasOpen)
        {
            if (issueTrackerWasOpen)
            {
                this.OpenIssueTrackerOrRefreshIt();
            }
            else
            {
                this.Open3dIfLoaded_OrIssueTracker();
            }
        }

        private void OpenPropertiesRequested()
        {
            ChangeCurrentMode(() => PropertiesModeGetter());
        }

        public void OpenPropertiesMode(Action backAction)
        {
            ChangeCurrentMode(() => PropertiesModeGetter(backAction));
        }

        private ModeShowProperties PropertiesModeGetter(Action backAction = null)
        {
            var mode = new ModeShowProperties();
            mode.OnRequestClose += () => { if (backAction == null) PropertiesMode_DefaultOnCloseHandelr(); else backAction(); };
            mode.CreateNewSearchSetRequested += OpenFindItemsAndRefreshByPropertyConditions;
            mode.AddToCurrentSearchSetRequested += OpenFindItemsAndAddPropertyConditions;
            mode.OnCreateStamp += () => HandleEnterStampMode(false);
            mode.OnCreateIssue += Mode_OnCreateIssue;
            mode.OnRequestOpenMultiselectMode += () => PropertiesMode_OnRequestOpenMultiselectMode(backAction);
            return mode;
        }

        private void PropertiesMode_OnRequestOpenMultiselectMode(Action propsBackAction)
        {
            Action a = () => this.OpenPropertiesMode(propsBackAction);
            this.OpenMultiselectMode(a);
        }

        private void PropertiesMode_DefaultOnCloseHandelr()
        {
            this.OpenIssueTrackerOrRefreshIt();
        }

        public static void OpenFindItemsAndRefreshByPropertyConditions(List<AttribValue> list)
        {
            OpenFindItems();
            LSingleton<FindItems.Manager>.Instance.RefreshByPropertyConditions(list);
        }

        public static void OpenFindItemsAndAddPropertyConditions(List<AttribValue> list)
        {
            OpenFindItems();
            LSingleton<FindItems.Manager>.Instance.AddPropertyConditions(list);
        }

        private static void OpenFindItems()
        {
            var openData = new ModePanels3D.OpenData
            {
                findItemsParams = new FindItems.Params { openOrExpand = true }
            };
            LSingleton<SceneScreenLogic>.Instance.OpenPanels3D_OrIT(openData);
        }

        public void OpenScene_AndTryOpenSelectedNamesByIssue(MarkerComponent issue, bool issueChange)
        {
            bool sceneWasLoaded = SceneBuilder.Instance != null;
            bool immediately = !sceneWasLoaded || Singleton<IssueTrackerScreen>.Instance.Visible && Singleton<ToggleIssueModes>.Instance.current != eToggleIssueMode.SelectedItems;
            Scene3DHelper.LoadTheSceneIfNotLoaded(async (state) =>
            {
                if (state != SceneLoader.StateEnum.Loaded)
                    return;

                if (issue != null && SceneBuilder.Instance is { TreeModel: { } treeModel } && issue.selectedData.selectionNames != null)
                {
                    var opResult = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation("RestoreEntitiesAsync", cancelToken => treeModel.RestoreEntitiesAsync(issue.selectedData.selectionNames, cancelToken));
                    if (opResult == SceneBuilder.TreeModelResult.OK)
                    {
                        this.OpenSelectedByIssueMode(issue);
                        bool hasPositionMatchTheIssue = MarkersHelperShared.IsRepositionedOnThisIssue(issue);
                        bool checkLastIssueViewApplied = MarkersHelperShared.IsLastIssueViewApplied(issue);
                        if (issueChange || !sceneWasLoaded || !hasPositionMatchTheIssue || !checkLastIssueViewApplied)
                        {
                            ApplyIssueView view;
                            if (immediately)
                                view = global::issue.ApplyIssueView.ViewByLockAndCameraImmediately();
                            else
                                view = global::issue.ApplyIssueView.ViewByLockAndCameraFly();
                            MarkersHelper.SetCurrentMarkerView_WithBlockerUI(view);
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogError($"RestoreEntitiesAsync {opResult}");
                    }
                }
            });
        }

        private void OpenSelectedByIssueMode(MarkerComponent issue)
        {
            ChangeCurrentMode(() => SelectedInIssueModeGetter(issue));
        }

        private IMode SelectedInIssueModeGetter(MarkerComponent issue)
        {
            var mode = new ModeShowSelectedByIssueObjects(issue);
            mode.OnRequestCloseMode += () => this.OpenIssueTrackerOrRefreshIt();
            mode.OnAddToCurrentSearchSetRequested += OpenFindItemsAndAddPropertyConditions;
            mode.OnCreateNewSearchSetRequested += OpenFindItemsAndRefreshByPropertyConditions;
            mode.OnRequestOpenMultiselectMode += () => SelectedInIssue_OnOpenMultiselectModeRequested(issue);
            return mode;
        }

        private void SelectedInIssue_OnOpenMultiselectModeRequested(MarkerComponent issue)
        {
            Action selectedInIssueAction = () => OpenSelectedByIssueMode(issue);
            OpenMultiselectMode(selectedInIssueAction);
        }

        /// <param name="backAction">backward to the issue list</param>
        public void OpenMultiselectMode(Action backAction)
        {
            var openPropertiesWindow = LSingleton<PropertiesController>.Instance.IsAnyFacadeActive;

            ChangeCurrentMode(() => GetMultiselectMode(backAction, openPropertiesWindow));
        }

        private IMode GetMultiselectMode(Action backAction, bool openPropertiesWindow)
        {
            ModeMultiselect modeMultiselect = new ModeMultiselect(openPropertiesWindow);
            modeMultiselect.OnCreateStampRequested += () => HandleEnterStampMode(false);
            modeMultiselect.OnCreateIssueRequested += Mode_OnCreateIssue;
            modeMultiselect.OnCloseRequested += () => { if (backAction == null) OnCloseMultiselectModeRequested(); else backAction(); };
            return modeMultiselect;
        }

        private void OnCloseMultiselectModeRequested()
        {
            this.OpenIssueTrackerOrRefreshIt();
        }

        private ModeEditIssueMarkup ModeEditIssueMarkup_Getter(MarkerComponent issue, ModeEditIssueMarkup.Input input, Action handleFinish, Action handleCancel)
        {
            MarkersHelperShared.RaycastAndGetVimCameraTransform();
            ModeEditIssueMarkup editIssueMarkup = new ModeEditIssueMarkup(context, issue, input);
            editIssueMarkup.OnDone += () =>
            {
                EditIssueMarkup_Done(handleFinish);
            };
            editIssueMarkup.OnCancel += () =>
            {
                EditIssueMarkup_Cancel(handleCancel);
            };

            return editIssueMarkup;
        }

        private void EditIssueMarkup_Done(Action handleFinish)
        {
            if (handleFinish != null)
                handleFinish();
            else
                this.OpenIssueTrackerOrRefreshIt();
        }

        private void EditIssueMarkup_Cancel(Action handleCancel)
        {
            if (handleCancel != null)
                handleCancel();
            else
                this.OpenIssueTrackerOrRefreshIt();
        }

        #endregion

        // -------------------------------------------------------------------
        #region Utils
        private bool OpenModeOrIssueTrackerIfNoSceneLoaded(Func<IMode> modeGetter)
        {
            if (SceneBuilder.Instance != null)
            {
                this.ChangeCurrentMode(modeGetter);
                return true;
            }
            this.OpenIssueTrackerOrRefreshIt();
            return false;
        }

        private void ChangeCurrentMode(Func<IMode> modeGetter)
        {
            bool activeBefore = this.IsVisible;

            if (IsChangingState)
                UnityEngine.Debug.LogError("WARNING: Change scene mode recursive");
            IsChangingState = true;

            // close current mode
            if (this.currentMode != null)
            {
                Clicks3D.Instance.DisconnectHandler(this.currentMode.clicks3DHandler);
                this.currentMode.Close();
            }
            // open new mode
            this.currentMode = modeGetter();
            this.currentMode.Allows3dWalk.OnChanged += (_) => UpdateBottomToolbarVisibility();
            this.currentMode.Allows3dToolbar.OnChanged += (_) => UpdateBottomToolbarVisibility();

            // register new mode
            this.cameraConnectionLink.ChangeSource(this.currentMode.cameraConnection);
            if (this.IsVisible)
            {
                Clicks3D.Instance.ConnectHandler(this.currentMode.clicks3DHandler);

                if (this.currentMode is not SceneIssueTrackerMode)
                    IssueTrackerScreen.ResetSheetFilterIfComingFromSheetView();

                SetThisState();
            }
            // allow touching or not
            if (activeBefore != this.IsVisible) CameraArea.ToggleHandler(cameraConnection, IsVisible);

            IsChangingState = false;

            if (IsVisible && !issueTracker.Visible)
            {
                issueTracker.ToggleFullScreen(false);
            }

            UpdateBottomToolbarVisibility();
            this.currentMode.FinishInit();
        }

        protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;
            bool activeState = to == ScreensEnum.SCENE_SCREEN;

            this.view.gestureSystem.SetActive(activeState);
            if (this.IsVisible != activeState)
            {
                if (activeState)
                {
                    switch (this.lastState)
                    {
                        case SceneScreenLogic.ReturnState.STATE_3D: this.Open3dIfLoaded_OrIssueTracker(); break;
                        case SceneScreenLogic.ReturnState.ISSUE_TRACKER: this.OpenWithIssueTracker(); break;
                        case SceneScreenLogic.ReturnState.OTHER: default: this.Open3dIfLoaded_OrIssueTracker(); break;
                    }
                }
                else
                {
                    if (this.currentMode != null && this.currentMode.IgnoresStateShageTo(to))
                    {
                        return;
                    }

                    if (this.currentMode is SceneIssueTrackerMode)
                    {
                        this.lastState = SceneScreenLogic.ReturnState.ISSUE_TRACKER;
                    }
                    else if (this.currentMode is ModePanels3D)
                    {
                        this.lastState = SceneScreenLogic.ReturnState.STATE_3D;
                    }
                    else
                    {
                        this.lastState = SceneScreenLogic.ReturnState.OTHER;
                    }

                    this.ChangeCurrentMode(this.MinimizedMode_Getter);
                }
            }
        }
        #endregion

        // -------------------------------------------------------------------
        #region Hotkeys & Actions

        bool IToggleConsumer.IsActive => IsVisible;

        void IConsumer.Consume(IReusableData inputData)
        {
            queue?.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            queue.Fill(log);
        }

        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("3D", true);
            queue.Register(GenerateCurrentModeConsumer());
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }

        private IToggleConsumer GenerateCurrentModeConsumer()
        {
            return new CustomConsumer(null, ConsumeByCurrentMode, LogAllModes);
        }

        private void ConsumeByCurrentMode(IReusableData inputData)
        {
            currentMode.Consume(inputData);
        }

        private void LogAllModes(Input2Log log)
        {
            currentMode.Fill(log);
        }

        private void UpdateBottomToolbarVisibility()
        {
            bool visible = currentMode.Allows3dToolbar.Value;
            bool walkVisible = currentMode.Allows3dWalk.Value;
            var view = new BottomToolbar.ViewBlock3D
            {
                visible = visible,
                walkVisible = walkVisible,
                gyroscopeVisible = visible,
                viewpointVisible = visible,
                cameraButtonsVisible = visible,

                showIssueBubblesToggle3D = visible,
            };
            if (visible) view.SetSceneButtonsVisible();

            toolbarConnection.view3D = view;

            toolbarConnection.CallChange();
        }
        #endregion

        public async void HandleChangedViewerScene(bool reload3dIfLoaded, bool openAnotherState = true, SViewPoint5 savedView = null)
        {
            bool isSceneWasLoaded = SceneBuilder.Instance != null;
            ResultInfo res = await ReopenScene();
            if (openAnotherState)
                FeaturesController.OpenPreviousStateOrDefault(reload3dIfLoaded && isSceneWasLoaded, savedView);

            if (!res.IsOk)
                Trace.Error(string.Format(UserText.ProjectError, res.info));
        }

        private static async Task<ResultInfo> ReopenScene()
        {
            CloseScene();

            if (LoadedProject.HasScene())
            {
                var resInfoOpen = ProjectOpener.Instance.openScene(LoadedProject.Instance);
                SceneLoader.Instance.FireOnSceneOpenChanged();
                if (resInfoOpen.IsOk)
                {
                    return resInfoOpen;
                }
                else
                {
                    await LoadedProject.ResetIfLoaded();
                    return resInfoOpen;
                }
            }
            else
            {
                SceneLoader.Instance.FireOnSceneOpenChanged();
                return new ResultInfo(Result.OK);
            }
        }

        private static void CloseScene()
        {
            if (null != SceneBuilder.Instance)
            {
                SceneLoader.Instance.CloseLoadedScene();
            }
            else
            {
                SceneBuilder.Handle?.Close();
            }
        }

        private static IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
        private static GUIMarkersList6 markersList => IssueTrackerScreen.markersList;

        private static string lastWhiteStateCheckReason = string.Empty;

        public static bool IsWhiteListState()
        {
            var (answer, reason) = IsWhiteListStateWithReason();
            if(!answer && lastWhiteStateCheckReason != reason)
            {
                UnityEngine.Debug.Log($"Current state is not suitable for import / is not white list state: {reason}");
                lastWhiteStateCheckReason = reason;
            }
            return answer;
        }

        public static (bool, string) IsWhiteListStateWithReason()
        {
            return Inner_IsCurrentStateSuitableForNewIssueOrIssueTracker();
        }

        private static (bool, string) Inner_IsCurrentStateSuitableForNewIssueOrIssueTracker()
        {
            if (LSingleton<MarkupEditor>.IsInstantiated() && LSingleton<MarkupEditor>.Instance.Visible)
            {
                string title = "ViewerState.NotWhiteListReason.ActiveWindow.Title.MarkupEditor".LocalizeString();
                return (false, string.Format("ViewerState.NotWhiteListReason.ActiveWindow.Message".LocalizeString(), title));
            }

            if (NativeDialogs.IsNativeDialogVisible)
            {
                "ViewerState.NotWhiteListReason.ActiveWindow.Message".LocalizeString();
                string title = "ViewerState.NotWhiteListReason.ActiveWindow.Title.NativeDialog".LocalizeString();
                return (false, string.Format("ViewerState.NotWhiteListReason.ActiveWindow.Message".LocalizeString(), title));
            }

            if (!IsWhitelistState(FeaturesController.Instance.CurrentState))
            {
                "ViewerState.NotWhiteListReason.ActiveWindow.Message".LocalizeString();
                string title = aux.TypeHelper.ConvertToWindowName(FeaturesController.Instance.CurrentState);
                return (false, string.Format("ViewerState.NotWhiteListReason.ActiveWindow.Message".LocalizeString(), title));
            }

            if (iGUIHelper.hasVisiblePopup.Value)
            {
                return (false, "ViewerState.NotWhiteListReason.ActivePopup.Message".LocalizeString());
            }

            if (AppOpQueue.Foreground.Executing > 0)
            {
                AppOpQueue.Foreground.DumpOperationsInQueue();
                return (false, "ViewerState.NotWhiteListReason.ForegroundQueueBuzy.Message".LocalizeString());
            }

            return (true, string.Empty);
        }

        private static bool IsWhitelistState(ScreensEnum state)
        {
            switch (state)
            {
                case ScreensEnum.SCENE_SCREEN:
                case ScreensEnum.PROJECTS_GALLERY_SCREEN:
                case ScreensEnum.PROJECT_REVISINS_SCREEN:
                case ScreensEnum.SCREENSHOTS_GALLERY_SCREEN:
                case ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN:
                case ScreensEnum.TRACKS_GALLERY_SCREEN:
                case ScreensEnum.TRACK_FULLVIEW_SCREEN:
                case ScreensEnum.EMBEDDED_VIEWER:
                case ScreensEnum.SETTINGS_SCREEN:
                case ScreensEnum.NEW_PROJECT_SCREEN:
                case ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN_V5:
                case ScreensEnum.RULER_SCREEN:
                case ScreensEnum.TEST_FIT_SCREEN:
                case ScreensEnum.SECTION_CUT:
                case ScreensEnum.SHEETS_GALLERY_SCREEN:
                case ScreensEnum.SHEET_FULLVIEW_SCREEN:
                case ScreensEnum.DOCUMENT_REVISIONS_SCREEN:
                case ScreensEnum.ABOUT_SCREEN:
                case ScreensEnum.MAP_SCREEN:
                case ScreensEnum.TRACK_VIEWER_SCREEN:
                case ScreensEnum.MANAGE_STAMPS_SCREEN:
                case ScreensEnum.STAMPS_3D_SCREEN:
                case ScreensEnum.INTEGRATION_LIST_SCREEN:
                case ScreensEnum.MANAGE_CUSTOM_PROPERTIES:
                case ScreensEnum.PROFILE_SCREEN:
                    return true;

                case ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN:
                    return Singleton<VisualSettingsScreen>.Instance.IsWhitelistState;

                case ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN:
                    return Singleton<ProjectOptimizationScreen>.Instance.IsWhitelistState;

                case ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN:
                    return Singleton<ProjectPropertiesSettingsScreen>.Instance.IsWhitelistState;

                case ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
                    return Singleton<ShareProjectScreen2>.Instance.IsWhitelistState;
                
                case ScreensEnum.EDIT_ISSUES_TAGS_SCREEN:
                    return Singleton<IssueTagsEdit>.Instance.IsWhitelistState();
                
                case ScreensEnum.CDE_GALLERY:
                    return LSingleton<Gallery>.Instance.IsWhitelistState;

                default:
                    return false;
            }
        }

        public static bool OpenIssue(int issueId)
        {
            if (Singleton<Markers2>.Instance == null)
                return false;

            return MarkersHelper.SimulateMarkerClick(issueId);
        }

        private enum ReturnState
        {
            STATE_3D = 0,
            ISSUE_TRACKER = 1,
            OTHER = 2,
        }
    }
}
