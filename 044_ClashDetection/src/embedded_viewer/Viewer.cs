using System;
using UnityEngine;
using vim;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;
using IMode = embedded_viewer.IMode;
using RevisionStory;
using Image360Viewer = embedded_viewer.Image360Viewer;
using ImageViewer = embedded_viewer.ImageViewer;
using SheetViewer = embedded_viewer.SheetViewer;

namespace embedded_viewer
{
    using System.Text.Json.Nodes;
    using aux;
    using static SheetViewer;
    using static ImageViewer;
    using view360;


    /// <summary>
    /// Embedded viewer that owns one presenter per content kind and swaps between modes; exactly
    /// one IMode is current at any time, starting minimized.
    /// </summary>
    public class Viewer : IEmbeddedViewer
    {
        public event Action OnExit;
        public event Action OnNext;
        public event Action OnPrevious;


        /// <summary>
        /// Minimized mode reports not visible, so the viewer counts as hidden while minimized or
        /// before any mode exists.
        /// </summary>
        public bool IsVisible => currentMode is { IsVisible: true };

        private EmbeddedViewerUI ui;

        private AnySheetPresenter sheetPresenter;
        private ImagePresenter imgPresenter;
        private Image360Presenter img360Presenter;
        private RevisionsStoryTable storyTable;
        private IMode currentMode;

        private bool useMultipagedViewerForSheet = true;
        private int bottomToolbarOffset = 33;
        private int topToolbarOffset = 33;
        private int localToolbarOffset = 96;
        private BottomToolbar.Connection bottomToolbarConnection;
        private readonly FullscreenUISizeObserver viewportUISizeObserver;
        /// <summary>
        /// Set when the viewport size changes while hidden; the change is replayed on the next
        /// visible mode.
        /// </summary>
        private bool isViewportDirty;
        private bool wasRevisionsOpened;
        private bool IsChangingState;

        /// <summary>
        /// Presenters and the revision table are created once here and shared by every mode built
        /// later, so modes must not destroy them.
        /// </summary>
        public Viewer(EmbeddedViewerUI ui)
        {
            this.ui = ui;
            ui.Init();
            var sheetPrefab = Object.Instantiate(this.ui.sheetPresenterPrefab, this.ui.sheetPresenterParent);
            sheetPresenter = new AnySheetPresenter(sheetPrefab);
            sheetPresenter.SetWheelIsZoom(false);
            imgPresenter = new ImagePresenter(this.ui.img, this.ui.imgGestureHandler, this.ui.imageBaseUI);
            img360Presenter = new Image360Presenter(this.ui.img360, this.ui.rawImage360Container, this.ui.img360GestureHandler, view360.View360GyroControl.Instance, this.ui.image360BaseUI);
            storyTable = GameObject.Instantiate(this.ui.revisionStoryTablePrefab, this.ui.revisionHistoryContent.gameObject.transform);
            this.ui.independent.exit.onClick.AddListener(() => OnExit?.Invoke());
            this.ui.independent.next.onClick.AddListener(() => OnNext?.Invoke());
            this.ui.independent.previous.onClick.AddListener(() => OnPrevious?.Invoke());
            bottomToolbarConnection = new BottomToolbar.Connection();
            viewportUISizeObserver = new FullscreenUISizeObserver();
            // Calls HandleViewportChanged immediately; with no mode yet, IsVisible is false, so
            // this only marks the viewport dirty.
            viewportUISizeObserver.SetHandlerAndCall(HandleViewportChanged);
            ChangeCurrentMode(MinimizedMode_Getter);
        }

        /// <summary>
        /// Only the sheet presenter receives viewport sizes; image modes get margins through
        /// callbacks instead.
        /// </summary>
        private void HandleViewportChanged(Vector2 viewportUiSize)
        {
            if (IsVisible)
            {
                isViewportDirty = false;
                sheetPresenter.ChangeViewport(viewportUiSize);
            }
            else
            {
                isViewportDirty = true;
            }
        }
        public void Close()
        {
            ChangeCurrentMode(MinimizedMode_Getter);
        }

        void IEmbeddedViewer.OpenSheet(NN<SheetRevision> data, AuxData auxData, SheetViewType viewType)
        {
            SendStat(data);
            // The mode is built lazily so ChangeCurrentMode can close the old mode first and pass
            // its revision panel state in.
            ChangeCurrentMode((wasRevisionsOpened) => SheetModeGetter(data, auxData, wasRevisionsOpened, viewType));
        }

        /// <summary>
        /// Attachment sheets send no statistics, unlike stored files.
        /// </summary>
        void IEmbeddedViewer.OpenSheet(MarkerAttach data, AuxData auxData)
        {
            SheetViewType viewType = SheetViewType.Attachment;
            ChangeCurrentMode(wasRevisionsOpened => SheetModeGetter(data, auxData, wasRevisionsOpened, viewType));
        }

        void IEmbeddedViewer.OpenImg(NN<ICdeFile> file, bool as360, AuxData auxData)
        {
            SendStat(file);
            if (as360)
            {
                ChangeCurrentMode((wasRevisionsOpened) => Image360ModeGetter(file, auxData, wasRevisionsOpened));
            }
            else
            {
                ChangeCurrentMode((wasRevisionsOpened) => ImageModeGetter(file, auxData, wasRevisionsOpened));
            }
        }

        void IEmbeddedViewer.OpenSheet(NN<ICdeFile> file, Page page, AuxData auxData, SheetViewType viewType)
        {
            SendStat(file);
            ChangeCurrentMode(wasRevisionsOpened => SheetModeGetter(file, page, auxData, wasRevisionsOpened, viewType));
        }

        void IEmbeddedViewer.OpenImg(ImageAttachConfig input, AuxData auxData)
        {
            if (input.as360)
            {
                ChangeCurrentMode((wasRevisionsOpened) => Image360ModeGetter(input.attach, auxData, wasRevisionsOpened));
            }
            else
            {
                ChangeCurrentMode((wasRevisionsOpened) => ImageModeGetter(input.attach, auxData, wasRevisionsOpened));
            }
        }


                /// <summary>
                /// Markup configs always open in 360 mode.
                /// </summary>
                public void OpenImg(MarkupConfig input, AuxData auxData)
                {
                    ChangeCurrentMode((wasRevisionsOpened) => Image360ModeGetter(input, auxData, wasRevisionsOpened));
                }
        
        
                private static void SendStat(NN<ICdeFile> file)
                {
                    Statistics.AddStat(
                        StatActionType.OpenAttachment,
                        "ext", MarkersHelperShared.GetNotNullExtension(file.nn.Name)
                    );
                }
                
                /// <summary>
                /// No statistic is sent when the revision has no stored file or its name is empty.
                /// </summary>
                private static void SendStat(NN<SheetRevision> data)
                {
                    var name = data.nn.cde?.GetName();
                    if (!string.IsNullOrEmpty(name))
                    {
                        Statistics.AddStat(
                            StatActionType.OpenAttachment,
                            "ext", MarkersHelperShared.GetNotNullExtension(name)
                        );
                    }
                }
                
                private static void SendStatViewAs360()
                {
                    Statistics.AddStat(StatActionType.ViewSheetAs360);
                }


        #region 2d

        private IMode SheetModeGetter(NN<SheetRevision> revision, AuxData auxData, bool wasRevisionsOpened, SheetViewType viewType)
        {
            var item = new Sheet2dViewerItem(revision);
            return CreateSheetViewer(item, auxData, wasRevisionsOpened, viewType, viewportUISizeObserver.Value);
        }

        private IMode SheetModeGetter(MarkerAttach pdfAttach, AuxData auxData, bool wasRevisionsOpened, SheetViewType viewType)
        {
            // Attachments always open at Page(0, 0).
            var item = new AttachmentSheetViewerItem(new SheetModeInput<MarkerAttach>(pdfAttach, new Page(0, 0)));
            return CreateSheetViewer(item, auxData, wasRevisionsOpened, viewType, viewportUISizeObserver.Value);
        }

        private IMode SheetModeGetter(NN<ICdeFile> file, Page page, AuxData auxData, bool wasRevisionsOpened, SheetViewType viewType)
        {
            var item = new CdeSheetViewerItem(file.nn, page);
            return CreateSheetViewer(item, auxData, wasRevisionsOpened, viewType, viewportUISizeObserver.Value);
        }

        private SheetViewer CreateSheetViewer(ISheetViewerItem item, AuxData auxData, bool wasRevisionsOpened, SheetViewType viewType, Vector2 viewportUiSize)
        {
            var initData = CreateSheetInitData();
            return new SheetViewer(initData,
                item,
                GetMarginsForUpLeftRect,
                viewportUiSize,
                auxData.revisionsOpen ?? wasRevisionsOpened,
                viewType
            );
        }

        private SheetViewer.InitData CreateSheetInitData()
        {
            return new SheetViewer.InitData(
                sheetPresenter,
                useMultipagedViewerForSheet,
                storyTable, ui.sheetModeData,
                ui.gestureSystem
            );
        }

        #endregion

        #region 360

        private IMode Image360ModeGetter(MarkupConfig input, AuxData auxData, bool wasRevisionsOpened)
        {
            IImageViewerItem item = new ImageViewer.MarkupViewerItem(input);
            return Create360ImageMode(auxData, wasRevisionsOpened, item);
        }

        private IMode Image360ModeGetter(MarkerAttach attach, AuxData auxData, bool wasRevisionsOpened)
        {
            IImageViewerItem item = new AttachmentImageViewerItem(attach);
            return Create360ImageMode(auxData, wasRevisionsOpened, item);
        }

        private IMode Image360ModeGetter(NN<ICdeFile> file, AuxData auxData, bool wasRevisionsOpened)
        {
            IImageViewerItem item = new CdeImageViewerItem(file.nn);
            return Create360ImageMode(auxData, wasRevisionsOpened, item);
        }


        private Image360Viewer Create360ImageMode(AuxData auxData, bool wasRevisionsOpened, IImageViewerItem item)
        {
            var initData = CreateImage360InitData();
            var image360ViewerMode = new Image360Viewer(initData, item, auxData.revisionsOpen ?? wasRevisionsOpened);
            // Switching to a flat image reuses the same item and passes default AuxData, so only
            // the carried-over panel state applies.
            image360ViewerMode.OnViewAsRegularImage += () => Mode_OnViewAsRegularImage(item);
            return image360ViewerMode;
        }

        private void Mode_OnViewAsRegularImage(IImageViewerItem item)
        {
            ChangeCurrentMode(wasRevisionsOpened => CreateImageMode(default, wasRevisionsOpened, item));
        }

        private Image360Viewer.InitData CreateImage360InitData()
        {
            return new Image360Viewer.InitData(img360Presenter, storyTable, ui.img360ModeData, ui.gestureSystem);
        }

        #endregion

        #region image

        private IMode ImageModeGetter(MarkerAttach attach, AuxData auxData, bool wasRevisionsOpened)
        {
            IImageViewerItem item = new AttachmentImageViewerItem(attach);
            return CreateImageMode(auxData, wasRevisionsOpened, item);
        }

        private IMode ImageModeGetter(NN<ICdeFile> file, AuxData auxData, bool wasRevisionsOpened)
        {
            IImageViewerItem item = new CdeImageViewerItem(file.nn);
            return CreateImageMode(auxData, wasRevisionsOpened, item);
        }

        private ImageViewer CreateImageMode(AuxData auxData, bool wasRevisionsOpened, IImageViewerItem item)
        {
            var initData = CreateImageInitData();
            var imageViewerMode = new ImageViewer(initData, item, GetMarginsForLowerLeftRect, auxData.revisionsOpen ?? wasRevisionsOpened);
            imageViewerMode.OnViewAs360Image += () => Mode_OnViewAs360Image(item);
            return imageViewerMode;
        }

        private void Mode_OnViewAs360Image(IImageViewerItem item)
        {
            // Only the switch from flat image to 360 is counted, not the reverse.
            SendStatViewAs360();
            ChangeCurrentMode(wasRevisionsOpened => Create360ImageMode(default, wasRevisionsOpened, item));
        }

        private ImageViewer.InitData CreateImageInitData()
        {
            return new ImageViewer.InitData(imgPresenter, storyTable, ui.imgModeData, ui.gestureSystem);
        }

        #endregion

        #region Minimized

        /// <summary>
        /// The argument is ignored; minimized mode keeps no revision panel state.
        /// </summary>
        private MinimizedMode MinimizedMode_Getter(bool wasRevisionsOpened)
        {
            return new MinimizedMode();
        }

        #endregion

        #region RightFolow

        /// <summary>
        /// Sheet margins put both toolbar offsets at the bottom, e.g. right 0 or 256, top 96,
        /// bottom 33 + 33 = 66.
        /// </summary>
        private RectOffset GetMarginsForUpLeftRect()
        {
            return new RectOffset(0, RightOffset, localToolbarOffset, topToolbarOffset + bottomToolbarOffset);
        }

        /// <summary>
        /// Image margins put the top toolbar above, e.g. top 96 + 33 = 129, bottom 33.
        /// </summary>
        private RectOffset GetMarginsForLowerLeftRect()
        {
            return new RectOffset(0, RightOffset, localToolbarOffset + topToolbarOffset, bottomToolbarOffset);
        }

        /// <summary>
        /// Reads the current mode, so margins requested during a mode change reflect whichever mode
        /// is current at call time.
        /// </summary>
        private int RightOffset => currentMode?.IsRevisionPanelOpened == true ? 256 : 0;

        #endregion

        /// <summary>
        /// Order matters: remember panel state, close the old mode, build the new one, replay a
        /// pending viewport size, connect toolbars, then activate.
        /// </summary>
        private void ChangeCurrentMode(Func<bool, IMode> modeGetter)
        {
            var isVisible = IsVisible;
            // A nested change is logged but still carried out.
            if (IsChangingState)
            {
                Debug.LogError("Change embedded viewer mode recursive");
            }

            IsChangingState = true;
            if (currentMode != null)
            {
                // While in 360 mode, we can click 'Img' button and show 360 as image. In this case, we need to pass 'wasRevisionsOpened' to the new mode
                if (currentMode.IsVisible)
                {
                    // A hidden mode leaves the stored value untouched, so the state survives a
                    // stay in minimized mode.
                    wasRevisionsOpened = currentMode.IsRevisionPanelOpened;
                }

                currentMode.Close();
            }

            currentMode = modeGetter.Invoke(wasRevisionsOpened);
            IsChangingState = false;
            // Runs after currentMode is assigned, because HandleViewportChanged checks IsVisible.
            if (isViewportDirty && currentMode.IsVisible)
            {
                HandleViewportChanged(viewportUISizeObserver.Value);
            }

            ui.modeDependentToolbars.Connect(currentMode.ToolbarConnection);
            // The bottom toolbar is connected or disconnected only when visibility actually flips,
            // so repeated opens never connect it twice.
            if (isVisible != IsVisible)
            {
                ui.IsMinimized = !currentMode.IsVisible;
                if (IsVisible)
                {
                    BottomToolbar_ui7.Instance.ConnectHandler(bottomToolbarConnection);
                }
                else
                {
                    BottomToolbar_ui7.Instance.DisconnectHandler(bottomToolbarConnection);
                }
            }

            currentMode.Activate();
        }

        /// <summary>
        /// Расставляем значения current out of темных полей В тулбаре справа
        /// </summary>
        public void RefreshNumbers(IndexData? indexState)
        {
            bottomToolbarConnection.xofy = indexState;
            bottomToolbarConnection.CallChange();
        }

        public void RefreshNextPrevious(NextPrevData? nextState)
        {
            // Null hides both buttons; otherwise both are shown and only their interactable state
            // follows the flags.
            ui.independent.next.gameObject.SetActive(nextState != null);
            ui.independent.previous.gameObject.SetActive(nextState != null);

            if (nextState != null)
            {
                ui.independent.next.interactable = nextState.Value.hasNext;
                ui.independent.previous.interactable = nextState.Value.hasPrev;
            }
        }
    }
}
