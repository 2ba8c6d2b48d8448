/*
 * Hosts the markup editor for creating an issue. It holds a sheet layer and an optional image
 * layer, picks one as the current layer, and forwards the markup-context calls (add, remove, hit
 * tests, coordinate transforms, pixel width) to that layer's markups. With no current layer, those
 * calls log an error and return a fallback. SetImageAndRefreshMarkupLayer creates, refreshes or
 * drops the image layer from texture data and records the change as grouped undo history.
 * Inspectors are swapped through ChangeInspector, which rewires their close and delete events to
 * the callbacks in the open data. Init must run before use; Awake calls it, and a flag turns later
 * calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using issue;
using Measurements2D;
using ui.common;
using UnityEngine;
using vim;
using static StampsHelperShared;
using static System.FormattableString;
using static System.String;
using static UnityEngine.Mathf;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class GUICreateIssueMarkup : MonoBehaviour,
    markup.create.IContext,
    markup.create.IManagerEditMode<markup.IEditableMarkup>,
    markup.IGetFrontMarkup<markup.IEditableMarkup>,
    markup.IHoverable,
    markup.IMarkupMouseTransformer,
    markup.create.IHasInspectors,
    markup.create.IRefreshInspector,
    markup.create.IHistorySaver {
    private settings.ApplicationOptions settings => SettingsService.Instance.CurrentSettings;

    /// <summary>
    /// Raised at the start of every Update, before the pending rect refresh and the throttled
    /// render refresh.
    /// </summary>
    public event System.Action OnUpdate;
    /// <summary>
    /// Holds whatever Set3DPosition last passed in; null when no position has been given.
    /// </summary>
    public markup.create.DataWithChange<Vector3>? issuePosition3D { get; private set; }

    public void Set3DPosition(markup.create.DataWithChange<Vector3>? pos) {
        issuePosition3D = pos;
    }

    /// <summary>
    /// Assigned only through SetTemplate, which also swaps the pin-type icon and the selected-stamp
    /// display.
    /// </summary>
    public IStampDataForList stampTemplate { get; private set; }

    /// <summary>
    /// These explicit IContext members return the fields at call time, so consumers always see the
    /// latest layers and strategies.
    /// </summary>
    markup.create.IMarkupLayer markup.create.IContext.markupsLayer => markupsLayer;

    markup.create.IMarkupLayer markup.create.IContext.currentLayer => currentLayer;

    markup.create.SheetLayer markup.create.IContext.sheetLayer => sheetLayer;

    markup.ClickStrategy<markup.IEditableMarkup> markup.create.IContext.clickStrategy => clickStrategy;

    EditMarkupsToolbar markup.create.IContext.toolbar => toolbar;

    /// <summary>
    /// Its rect is refreshed by Update once the refreshRectInFrames countdown reaches zero.
    /// </summary>
    [SerializeField]
    public iGUIContainer container;

    [SerializeField]
    public iGUIContainer container2;

    [SerializeField]
    public GestureSystem2 gestureSystem;

    [SerializeField]
    public GUIEditMarkerTitle enterTitleContainer;
    
    public markup.create.IssueTypesDropdown IssueTypeDropdown;

    [SerializeField]
    public markup.MarkupManager markupsOnSheet;

    [SerializeField]
    public markup.MarkupManager markupsOnImage;

    /// <summary>
    /// Enabled and disabled together with the image container by ToggleImgContainer.
    /// </summary>
    [SerializeField]
    private Area screenBlockClicksArea;

    [SerializeField]
    public GUIGesturesHandler guiBlockers;

    [SerializeField]
    public iGUIContainer leftToolbarContainer;

    public ShrinkHorizontalGroup MainToolbarHorizontalGroup;

    [SerializeField]
    public Element photoButton;

    [SerializeField]
    public Element attachButton;

    [SerializeField]
    public Element takeSceneScreenshotButton;

    [SerializeField]
    public Element doneEditMode;

    [SerializeField]
    public Element doneCreatingMode;

    [SerializeField]
    public Element cancelEditMode;

    [SerializeField]
    public TakeSceneScreenshotForIssue takeSceneScreenshotMode;

    [SerializeField]
    public GUISelectStampForIssueCreation selectStampUI;

    public iGUIContainer SelectingAreaContainer;
    public ui.common.Element SelectingArea;

    [Header("image")]
    [SerializeField]
    private iGUIElement guiImgContainer;

    [SerializeField]
    private iGUIImage guiImg;

    [SerializeField]
    private ImageGestureHandler imgGestures;

    [SerializeField]
    public markup.create.BubbleHolder bubbleHolder;

    [Header("bottom toolbar")]
    [SerializeField]
    private iGUIElement bottomToolbarContainer;

    [SerializeField]
    public ui.common.ToggleButton halftone2dToggle;

    public OtherMarkupsController otherSheetMarkups;

    [Header("zoom controls")]
    [SerializeField]
    private Element zoomIn;

    [SerializeField]
    private Element fitToScreen;

    [SerializeField]
    private Element zoomOut;

    [Header("Edit gui fields")]
    [SerializeField]
    public EditMarkupsToolbar toolbar;

    [SerializeField]
    public GUIPosition3DIssue guiSetPositionMode3D;

    [SerializeField]
    public MarkupEditText guiEditText;

    [SerializeField]
    public Element undoBtn;

    [SerializeField]
    public Element redoBtn;

    [SerializeField]
    public NotificationTip undoNotification;

    [Header("Stamp fields")]
    [SerializeField]
    public iGUIElement stampIconsContainer;

    [SerializeField]
    public Element changePinTypeClickArea;

    [SerializeField]
    public iGUIElement changePinTypeIcon;

    [SerializeField]
    public iGUIElement selectedStampContainer;

    [SerializeField]
    public StampIGUI selectedStamp;

    [Header("inspectors")]
    [SerializeField]
    public iGUIContainer inspectorsContainer;

    [SerializeField]
    public markup.RectangleInspector rectInspector;

    [SerializeField]
    public markup.ArrowInspector arrowInspector;

    [SerializeField]
    public markup.TextInspector textInspector;

    [SerializeField]
    public markup.CalloutInspector calloutInspector;

    [SerializeField]
    public markup.ElipseleInspector ellipseInspector;

    [SerializeField]
    public markup.PolygonInspector polygonInspector;

    [SerializeField]
    public markup.PenInspector penInspector;

    [SerializeField]
    public markup.CommonInspector commonInspector;

    [SerializeField]
    public markup.StampPinInspector stampPinInspector;

    [SerializeField]
    public markup.RegularPinInspector regularPinInspector;

    /// <summary>
    /// Every undo element built in this class is pushed here, either singly or wrapped in a
    /// MultiHistoryElem.
    /// </summary>
    public markup.create.MarkupsHistory history;
    /// <summary>
    /// Both are created in Init and updated by RefreshCurrentLayer; the image flag is bound to
    /// ToggleImgContainer.
    /// </summary>
    public EventedProperty<bool> CurrentLayerIsImage;
    public EventedProperty<bool> CurrentLayerIsSheet;

    public markup.create.OpenData openData;

    /// <summary>
    /// Assigned through SetSheetLayer.
    /// </summary>
    public markup.create.SheetLayer sheetLayer = null;
    /// <summary>
    /// Created, refreshed or set to null only by SetImageAndRefreshMarkupLayer.
    /// </summary>
    public markup.create.ImageLayer imageLayer = null;
    /// <summary>
    /// Resolves to the image layer if there is one, else the sheet layer, else null; recomputed on
    /// every image change.
    /// </summary>
    public markup.create.IMarkupLayer markupsLayer = null; // by init sheetLayer = imageLayer = null, markupsLayer = null
    /// <summary>
    /// Picked separately by RefreshCurrentLayer. The forwarding methods, border scrolling and
    /// render refresh all act on this layer.
    /// </summary>
    public markup.create.IMarkupLayer currentLayer = null;
    public markup.ClickStrategy<markup.IEditableMarkup> clickStrategy;
    public markup.SelectedClickStrategy selectedClickStrategy;

    /// <summary>
    /// Points at the current layer, so the zoom buttons act on whatever layer is shown; a null
    /// value makes their handlers do nothing.
    /// </summary>
    private IZoomButtonsHandler zoomHander;
    public markup.create.OpenData.PositionMode? enabledPositioning { get; set; }
    /// <summary>
    /// Close and delete callbacks for the open inspector; cleared whenever that inspector is
    /// replaced or closed.
    /// </summary>
    private markup.create.InspectorOpenData? inspectorOpenData;
    public markup.IInspector currentInspector { get; private set; }

    /// <summary>
    /// Earliest time the next throttled re-render may run; see Update.
    /// </summary>
    private float lastRefreshRenderTime;
    /// <summary>
    /// Set by border scrolling to ask Update for a re-render of the current layer.
    /// </summary>
    private bool needRefreshRender;

    private FullscreenUISizeObserver markupViewportSizeObserver;

    private Measurements2D.ScrollOnBorderHelper scrollOnBorderHelper =
        new Measurements2D.ScrollOnBorderHelper(48, 0, 100, 33, 40);

    private void Awake() {
        Init();
    }

    private bool initialized = false;

    public void Init() {
        // Without this guard, a second call would subscribe the zoom and viewport handlers again
        // and fire every click twice.
        if (initialized) {
            return;
        }

        initialized = true;

        sheetLayer = null;
        imageLayer = null;
        currentLayer = null;
        markupsLayer = null;
        CurrentLayerIsImage = new EventedProperty<bool>();
        CurrentLayerIsSheet = new EventedProperty<bool>();
        selectedClickStrategy = new markup.SelectedClickStrategy();
        // The general click strategy is built around the selected-click strategy, which stays
        // reachable through its own field.
        clickStrategy = new markup.ClickStrategy<markup.IEditableMarkup>(selectedClickStrategy);

        TypeHelperShared.SetHandlerAndCall<bool>(CurrentLayerIsImage, ToggleImgContainer);

        // Sheet and image managers get the same texture type and are told apart by SetMarkupsType.
        markupsOnSheet.Init(MarkupsViewDecorator.TextureType.SheetMarkupsRT);
        markupsOnSheet.SetMarkupsType(markup.MarkupLayerType.SHEET);

        otherSheetMarkups.Init(MarkupsViewDecorator.TextureType.OthersSheetMarkupsRT);

        markupsOnImage.Init(MarkupsViewDecorator.TextureType.SheetMarkupsRT);
        markupsOnImage.SetMarkupsType(markup.MarkupLayerType.IMAGE);

        zoomIn.clickCallback += ZoomInHandler;
        fitToScreen.clickCallback += FitHandler;
        zoomOut.clickCallback += ZoomOutHandler;

        // An empty handler; the area itself does nothing on click and is enabled only while the
        // image container is.
        screenBlockClicksArea.clickCallback += () => { };

        // Update decrements this once per frame and refreshes the container rect when it hits
        // zero, so the first refresh comes on the third Update: 3, 2, 1, then 0 triggers the
        // refresh.
        refreshRectInFrames = 3;

        // init
        markupViewportSizeObserver = new FullscreenUISizeObserver();
        // Both viewports are sized once now with the current value, then again on every size
        // change.
        markupViewportSizeObserver.OnChanged += RefreshMarkupsViewport;
        RefreshMarkupsViewport(markupViewportSizeObserver.Value);
    }

    /// <summary>
    /// Asks the helper for a scroll direction at the mouse position, converted to screen space. If
    /// the direction is nonzero, it is scaled by 200 px per second times the frame time, and the
    /// current layer is dragged by the opposite vector converted back to UI space. For example, at
    /// 60 fps the scale is about 3.33, so (1,0) becomes (3.33,0) and the layer is dragged by
    /// (-3.33,0). Returns the scaled direction, or zero when no scroll happens. A current layer
    /// must exist whenever a scroll happens.
    /// </summary>
    public Vector2 TryScrollOnScreenBorder(Vector2 mouse) {
        var dir = scrollOnBorderHelper.GetDir(mouse.AdoptUIToScreen());
        if (dir != Vector2.zero) {
            const float scrollOnBordersSpeedPx = 200f;
            var delta = scrollOnBordersSpeedPx * Time.deltaTime;
            dir *= delta;
            currentLayer.handler.Drag(mouse, (-dir).AdoptScreenToUI());
            needRefreshRender = true;
        }

        return dir;
    }

    public void ToggleOtherMarkupsVisible(bool val) {
        otherSheetMarkups.SetVisible(val);
    }

    public void ToggleHalftone2dVisible(bool val) {
        halftone2dToggle.enabled = val;
    }

    public void ToggleBottomToolbarVisible(bool val) {
        bottomToolbarContainer.enabled = val;
        // Margins depend on the toolbar, so they are recomputed first.
        RefreshOffset(val);

        // Schedules a rect refresh on the next Update only if none is pending; a pending countdown
        // is left to finish.
        if (refreshRectInFrames == 0) {
            refreshRectInFrames = 1;
        }
    }

    public void SetSheetLayer(markup.create.SheetLayer layer) {
        sheetLayer = layer;
    }

    /// <summary>
    /// A null wrapper, or a marker that is not a 3D stamp, passes null bubble data on; otherwise
    /// the marker's ABR and stamp color are used.
    /// </summary>
    public void Refresh3DBubble_ForEditMode(markup.create.OpenData.IssueObject issueWrapper) {
        Marker marker = issueWrapper?.GetData();
        StampBubbleData? data = null;
        if (marker is not null && marker.IsStamp3D()) {
            data = new StampBubbleData {
                ABR = marker.GetABR(),
                color = marker.GetStampColor()
            };
        }

        Refresh3DBubble(data);
    }

    public void Refresh3DBubble(StampBubbleData? stampData) {
        bubbleHolder.RefreshBubble(stampData);
        bubbleHolder.ToggleBehaviour_HideOnCloseToCamera(true);
    }


    /// <summary>
    /// A null template shows the change-pin-type icon and hides the selected stamp; a non-null one
    /// does the reverse and redraws the stamp from its ABR and color.
    /// </summary>
    public void SetTemplate(IStampDataForList stampTemplate) {
        this.stampTemplate = stampTemplate;
        changePinTypeIcon.setEnabled(stampTemplate == null);
        selectedStampContainer.setEnabled(stampTemplate != null);
        if (stampTemplate != null) {
            selectedStamp.Refresh(stampTemplate.ABR, stampTemplate.colorEnum);
        }
    }

    /// <summary>
    /// Top margin is 96 while the title container is enabled and 48 otherwise; bottom margin is 33
    /// with the toolbar and 0 without. For example, title shown and toolbar hidden gives
    /// RectOffset(0, 0, 96, 0) on both the inspectors and the left toolbar.
    /// </summary>
    public void RefreshOffset(bool bottomToolbarVisible) {
        int top = enterTitleContainer.container.enabled ? 96 : 48;
        int bottom = bottomToolbarVisible ? 33 : 0;

        var offset = new RectOffset(0, 0, top, bottom);
        inspectorsContainer.setMargin(offset);
        leftToolbarContainer.setMargin(offset);
    }

    /// <summary>
    /// Arms the notification and checks at once; if the undo button is not yet enabled and
    /// interactable, the flag stays armed for a later check.
    /// </summary>
    private void SetHookForUndoNotification() {
        showUndoNotifWhenUndoVisible = true;
        CheckToShowUndoNotification();
    }

    private bool showUndoNotifWhenUndoVisible;

    /// <summary>
    /// The flag is cleared before showing, so each arming shows the notification at most once.
    /// </summary>
    public void CheckToShowUndoNotification() {
        if (showUndoNotifWhenUndoVisible && undoBtn.enabled && undoBtn.Interactable) {
            showUndoNotifWhenUndoVisible = false;
            undoNotification.ShowIfNotRemembered();
        }
    }

    /// <summary>
    /// Bound to CurrentLayerIsImage in Init.
    /// </summary>
    private void ToggleImgContainer(bool enable) {
        guiImgContainer.setEnabled(enable);
        screenBlockClicksArea.setEnabled(enable);
    }

    /// <summary>
    /// RefreshCurrentLayer calls this with whether a zoom handler exists, so the buttons show only
    /// when a layer is current.
    /// </summary>
    private void RefreshZoomEnabled(bool value) {
        zoomIn.enabled = value;
        zoomOut.enabled = value;
        fitToScreen.enabled = value;
    }

    private void RefreshZoomInteractable(bool interactable) {
        zoomIn.Interactable = interactable;
        fitToScreen.Interactable = interactable;
        zoomOut.Interactable = interactable;
    }

    public void ZoomInHandler() {
        zoomHander?.ZoomIn();
    }

    public void ZoomOutHandler() {
        zoomHander?.ZoomOut();
    }

    public void FitHandler() {
        zoomHander?.Fit();
    }

    /// <summary>
    /// Gives the other-markups view the rectangle from the provider.
    /// </summary>
    public void RefreshOtherMarkups(markup.create.IRectProvider rectProvider) {
        otherSheetMarkups.SetImageRect(rectProvider.GetRect());
    }

    /// <summary>
    /// Zero means no rect refresh is pending. Init overwrites any serialized value with 3.
    /// </summary>
    [SerializeField]
    private int refreshRectInFrames;

    private void Update() {
        OnUpdate?.Invoke();
        if (refreshRectInFrames > 0) {
            refreshRectInFrames--;
            if (refreshRectInFrames == 0) {
                container.refreshRect();
            }
        }

        // Runs at most once per 1.5 seconds. A request made during the cooldown stays pending and
        // runs on the first frame after it ends. For example, after a render at t=9.0 the next
        // allowed time is 10.5, so a request at 10.0 renders just after 10.5. This needs a current
        // layer whenever the flag is set.
        if (needRefreshRender && lastRefreshRenderTime < Time.time) {
            needRefreshRender = false;
            lastRefreshRenderTime = Time.time + 1.5f;
            currentLayer.RefreshRender();
        }
    }

    /// <summary>
    /// Swaps or removes the image behind the image layer, recomputes markupsLayer, and, when a
    /// history action is given, records old-markup deletions, the texture change and any position
    /// change as undo history.
    /// </summary>
    public void SetImageAndRefreshMarkupLayer(markup.create.ChangeImageLayerData data) {
        List<markup.create.MarkupsHistory.MarkupDeleted> deletedImageMarkupsHistoryElem = null;
        List<markup.create.MarkupsHistory.MarkupDeleted> deletedSheetMarkupsHistoryElem = null;
        markup.create.MarkupsHistory.TextureChanged textureHistoryElem = null;

        // History is kept only when a markups layer already existed. Otherwise the action is
        // dropped, so below nothing is deleted or recorded.
        if (data.historyAction != null && markupsLayer == null) {
            data.historyAction = null;
        }

        // clear old markups for image layer if change image
        if (imageLayer != null && !data.keepOldImageMarkups) {
            var layer = AsLayer(imageLayer);
            if (data.historyAction != null) {
                deletedImageMarkupsHistoryElem = layer.markups.DeleteAllButPin(layer.layerType);
            }
        }

        // clear old markups for sheet layer if has
        if (sheetLayer != null) {
            var layer = AsLayer(sheetLayer);
            if (data.historyAction != null) {
                deletedSheetMarkupsHistoryElem = layer.markups.DeleteAllButPin(layer.layerType);
            }
        }

        // Captured before the layer is refreshed or dropped, so TextureChanged gets the previous
        // texture; null when there was no image layer.
        var imageLayerLastTexData = imageLayer != null ? (TextureInfo?)imageLayer.textureInfo : null;

        if (data.textureInfo != null) {
            // create new image layer if no has
            if (imageLayer == null) {
                imageLayer = new markup.create.ImageLayer(guiImg, imgGestures, markupsOnImage, data.textureInfo.Value, data.props);
            }
            // refresh image layer if it is
            else {
                imageLayer.Refresh(data.textureInfo.Value, data.props);
            }
        } else {
            // With no texture, an existing image layer is emptied and dropped.
            if (imageLayer != null) {
                AsLayer(imageLayer).ClearMarkups();
            }

            imageLayer = null;
        }

        // The image layer takes precedence over the sheet layer.
        if (imageLayer != null) {
            markupsLayer = imageLayer;
        } else if (sheetLayer != null) {
            markupsLayer = sheetLayer;
        } else {
            markupsLayer = null;
        }

        // save "image change" history element
        if (markupsLayer != null && data.historyAction != null) {
            textureHistoryElem = new markup.create.MarkupsHistory.TextureChanged(imageLayerLastTexData, data.textureInfo);
        }

        if (data.historyAction != null) {
            // original image case as HistoryAction.SAVE_TEXTURE_CHANGE_WHITH_MARKUPS
            if (data.historyAction == markup.create.HistoryAction.SAVE_TEXTURE_CHANGE_WHITH_MARKUPS) {
                var tmp = new List<markup.create.MarkupsHistory.IHistoryElem>();

                if (deletedSheetMarkupsHistoryElem != null) {
                    tmp.AddRange(ListUtil.Convert<markup.create.MarkupsHistory.MarkupDeleted, markup.create.MarkupsHistory.IHistoryElem>(deletedSheetMarkupsHistoryElem));
                }

                if (deletedImageMarkupsHistoryElem != null) {
                    tmp.AddRange(ListUtil.Convert<markup.create.MarkupsHistory.MarkupDeleted, markup.create.MarkupsHistory.IHistoryElem>(deletedImageMarkupsHistoryElem));
                }

                if (textureHistoryElem != null) {
                    tmp.Add(textureHistoryElem);
                }

                if (data.positionChangingHistory != null) {
                    tmp.Add(data.positionChangingHistory);
                }

                if (tmp.Any()) {
                    history.AddHistory(new markup.create.MarkupsHistory.MultiHistoryElem(tmp, tmp[0].historyOverView));
                }
            }
            // other case
            else {
                // Same ordering as above, but MarkupCreated records for the deleted image markups
                // are appended in reverse order at the end. For example, image deletions [A at
                // index 2, B at index 5] give [..., delA, delB, texture, position, createB,
                // createA].
                var tmp = new List<markup.create.MarkupsHistory.IHistoryElem>();

                if (deletedSheetMarkupsHistoryElem != null) {
                    tmp.AddRange(ListUtil.Convert<markup.create.MarkupsHistory.MarkupDeleted, markup.create.MarkupsHistory.IHistoryElem>(deletedSheetMarkupsHistoryElem));
                }

                List<markup.create.MarkupsHistory.MarkupCreated> createdOldImageMarkupsHistoryElem = null;
                if (deletedImageMarkupsHistoryElem != null) {
                    createdOldImageMarkupsHistoryElem = new List<markup.create.MarkupsHistory.MarkupCreated>();
                    for (int i = deletedImageMarkupsHistoryElem.Count - 1; i >= 0; i--) {
                        var del = deletedImageMarkupsHistoryElem[i];
                        createdOldImageMarkupsHistoryElem.Add(new markup.create.MarkupsHistory.MarkupCreated(del.historyOverView, del.markupIndex,
                            del.wasMarkup));
                    }

                    tmp.AddRange(ListUtil.Convert<markup.create.MarkupsHistory.MarkupDeleted, markup.create.MarkupsHistory.IHistoryElem>(deletedImageMarkupsHistoryElem));
                }

                if (textureHistoryElem != null) {
                    tmp.Add(textureHistoryElem);
                }

                if (data.positionChangingHistory != null) {
                    tmp.Add(data.positionChangingHistory);
                }

                if (createdOldImageMarkupsHistoryElem != null) {
                    tmp.AddRange(ListUtil.Convert<markup.create.MarkupsHistory.MarkupCreated, markup.create.MarkupsHistory.IHistoryElem>(createdOldImageMarkupsHistoryElem));
                }

                if (tmp.Any()) {
                    history.AddHistory(new markup.create.MarkupsHistory.MultiHistoryElem(tmp, tmp[0].historyOverView));
                }

                // Arms the undo notification only when image markups were actually recorded as
                // recreated.
                if (createdOldImageMarkupsHistoryElem is not null && createdOldImageMarkupsHistoryElem.Any()) {
                    SetHookForUndoNotification();
                }

                // A second history entry holding only the image-markup deletions, pushed after the
                // combined one.
                List<markup.create.MarkupsHistory.IHistoryElem> tmpForSetTexture = new List<markup.create.MarkupsHistory.IHistoryElem>();
                if (deletedImageMarkupsHistoryElem != null) {
                    tmpForSetTexture.AddRange(ListUtil.Convert<markup.create.MarkupsHistory.MarkupDeleted, markup.create.MarkupsHistory.IHistoryElem>(deletedImageMarkupsHistoryElem));
                }

                if (tmpForSetTexture.Any()) {
                    history.AddHistory(new markup.create.MarkupsHistory.MultiHistoryElem(tmpForSetTexture, tmpForSetTexture[0].historyOverView));
                }
            }
        }
    }

    /// <summary>
    /// Returns its argument unchanged; callers only use the layer through IMarkupLayer.
    /// </summary>
    private markup.create.IMarkupLayer AsLayer(markup.create.IMarkupLayer layer) {
        return layer;
    }

    /// <summary>
    /// Only the sheet and image managers are resized; the other-markups view is not.
    /// </summary>
    private void RefreshMarkupsViewport(Vector2 viewportUiSize) {
        markupsOnSheet.ChangeViewport(viewportUiSize);
        markupsOnImage.ChangeViewport(viewportUiSize);
    }

    /// <summary>
    /// Does nothing when the layer is unchanged. Otherwise it hides the old layer's markups, shows
    /// the new one's, points zoom at the new layer and updates both layer flags. Assigning the
    /// layer to zoomHander requires IMarkupLayer to be usable as IZoomButtonsHandler.
    /// </summary>
    public void RefreshCurrentLayer(markup.create.IMarkupLayer layer) {
        if (currentLayer != layer) {
            if (currentLayer != null) {
                currentLayer.markups.Visible = false;
            }

            currentLayer = layer;

            zoomHander = currentLayer;

            if (currentLayer != null) {
                currentLayer.markups.Visible = true;
            }

            CurrentLayerIsSheet.Value = currentLayer != null && currentLayer == sheetLayer;
            CurrentLayerIsImage.Value = currentLayer != null && currentLayer == imageLayer;
            RefreshZoomEnabled(zoomHander != null);
        }
    }

    /// <summary>
    /// This and the context members below forward to the current layer's markups; with no current
    /// layer they log an error and return null, false or zero.
    /// </summary>
    markup.IUIData markup.create.IContext.GetAuxData() {
        if (currentLayer != null) {
            return currentLayer.GetAuxData();
        } else {
            Debug.LogError($"currentLayer value null");

            return null;
        }
    }

    void markup.create.IContext.AddMarkup(markup.IEditableMarkup shape) {
        if (currentLayer != null) {
            currentLayer.markups.AddMarkup(shape);
        } else {
            Debug.LogError($"layer value null");
        }
    }

    void markup.create.IContext.RemoveMarkup(markup.IEditableMarkup shape) {
        if (currentLayer != null) {
            currentLayer.markups.RemoveMarkup(shape);
        } else {
            Debug.LogError($"layer value null");
        }
    }

    markup.IEditableMarkup markup.IGetFrontMarkup<markup.IEditableMarkup>.GetFrontMarkupByCondition(
        Predicate<markup.IEditableMarkup> condition) {
        if (currentLayer != null) {
            return currentLayer.markups.GetFrontMarkupByCondition(condition);
        } else {
            Debug.LogError($"currentLayer value null");

            return null;
        }
    }

    bool markup.IHoverable.IsMouseTrasformedOverMarkup(Vector2 mouseTransformed) {
        if (currentLayer != null) {
            return currentLayer.markups.IsMouseTrasformedOverMarkup(mouseTransformed);
        } else {
            Debug.LogError($"currentLayer value null");

            return false;
        }
    }

    Vector2 markup.IMarkupMouseTransformer.TransformPointToLocal(Vector2 pos) {
        if (currentLayer != null) {
            return currentLayer.markups.TransformPointToLocal(pos);
        } else {
            Debug.LogError($"currentLayer value null");

            return Vector2.zero;
        }
    }

    Vector2 markup.IMarkupMouseTransformer.TransformLocalDeltaToScreen(Vector2 pos) {
        if (currentLayer != null) {
            return currentLayer.markups.TransformLocalDeltaToScreen(pos);
        } else {
            Debug.LogError($"currentLayer value null");

            return Vector2.zero;
        }
    }

    public Vector2 TransformLocalPointToScreen(Vector2 pos) {
        if (currentLayer != null) {
            return currentLayer.markups.TransformLocalPointToScreen(pos);
        } else {
            Debug.LogError($"currentLayer value null");
            return Vector2.zero;
        }
    }

    /// <summary>
    /// Falls back to a fixed 1000 when no layer is current.
    /// </summary>
    float markup.create.IContext.pixelWidth {
        get {
            if (currentLayer != null) {
                return currentLayer.markups.rectWidth;
            } else {
                Debug.LogError($"currentLayer value null");
                return 1000;
            }
        }
    }

    /// <summary>
    /// Returns early when the same inspector is requested again, so a second show of one inspector
    /// type does not store the new openData. The outgoing inspector is unsubscribed, its model's
    /// shape props are saved, and it is hidden before the switch. The incoming one gets its
    /// callbacks stored before it is shown and subscribed.
    /// </summary>
    private void ChangeInspector(markup.IInspector inspector, markup.create.InspectorOpenData? openData) {
        if (currentInspector == inspector) return;

        if (currentInspector != null) {
            currentInspector.OnDelete -= HandleInspectorDeleteMarkup;
            currentInspector.OnWantsToBeClosed -= HandleInspectorWantsToBeClosed;
            currentInspector.Model?.SaveShapeProps();
            currentInspector.IsVisible = false;
            inspectorOpenData = null;
        }
        currentInspector = inspector;

        if (currentInspector != null) {
            inspectorOpenData = openData;
            currentInspector.IsVisible = true;
            currentInspector.OnWantsToBeClosed += HandleInspectorWantsToBeClosed;
            currentInspector.OnDelete += HandleInspectorDeleteMarkup;
        }
    }

    /// <summary>
    /// Does nothing when no open data or no close callback was given.
    /// </summary>
    private void HandleInspectorWantsToBeClosed() {
        if (inspectorOpenData != null && inspectorOpenData.Value.HandleCloseClick != null) {
            inspectorOpenData.Value.HandleCloseClick();
        }
    }

    /// <summary>
    /// Does nothing when no open data or no delete callback was given.
    /// </summary>
    private void HandleInspectorDeleteMarkup() {
        if (inspectorOpenData != null && inspectorOpenData.Value.HandleDeleteClick != null) {
            inspectorOpenData.Value.HandleDeleteClick();
        }
    }

    /// <summary>
    /// Passing null hides and detaches the current inspector and leaves none open.
    /// </summary>
    void markup.create.IHasInspectors.CloseInspector() {
        ChangeInspector(null, null);
    }

    /// <summary>
    /// Hides the area when disabled. Otherwise it converts both local corners to screen space and
    /// takes their component-wise min and max, so drag direction does not matter. The y position is
    /// flipped against the container height. Components in [0, 2) of both position and size are
    /// raised to 2. For example, screen corners (10,50) and (11,20) in a 300-high container give
    /// position (10,250) and size (1,30), which becomes (2,30).
    /// </summary>
    void markup.create.IContext.SetSelectionArea(bool enabled, Vector2 startPoint, Vector2 endPoint) {
        SelectingArea.enabled = enabled;
        if (!enabled) {
            return;
        }

        startPoint = TransformLocalPointToScreen(startPoint);
        endPoint = TransformLocalPointToScreen(endPoint);

        var minPoint = Vector2.Min(startPoint, endPoint);
        var maxPoint = Vector2.Max(startPoint, endPoint);

        var position = minPoint;
        position.y = SelectingAreaContainer.rect.height - maxPoint.y;

        var size = maxPoint - minPoint;

        void EnsureMinSize(ref Vector2 vector) {
            if (vector.x >= 0 && vector.x < 2) {
                vector.x = 2;
            }

            if (vector.y >= 0 && vector.y < 2) {
                vector.y = 2;
            }
        }

        EnsureMinSize(ref position);
        EnsureMinSize(ref size);

        SelectingArea.setPositionAndSize(new Rect(
            position,
            size));
    }

    void markup.create.IRefreshInspector.RefreshInspector() {
        currentInspector?.ForceRefresh();
    }

    /// <summary>
    /// Each show handler builds a model for the shape, shows the matching inspector, then makes it
    /// current through ChangeInspector. Arrow and line share this inspector and differ only by the
    /// model's bool flag.
    /// </summary>
    void markup.create.IHasInspectors.HandleShowArrow(markup.create.MPArrow shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        arrowInspector.Show(new MPArrowInspectorModel(shape, this, false), dummyInspector);
        ChangeInspector(arrowInspector, openData);
    }

    void markup.create.IHasInspectors.HandleShowLine(markup.create.MPArrow shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        arrowInspector.Show(new MPArrowInspectorModel(shape, this, true), dummyInspector);
        ChangeInspector(arrowInspector, openData);
    }

    void markup.create.IHasInspectors.HandleShowRect(markup.create.MPRect shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        rectInspector.Show(new MPRectInspectorModel(shape, this), dummyInspector);
        ChangeInspector(rectInspector, openData);
    }

    /// <summary>
    /// Several shapes share one common inspector; the dummy flag is always false here.
    /// </summary>
    void markup.create.IHasInspectors.HandleShowMultishapeInspector(IEnumerable<markup.IEditableMarkup> shapes, markup.create.InspectorOpenData openData) {
        commonInspector.Show(new CommonInspectorModel(shapes, this), false);
        ChangeInspector(commonInspector, openData);
    }

    void markup.create.IHasInspectors.HandleShowText(markup.create.MPRect shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        textInspector.Show(new MPRTextInspectorModel(shape, this), dummyInspector);
        ChangeInspector(textInspector, openData);
    }

    void markup.create.IHasInspectors.HandleShowEllipse(markup.create.MPRect shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        ellipseInspector.Show(new MPRectInspectorModel(shape, this), dummyInspector);
        ChangeInspector(ellipseInspector, openData);
    }

    /// <summary>
    /// Pen and polyline share the pen inspector and differ only by the localized title.
    /// </summary>
    void markup.create.IHasInspectors.HandleShowPen(markup.create.MPPen shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        var title = UserText.GetLocalizedString("Pen Inspector");
        penInspector.Show(new MPPenInspectorModel(shape, this, title), dummyInspector);
        ChangeInspector(penInspector, openData);
    }

    /// <summary>
    /// Polygons reuse the rectangle model with the polygon inspector.
    /// </summary>
    void markup.create.IHasInspectors.HandleShowPolygon(markup.create.MPPolygon shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        polygonInspector.Show(new MPRectInspectorModel(shape, this), dummyInspector);
        ChangeInspector(polygonInspector, openData);
    }

    void markup.create.IHasInspectors.HandleShowPolyline(markup.create.MPPolyline shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        var title = UserText.GetLocalizedString("Polyline Inspector");
        penInspector.Show(new MPPenInspectorModel(shape, this, title), dummyInspector);
        ChangeInspector(penInspector, openData);
    }

    void markup.create.IHasInspectors.HandleShowCallout(markup.create.MPCallout shape, bool dummyInspector, markup.create.InspectorOpenData openData) {
        calloutInspector.Show(new MPCalloutInspectorModel(shape, this), dummyInspector);
        ChangeInspector(calloutInspector, openData);
    }

    /// <summary>
    /// Pin inspectors are always shown with the dummy flag false.
    /// </summary>
    void markup.create.IHasInspectors.HandleShowStampPin(markup.create.StampEditableShape shape, markup.create.InspectorOpenData openData) {
        stampPinInspector.Show(new markup.StampInspectorModel(shape, this), false);
        ChangeInspector(stampPinInspector, openData);
    }

    void markup.create.IHasInspectors.HandleShowRegularPin(markup.create.PinEditableShape shape, markup.create.InspectorOpenData openData) {
        regularPinInspector.Show(new markup.RegularPinInspectorModel(shape, this), false);
        ChangeInspector(regularPinInspector, openData);
    }

    /// <summary>
    /// Records history against the current layer.
    /// </summary>
    void markup.create.IHistorySaver.SaveMarkupHistoryElem(markup.IEditableMarkup markup, Func<markup.HistoryOverView, int, markup.create.MarkupsHistory.MarkupHistoryElem> act) {
        SaveMarkupHistoryElem(currentLayer, markup, act);
    }

    void markup.create.IHistorySaver.SaveMarkupsHistoryElem(List<markup.IEditableMarkup> markups, markup.create.IHistorySaver.SaveMarkupsHistoryElemDelegate act, bool reverseElements) {
        SaveMarkupsHistoryElem(currentLayer, markups, act, reverseElements);
    }

    /// <summary>
    /// Crop-area elements skip the layer lookup and are pushed as they are.
    /// </summary>
    void markup.create.IHistorySaver.SaveCropAreaHistoryElement(markup.create.MarkupsHistory.CropAreaHistoryElem elem) {
        history.AddHistory(elem);
    }

    /// <summary>
    /// Both arguments are required; a markup not found in the layer yields no element, so nothing
    /// is recorded.
    /// </summary>
    private void SaveMarkupHistoryElem(markup.create.IMarkupLayer layer, markup.IEditableMarkup markup, Func<markup.HistoryOverView, int, markup.create.MarkupsHistory.MarkupHistoryElem> act) {
        if (layer != null && markup != null) {
            var elem = GetHistoryElem(layer, markup, act);
            if (elem != null) {
                history.AddHistory(elem);
            }
        } else {
            Debug.LogError($"SaveMarkupHistoryElem layer == null || markup == null");
        }
    }

    /// <summary>
    /// Builds one element per markup found in the layer, passing act the overview, the layer index
    /// and a running counter. The counter advances only for found markups: for [A, B, C] with B
    /// missing, A gets 0 and C gets 1. The group's overview comes from the first found element,
    /// even when the list is reversed, and nothing is pushed if none was found.
    /// </summary>
    private void SaveMarkupsHistoryElem(markup.create.IMarkupLayer layer, List<markup.IEditableMarkup> markups, markup.create.IHistorySaver.SaveMarkupsHistoryElemDelegate act,
        bool reverseElements = false) {
        if (layer != null && markups?.Count > 0) {
            var tmp = new List<markup.create.MarkupsHistory.IHistoryElem>();
            markup.HistoryOverView? historyView = null;

            int arrayIndex = 0;
            foreach (var markup in markups) {
                var elem = GetHistoryElem(layer, markup, (historyView, index) => act(historyView, index, arrayIndex++));
                if (elem != null) {
                    tmp.Add(elem);
                    historyView ??= elem.historyOverView;
                }
            }

            if (reverseElements) {
                tmp.Reverse();
            }

            if (tmp.Count > 0) {
                history.AddHistory(new markup.create.MarkupsHistory.MultiHistoryElem(tmp, historyView.Value));
            }
        } else {
            Debug.LogError($"SaveMarkupHistoryElem layer == null || markups == null or Empty");
        }
    }

    /// <summary>
    /// Returns null for a markup the layer does not contain (negative index); otherwise act builds
    /// the element from the view type derived from the markup and the layer type.
    /// </summary>
    private markup.create.MarkupsHistory.IHistoryElem GetHistoryElem(markup.create.IMarkupLayer layer, markup.IEditableMarkup markup,
        Func<markup.HistoryOverView, int, markup.create.MarkupsHistory.IHistoryElem> act) {
        var index = layer.markups.GetMarkupIndex(markup);
        if (index >= 0) {
            var historyView = MarkupHelper.GetViewType(markup, layer.layerType);

            return act(historyView, index);
        }

        return null;
    }
}
